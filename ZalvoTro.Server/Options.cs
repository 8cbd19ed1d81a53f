/*
 * Holds the server's settings with built-in defaults and fills them from the "ZalvoTro"
 * configuration section. Any key missing from that section keeps the default set on its property.
 */
using System.Collections.Generic;
using ZalvoTro.Media;
using Microsoft.Extensions.Configuration;

namespace ZalvoTro.Server;

public class ZalvoTroServerOptions
{
    public const string SectionName = "ZalvoTro";

    public int HttpPort { get; set; } = 5000;
    public int HttpsPort { get; set; } = 5001;
    public string CertificatePath { get; set; } = "certs/zalvotro.pfx";
    public string CertificatePassword { get; set; } = "changeit";
    public bool ManageCertificate { get; set; } = true;
    public List<string> CertificateNames { get; set; } = new();
    public string PublicHostName { get; set; } = "";
    public string PublicAddress { get; set; } = "";
    public string ConfigPath { get; set; } = "config/zalvotro-config.json";
    public string ServerPassword { get; set; } = "";
    /// <summary>
    /// Counts characters only, so the empty default is not strong, and any 12 or more characters
    /// are.
    /// </summary>
    public bool IsStrongServerPassword => ServerPassword.Length >= 12;
    public string UpdateUrl { get; set; } = "https://release.vendor.example/latest.json";
    public string ClientId { get; set; } = "";
    public string LicenseUrl { get; set; } = "https://license.vendor.example/";
    /// <summary>
    /// Minutes between license checks; the default of 1440 is one day.
    /// </summary>
    public int LicenseCheckMinutes { get; set; } = 1440;
    /// <summary>
    /// Has no initializer, so it stays 0 unless configured.
    /// </summary>
    public int OscPort { get; set; }
    public MediaOptions Media { get; set; } = new();
    public bool PublicCert { get; set; }
    public string PublicCertDirectory { get; set; } = "public-certificate";

    /// <summary>The installation's data folder (InstallLayout), where its settings, configuration and logs live.</summary>
    public static string FolderHere { get; } = ZalvoTro.Server.Install.InstallLayout.DataFolder(AppContext.BaseDirectory);

    public static ZalvoTroServerOptions From(IConfiguration configuration)
    {
        ZalvoTroServerOptions options = new();
        // Bind sets only the properties whose keys exist in the section, so a missing section
        // leaves every default in place.
        configuration.GetSection(SectionName).Bind(options);
        return options;
    }
}
