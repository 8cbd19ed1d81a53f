using System.Collections;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalvoTro.Server;

/// <summary>
/// The certificate the server presents, and the private CA behind it.
///
/// The server issues itself a certificate under a CA that is made once on first
/// run. The CA's public half is written beside it, so that installing that one
/// file on a PC lets it trust every certificate the CA issues. The CA's key never
/// leaves the server.
/// </summary>
public static class ServerCertificate
{
    public const string CaFileName = "ZalvoTro-CA.pfx";
    public const string CaPublicFileName = "ZalvoTro-CA.crt";

    private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";

    // A little under Safari's 398-day ceiling.
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(397);

    // A certificate this close to its end is replaced.
    private static readonly TimeSpan RenewBefore = TimeSpan.FromDays(30);

    /// <summary>
    /// Make the CA if it is not there, and issue a new certificate signed by it when
    /// the one there is missing, near the end of its life, not issued by this CA,
    /// or does not name everything it must.
    /// Returns true when the certificate changed.
    /// </summary>
    public static bool Ensure(
        string certificatePath, string password, IReadOnlyList<string> names, DateTimeOffset now)
    {
        // The full path means a bare file name still gives a directory to write into.
        string directory = Path.GetDirectoryName(Path.GetFullPath(certificatePath))!;
        Directory.CreateDirectory(directory);

        string caPath = Path.Combine(directory, CaFileName);
        // The CA is locked with the same password as the server certificate.
        using var ca = File.Exists(caPath)
            ? LoadPfx(caPath, password)
            : CreateCa(caPath, password, now);

        // The public half is kept alongside, so that installing it is opening one
        // small file rather than unlocking its key.
        string caPublic = Path.Combine(directory, CaPublicFileName);
        // This export is the certificate alone, without its key. The file is rewritten only when
        // it differs, for example after ImportCa.
        byte[] publicKey = ca.Export(X509ContentType.Cert);
        if (!File.Exists(caPublic) ||
            !File.ReadAllBytes(caPublic).AsSpan().SequenceEqual(publicKey))
        {
            File.WriteAllBytes(caPublic, publicKey);
        }

        if (IsCurrent(certificatePath, password, ca, names, now))
        {
            return false;
        }

        // Returning true tells the caller that a new certificate was written.
        using var issued = Issue(ca, names, now);
        File.WriteAllBytes(
            certificatePath, issued.Export(X509ContentType.Pfx, password));
        return true;
    }

    /// <summary>
    /// Every name this host is reached by: localhost, the host name and its domain
    /// name, the loopback addresses, the IPv4 addresses of the interfaces that are
    /// up, and the extra names given. An extra that does not parse as a host name
    /// or address is refused rather than being issued.
    /// </summary>
    public static IReadOnlyList<string> CurrentNames(IEnumerable<string> extraNames)
    {
        string host = Dns.GetHostName().ToLowerInvariant();

        var names = new List<string> { "localhost", host };
        string? domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        if (!string.IsNullOrEmpty(domain))
        {
            // The fully qualified name, such as host.example.lan.
            names.Add($"{host}.{domain.ToLowerInvariant()}");
        }

        names.Add("127.0.0.1");
        names.Add("::1");

        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }
            foreach (UnicastIPAddressInformation entry in nic.GetIPProperties().UnicastAddresses)
            {
                IPAddress address = entry.Address;
                // IPv4 only, and no link-local addresses: they change with the wiring.
                if (address.AddressFamily != AddressFamily.InterNetwork ||
                    address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                {
                    continue;
                }
                names.Add(address.ToString());
            }
        }

