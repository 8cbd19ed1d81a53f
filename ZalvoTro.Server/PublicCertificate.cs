using System.Security.Cryptography.X509Certificates;

namespace ZalvoTro.Server;

/// <summary>
/// The shared PKI that ZalvoTro:PublicCert selects: one folder (by default "public-certificate"
/// in the data folder) holding the CA certificate (ZalvoTro-CA.crt) and the server certificate
/// with its chain and key as PEM (server.crt, server.key), the same for every server.
/// The certificate is read again when its file changes.
/// </summary>
public sealed class PublicCertificate(string dataFolder, string? directory)
{
    public const string CertificateFile = "server.crt", KeyFile = "server.key";

    private readonly string _folder = directory ?? Path.Combine(dataFolder, "public-certificate");
    private X509Certificate2? _certificate;
    private DateTime _loadedFrom;

    /// <summary>What the Server page shows about it.</summary>
    public string Status { get; private set; } = "not loaded yet";

    /// <summary>The server certificate while it is valid, else null.</summary>
    public X509Certificate2? Get(DateTime now)
    {
        var path = Path.Combine(_folder, CertificateFile);
        lock (this)
        {
            if (!File.Exists(path) || !File.Exists(Path.Combine(_folder, KeyFile)))
            {
                Status = $"no {CertificateFile} and {KeyFile} in {_folder}";
                return null;
            }
            if (File.GetLastWriteTimeUtc(path) != _loadedFrom)
            {
                try
                {
                    _certificate = X509Certificate2.CreateFromPemFile(path, Path.Combine(_folder, KeyFile));
                    _loadedFrom = File.GetLastWriteTimeUtc(path);
                }
                catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException)
                {
                    Status = $"{CertificateFile} could not be read ({ex.Message})";
                    return null;
                }
            }
            if (now < _certificate!.NotBefore || now > _certificate.NotAfter)
            {
                Status = $"the certificate is valid from {_certificate.NotBefore:yyyy-MM-dd} to {_certificate.NotAfter:yyyy-MM-dd}";
                return null;
            }
            Status = $"{_certificate.GetNameInfo(X509NameType.SimpleName, false)}, valid until {_certificate.NotAfter:yyyy-MM-dd}";
            return _certificate;
        }
    }

    /// <summary>Whether the server certificate names hosts, rather than being a fallback or a CA.</summary>
    public bool IsFullServerCertificate() =>
        Get(DateTime.Now) is { } certificate
        && certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().Any(san => san.EnumerateDnsNames().Any());

    /// <summary>The CA certificate that /ca.crt serves.</summary>
    public string CaPublicPath() => Path.Combine(_folder, ServerCertificate.CaPublicFileName);
}
