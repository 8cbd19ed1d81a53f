/*
 * Tests the installer's parts on real temporary folders. InstallAnswers parses the key=value
 * answers file. InstallCleanup.Apply removes files left behind by an earlier release.
 * ServerCertificate creates a CA and a server certificate, and reissues only when names are added.
 * Each test instance gets its own root folder, created by the field initializer and deleted in
 * Dispose. The app folder sits inside that root, so paths that escape it can be tried without
 * touching anything else.
 */
using System.Security.Cryptography.X509Certificates;
using ZalvoTro.Server;
using ZalvoTro.Server.Install;

namespace ZalvoTro.Tests.Server.Units;

public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh root and no files are
    /// shared.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zalvotro-install-units-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The app folder is a child of _root, which leaves room beside it for a file outside the
    /// install.
    /// </summary>
    private string Folder => Path.Combine(_root, "app");

    private void Write(params string[] files)
    {
        foreach (var file in files)
        {
            var path = Path.Combine(Folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each file's content is its own relative path, and any missing subfolders are created
            // first.
            File.WriteAllText(path, file);
        }
    }

    private bool Exists(string file) => File.Exists(Path.Combine(Folder, file));

    [Fact]
    public void Answers_AreKeyValueLines_CaseFree_WithDefaultsForWhatIsMissingOrWrong()
    {
        // Keys match in any case and values are trimmed, so " 8080 " becomes 8080. "eight" is not
        // a number, so httpsPort keeps its default. Only the first '=' splits a line, so the
        // password is "pa=ss". Lines without '=' and unknown keys such as colour are ignored.
        var answers = InstallAnswers.Parse("update=1\r\nHTTPPORT= 8080 \r\nhttpsPort=eight\r\nserverPassword=pa=ss\r\nclientId= 479bb1fc-d673-44d0-9256-43f20cb88220 \r\nnoise\r\ncolour=red\r\n");
        Assert.True(answers.Update);
        // The answers hold update=1 and no existing key, yet Existing is true: an update implies
        // an existing installation.
        Assert.True(answers.Existing);
        Assert.Equal("pa=ss", answers.ServerPassword);
        Assert.Equal(new ServerSettings { HttpPort = 8080, ClientId = "479bb1fc-d673-44d0-9256-43f20cb88220" }, answers.Settings);

        // existing=1 without update leaves Update false, and the caPath value is trimmed too.
        var fresh = InstallAnswers.Parse("existing=1\ncaPath= C:\\ca.pfx \n");
        Assert.False(fresh.Update);
        Assert.True(fresh.Existing);
        Assert.Equal("C:\\ca.pfx", fresh.CaPath);
    }

    [Fact]
    public void Apply_RemovesWhatThePreviousManifestHadAndTheNewOneHasNot_KeepingConfigAndSkippingUnsafePaths()
    {
        var outside = Path.Combine(_root, "outside.txt");
        File.WriteAllText(outside, "not ours");
        Write("ZalvoTro.Server.dll", "wwwroot/app.js", "wwwroot/old/gone.js", "Old.dll",
            "config/zalvotro-config.json", "logs/server.log", "certs/server.pfx", "appsettings.json");
        // The new manifest holds a '#' line and a backslash path; wwwroot\app.js still keeps
        // wwwroot/app.js, so the two separators are treated alike.
        File.WriteAllText(Path.Combine(Folder, InstallCleanup.ProgramFilesList), "# release 2\nZalvoTro.Server.dll\nwwwroot\\app.js\n");
        // The previous manifest lists files that must survive: the kept program files (one written
        // as ./wwwroot/app.js), plus config, logs, certs and settings. It also points outside
        // Folder three ways: a parent-relative path, an absolute path, and a path that climbs out
        // through wwwroot.
        File.WriteAllText(Path.Combine(Folder, InstallCleanup.PreviousProgramFilesList), string.Join('\n',
            "ZalvoTro.Server.dll", "./wwwroot/app.js", "wwwroot/old/gone.js", "Old.dll", "config/zalvotro-config.json",
            "logs/server.log", "certs/server.pfx", "appsettings.json", "../outside.txt", outside, "wwwroot/../../outside.txt"));

        var removed = InstallCleanup.Apply(Folder, update: false);

        // Only entries in the previous manifest that are absent from the new one are removed,
        // minus protected files and anything that resolves outside Folder. Results are relative
        // paths with forward slashes.
        Assert.Equal(["Old.dll", "wwwroot/old/gone.js"], removed);
        Assert.False(Exists("Old.dll"));
        // A folder emptied by the cleanup goes too: wwwroot/old no longer exists.
        Assert.False(Directory.Exists(Path.Combine(Folder, "wwwroot", "old")));
        Assert.True(File.Exists(outside));
        Assert.All(new[] { "ZalvoTro.Server.dll", "wwwroot/app.js", "config/zalvotro-config.json", "logs/server.log",
            "certs/server.pfx", "appsettings.json", InstallCleanup.ProgramFilesList }, file => Assert.True(Exists(file), file));
        // The previous manifest is deleted once applied, while the current one stays for the next
        // update.
        Assert.False(Exists(InstallCleanup.PreviousProgramFilesList));
    }

    [Fact]
    public void Apply_WithoutAPreviousManifest_RemovesStrayFilesOnlyOnAnUpdate()
    {
        Write("ZalvoTro.Server.dll", "stray/Left.dll", "config/zalvotro-config.json", "appsettings.json", "unins000.exe", "data-folder.txt");
        File.WriteAllText(Path.Combine(Folder, InstallCleanup.ProgramFilesList), "ZalvoTro.Server.dll\n");

        // With no previous manifest, a non-update removes nothing. An update removes files not in
        // the manifest, but config, settings, the uninstaller and data-folder.txt survive.
        Assert.Empty(InstallCleanup.Apply(Folder, update: false));
        Assert.Equal(["stray/Left.dll"], InstallCleanup.Apply(Folder, update: true));

        Assert.False(Directory.Exists(Path.Combine(Folder, "stray")));
        Assert.All(new[] { "ZalvoTro.Server.dll", "config/zalvotro-config.json", "appsettings.json", "unins000.exe", "data-folder.txt" },
            file => Assert.True(Exists(file), file));
    }

    [Fact]
    public void TheCertificate_IsIssuedByItsCA_ForTheGivenNames_AndReissuedOnlyForANewName()
    {
        // The PFX goes in _root/certs, and the CA files are expected in that same folder.
        var path = Path.Combine(_root, "certs", "server.pfx");
        var now = DateTimeOffset.UtcNow;
        string[] names = ["localhost", "intercom.example", "127.0.0.1"];

        // The first call returns true and also creates the CA, both protected by "pw". The names
        // mix a host name, a DNS name and an IP address.
        Assert.True(ServerCertificate.Ensure(path, "pw", names, now));
        using var ca = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(_root, "certs", ServerCertificate.CaFileName), "pw");
        Assert.True(File.Exists(Path.Combine(_root, "certs", ServerCertificate.CaPublicFileName)));
        var first = File.ReadAllBytes(path);
        using (var issued = X509CertificateLoader.LoadPkcs12(first, "pw"))
        {
            Assert.True(ServerCertificate.Covers(issued, names));
            Assert.True(ServerCertificate.IsIssuedBy(issued, ca, now));
        }

        // Called again with the same names, Ensure returns false and leaves the file's bytes
        // unchanged.
        Assert.False(ServerCertificate.Ensure(path, "pw", names, now));
        Assert.Equal(first, File.ReadAllBytes(path));

        // Adding an address makes Ensure write a new certificate, still issued by the CA loaded
        // above.
        Assert.True(ServerCertificate.Ensure(path, "pw", [.. names, "192.168.1.20"], now));
        using var reissued = X509CertificateLoader.LoadPkcs12FromFile(path, "pw");
        Assert.True(ServerCertificate.Covers(reissued, [.. names, "192.168.1.20"]));
        Assert.True(ServerCertificate.IsIssuedBy(reissued, ca, now));
    }
}