        foreach (string name in extraNames.Select(n => n.Trim()).Where(n => n.Length > 0))
        {
            UriHostNameType kind = Uri.CheckHostName(name);
            // Anything else would be refused when the SAN is built, or would name nothing that can
            // be reached.
            if (kind is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6))
            {
                throw new InvalidOperationException(
                    $"ZalvoTro:CertificateNames: '{name}' is not a host name or IP address.");
            }
            names.Add(name);
        }

        // Distinct keeps the first of each name in order, so localhost and the host name stay
        // first, and Issue takes the host name for the CN.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Whether a certificate names everything it must.
    /// </summary>
    public static bool Covers(X509Certificate2 certificate, IEnumerable<string> names)
    {
        X509Extension? extension = certificate.Extensions.FirstOrDefault(
            e => string.Equals(e.Oid?.Value, "2.5.29.17", StringComparison.Ordinal));
        if (extension is null)
        {
            return false;
        }

        // The extension usually comes back as X509SubjectAlternativeNameExtension
        // already; otherwise it is decoded from its raw data.
        X509SubjectAlternativeNameExtension san = extension as X509SubjectAlternativeNameExtension
                                                  ?? new X509SubjectAlternativeNameExtension(extension.RawData, extension.Critical);
        var dnsNames = san.EnumerateDnsNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var addresses = san.EnumerateIPAddresses().ToHashSet();

        // Addresses are compared by value, so any spelling of the same address matches. DNS names
        // match ignoring case.
        return names.All(name => IPAddress.TryParse(name, out IPAddress? address)
            ? addresses.Contains(address)
            : dnsNames.Contains(name));
    }

    /// <summary>
    /// Whether a certificate was issued by this CA, trusting the CA as a root for
    /// this check only.
    /// </summary>
    public static bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 ca, DateTimeOffset now)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        // This CA publishes no revocation lists, so a revocation check could only fail.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // The check stays offline and uses only the CA given here.
        chain.ChainPolicy.DisableCertificateDownloads = true;
        // The chain is judged at the given moment rather than at the system clock.
        chain.ChainPolicy.VerificationTime = now.LocalDateTime;
        // Build can succeed and still end somewhere else, so the last element must be this CA
        // itself.
        return chain.Build(certificate) &&
               chain.ChainElements[^1].Certificate.Thumbprint == ca.Thumbprint;
    }

    // Reusable while it remains well inside its life, was issued by this CA, and
    // still names everything it is reached through.
    private static bool IsCurrent(
        string path, string password, X509Certificate2 ca, IReadOnlyList<string> names, DateTimeOffset now)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        try
        {
            using var existing = LoadPfx(path, password);
            // The key is needed to present the certificate. Renewal starts 30 days early: one
            // ending in 29 days is replaced now.
            return existing.HasPrivateKey
                && existing.NotAfter.ToUniversalTime() - RenewBefore > now.UtcDateTime
                && IsIssuedBy(existing, ca, now)
                && Covers(existing, names);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Take on a CA that was made elsewhere, so that several servers can share one.
    /// Nothing already in use is replaced until the new one is known to be good, so
    /// a bad file leaves the running CA in place.
    /// </summary>
    /// <returns>Why it was refused, or null when it is now the CA.</returns>
    public static string? ImportCa(string sourcePath, string sourcePassword, string certificatePath, string password)
    {
        if (!File.Exists(sourcePath))
        {
            return $"{sourcePath} cannot be read (it does not exist).";
        }
        X509Certificate2 imported;
        try
        {
            // Exportable lets the key be exported into the new PFX below. EphemeralKeySet keeps
            // the key in memory only.
            imported = X509CertificateLoader.LoadPkcs12FromFile(
                sourcePath, sourcePassword, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException)
        {
            return $"{Path.GetFileName(sourcePath)} is not a PFX file, or the password is wrong.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"{sourcePath} cannot be read ({ex.Message}).";
        }

        using (imported)
        {
            if (!imported.HasPrivateKey)
            {
                return $"{Path.GetFileName(sourcePath)} has no private key.";
            }
            X509BasicConstraintsExtension? basic = imported.Extensions
                .OfType<X509BasicConstraintsExtension>()
                .FirstOrDefault();
            // A missing constraints extension counts as not a CA.
            if (basic is null || !basic.CertificateAuthority)
            {
                return $"{Path.GetFileName(sourcePath)} is a server certificate, not a certificate authority (use {CaFileName}).";
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(certificatePath))!;
            Directory.CreateDirectory(directory);

            // It is exported again under the server's own password, so that later starts can load
            // it with LoadPfx.
            File.WriteAllBytes(Path.Combine(directory, CaFileName),
                imported.Export(X509ContentType.Pfx, password));
            File.WriteAllBytes(Path.Combine(directory, CaPublicFileName),
                imported.Export(X509ContentType.Cert));

            // The old certificate was signed by the CA just replaced, so it would
            // no longer be trusted; removing it makes the next start issue a new one.
            File.Delete(certificatePath);
        }
        return null;
    }

    private static X509Certificate2 CreateCa(string path, string password, DateTimeOffset now)
    {
        using RSA key = RSA.Create(3072);
        var request = new CertificateRequest(
            $"CN=ZalvoTro CA {Environment.MachineName} {now:yyyy-MM-dd}, O=ZalvoTro",
            key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(
                certificateAuthority: true, hasPathLengthConstraint: true, pathLengthConstraint: 0, critical: true));
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, critical: true));
        request.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));

        using X509Certificate2 created = request.CreateSelfSigned(
            now.AddDays(-1), now.AddYears(20));
        File.WriteAllBytes(path, created.Export(X509ContentType.Pfx, password));

        // Reloaded from the file just written, the same way it is loaded on later starts.
        return LoadPfx(path, password);
    }

    /// <summary>
    /// A server certificate: the first host name in the Subject, and every name in
    /// the SAN.
    /// </summary>
    public static X509Certificate2 Issue(X509Certificate2 ca, IReadOnlyList<string> names, DateTimeOffset now)
    {
        using RSA key = RSA.Create(2048);
        // Subject mirrors the first acceptable name, so that stacks which still
        // fall back to the CN (or a tool defaulting to it) find something sensible.
        string common =
            names.FirstOrDefault(
                n => n != "localhost" && !IPAddress.TryParse(n, out _)) ?? "localhost";
        var request = new CertificateRequest(
            $"CN={common}, O=ZalvoTro", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        foreach (string name in names)
        {
            if (IPAddress.TryParse(name, out IPAddress? address))
            {
                san.AddIpAddress(address);
            }
            else
            {
                san.AddDnsName(name);
            }
        }
        request.CertificateExtensions.Add(san.Build(critical: false));
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid(ServerAuthOid)], critical: false));
        request.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));
        // The authority key identifier points to the CA's subject key identifier, so clients can
        // pick out the issuer. It holds only the key identifier, not the issuer name and serial.
        request.CertificateExtensions.Add(
            X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));

        // NotBefore and NotAfter come back as local times, and this constructor takes its offset
        // from that.
        var notBefore = new DateTimeOffset(ca.NotBefore);
        var notAfter = new DateTimeOffset(ca.NotAfter);
        // The certificate's window is clamped inside the CA's own, because a certificate that
        // starts before or ends after its issuer does not chain. If the CA ends in 200 days, the
        // end is the CA's end rather than 397 days on.
        DateTimeOffset start = now.AddDays(-1) > notBefore ? now.AddDays(-1) : notBefore;
        DateTimeOffset end = now + Lifetime < notAfter ? now + Lifetime : notAfter;

        byte[] serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the DER-encoded serial positive, since a set high bit would
        // read as a negative number; the other 127 bits stay random.
        serial[0] &= 0x7F;
        using X509Certificate2 created = request.Create(ca, start, end, serial);
        // Create returns a certificate with no private key. The copy carries the key, so exporting
        // it as a PFX includes the key.
        return created.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// EphemeralKeySet keeps loaded keys out of the persistent key store.
    /// </summary>
    private static X509Certificate2 LoadPfx(string path, string password) =>
        X509CertificateLoader.LoadPkcs12FromFile(
            path, password, X509KeyStorageFlags.EphemeralKeySet);
}
