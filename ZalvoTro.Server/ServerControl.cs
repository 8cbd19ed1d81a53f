using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using ZalvoTro.Server.Licensing;
using Microsoft.Extensions.Configuration;
namespace ZalvoTro.Server;

/// <summary>
/// The server's own configuration surface: what the admin page edits, and the
/// one place the values it was started with are compared against what is saved.
///
/// Saved -> for the restart notice.
/// Save  -> validates, then writes the named keys and nothing else (AppSettingsFile).
/// </summary>
public sealed class ServerControl
{
    private ZalvoTroServerOptions _options;
    private readonly ServerSettings _running;
    private readonly string _settingsPath, _dataFolder, _certificatePath;
    private readonly string[] _startupArgs;
    private readonly PublicCertificate? _publicCertificate;
    private readonly PublicAddress _publicAddress;
    private readonly UpdateCheck _updates;
    private readonly object _lock = new();
    private readonly string _firewall;
    private readonly License _license;
    private bool _caImported;

    public ServerControl(
        ZalvoTroServerOptions options, string settingsPath, string[] args, string dataFolder,
        string certificatePath, PublicCertificate? publicCertificate, PublicAddress publicAddress,
        UpdateCheck updateCheck, string firewall, License license)
    {
        _options = options;
        _settingsPath = settingsPath;
        _startupArgs = args;
        _dataFolder = dataFolder;
        _certificatePath = certificatePath;
        _publicCertificate = publicCertificate;
        _publicAddress = publicAddress;
        _updates = updateCheck;
        _firewall = firewall;
        _license = license;
        _running = ServerSettings.From(options);
    }

    /// <summary>The file, then environment variables, then the command line, each overriding the one before.</summary>
    public ServerSettings Saved()
    {
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .AddJsonFile(_settingsPath, optional: true)
            .AddEnvironmentVariables()
            .AddCommandLine(_startupArgs)
            .Build();
        return ServerSettings.From(ZalvoTroServerOptions.From(configuration));
    }

    /// <summary>What has been saved or imported but takes effect only after a restart.</summary>
    public IReadOnlyList<string> RestartNeeded()
    {
        List<string> needed = Saved().RestartNeeded(_running).ToList();
        if (_caImported)
        {
            needed.Add("certificate authority");
        }
        return needed;
    }

    public object State()
    {
        DateTime now = DateTime.Now;
        IPAddress? public4 = _publicAddress.Get(now);

        ServerSettings saved = Saved(), running = _running;
        return new
        {
            saved,
            running,
            restartNeeded = RestartNeeded(),
            dataFolder = _dataFolder,
            license = new
            {
                name = _license.Name,
                client = _license.Client,
                kind = _license.Kind,
                validity = _license.Validity,
                expires = _license.Development ? null : _license.Expires.ToString("yyyy-MM-dd"),
                updates = _license.Updates is { } updates ? updates.ToString("yyyy-MM-dd") : null,
                endpoints = _license.Endpoints, internet = _license.Internet,
                control = _license.Control, player = _license.Player,
                development = _license.Development,
            },
            network = new
            {
                elevated = FirewallRules.IsElevated(),
                firewall = _firewall,
                publicCertificate = _publicCertificate is null ? null : new
                {
                    enabled = _publicCertificate.Get(now) is not null,
                    status = _publicCertificate.Status,
                },
                publicAddress = _publicAddress.IsConfigured && public4 is not null ? public4.ToString() : null,
                // Only when there is no address to show at all.
                publicAddressProblem = _publicAddress.IsConfigured && public4 is null ? _publicAddress.Problem : null,
                caCertificate = CertificateInfo(CaPath(ServerCertificate.CaPublicFileName)),
                certificate = _certificatePath is null ? null : CertificateInfo(
                    _certificatePath, _options.CertificatePassword),
            },
        };
    }

    private string CaPath(string file) =>
        Path.Combine(Path.GetDirectoryName(_certificatePath ?? Path.Combine(_dataFolder, "certs", "zalvotro.pfx"))!, file);

    /// <returns>Null when saved, otherwise a message for the admin page.</returns>
    public string? Save(ServerSettings settings)
    {
        string? problem = settings.Validate();
        if (problem is not null)
        {
            return problem;
        }

        lock (_lock)
        {
            // UpdateUrl is taken from what was written, so the update check
            // follows it without a restart.
            List<KeyValuePair<string, JsonNode?>> values = [.. settings.ToAppSettings(_options.UpdateUrl)];
            AppSettingsFile.Update(_settingsPath, values);
            _options.UpdateUrl = values.Single(v => v.Key == "ZalvoTro:UpdateUrl").Value!.GetValue<string>();
        }
        _updates.CheckSoon();
        return null;
    }

    public string? SetPassword(string password)
    {
        if (!ServerSettings.IsUsablePassword(password))
        {
            return "Use letters without accents, digits and symbols in the password.";
        }
        lock (_lock)
        {
            AppSettingsFile.Update(_settingsPath, [new("ZalvoTro:ServerPassword", password)]);
            _options.ServerPassword = password;
        }
        return null;
    }

    /// <returns>Why the import was refused, or null when it succeeded.</returns>
    public string? ImportCa(byte[] pfx, string password)
    {
        if (_certificatePath is null || !_options.ManageCertificate)
        {
            return "This server uses a certificate of its own (ManageCertificate is off), not a ZalvoTro CA.";
        }
        string temporary = Path.Combine(Path.GetTempPath(), $"zalvotro-ca-{Guid.NewGuid():N}.pfx");
        try
        {
            File.WriteAllBytes(temporary, pfx);
            lock (_lock)
            {
                string folder = Path.GetDirectoryName(_certificatePath)!;
                // What this server was running on is kept aside before being
                // replaced, so that it can be backed out of; a second import
                // before the restart keeps that, not the first import.
                string previous = Path.Combine(folder, "previous");
                foreach (string file in new[] { ServerCertificate.CaFileName, ServerCertificate.CaPublicFileName })
                {
                    if (!_caImported && File.Exists(Path.Combine(folder, file)))
                    {
                        Directory.CreateDirectory(previous);
                        File.Copy(Path.Combine(folder, file), Path.Combine(previous, file), overwrite: true);
                    }
                }
                string? outcome = ServerCertificate.ImportCa(temporary, password, _certificatePath, _options.CertificatePassword);
                if (outcome is null)
                {
                    _caImported = true;
                }
                return outcome;
            }
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    // What the certificate actually names, not what the configuration asks for.
    private static object? CertificateInfo(string path, string? password = null)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            using X509Certificate2 certificate = password is null
                ? X509CertificateLoader.LoadCertificateFromFile(path)
                : X509CertificateLoader.LoadPkcs12FromFile(
                    path, password, X509KeyStorageFlags.EphemeralKeySet);
            string[] names = [.. certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>()
                .SelectMany(san => san.EnumerateDnsNames().Concat(san.EnumerateIPAddresses().Select(ip => ip.ToString())))];
            return new
            {
                subject = certificate.GetNameInfo(X509NameType.SimpleName, false),
                expires = certificate.NotAfter.ToUniversalTime(),
                thumbprint = certificate.Thumbprint,
                names,
            };
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
