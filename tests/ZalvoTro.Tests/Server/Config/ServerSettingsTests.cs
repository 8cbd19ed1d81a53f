/*
 * Tests the server-settings API: ports saved against those running, the config password, importing
 * a certificate authority, the update check against a local manifest server, the mixer timing
 * diagnostics and API tokens. The settings file is shared by every server of the run, so each test
 * instance copies it first and puts it back in Dispose. The update test runs a minimal HTTP
 * listener in the background that answers every request with the repository's manifest file.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using ZalvoTro.Server;

namespace ZalvoTro.Tests.Server.ConfigApi;

/// <summary>
/// The server writes its own settings to appsettings.json in its data folder, which every server
/// of the test run shares: each test here puts the file back as it found it.
/// </summary>
[Collection("Server")]
public sealed class ServerSettingsTests : IDisposable
{
    private static readonly string SettingsFile = Path.Combine(ZalvoTroServerOptions.FolderHere, "appsettings.json");
    /// <summary>
    /// xUnit builds a fresh instance for each test, so this copy is taken before every test; null
    /// means there was no file.
    /// </summary>
    private readonly byte[]? _settings = File.Exists(SettingsFile) ? File.ReadAllBytes(SettingsFile) : null;

    public void Dispose()
    {
        // A file that did not exist before is deleted rather than restored, so a test that created
        // it leaves nothing behind.
        if (_settings is null) File.Delete(SettingsFile);
        else File.WriteAllBytes(SettingsFile, _settings);
    }

    private static async Task<JsonNode> Read(HttpResponseMessage response) =>
        JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

    [Fact]
    public async Task SystemSettings_AreSaved_AndASavedPortChangeNeedsARestart()
    {
        await using var server = new ServerFactory();
        var client = server.Client();
        // The default factory runs on HTTP port 5000.
        Assert.Equal(5000, (int)(await client.GetJson("/api/v0/server/system"))["running"]!["httpPort"]!);

        var saved = await client.PutAsync("/api/v0/server/system", Http.Json("""{"httpPort":5100,"httpsPort":5101,"updateUrl":""}"""));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        // Saving answers 200 with the names of the settings that only take effect on restart; the
        // saved port changes while the running one stays 5000.
        Assert.Equal(["HTTP port", "HTTPS port"], (await Read(saved))["restartNeeded"]!.AsArray().Select(n => (string?)n));
        var system = await client.GetJson("/api/v0/server/system");
        Assert.Equal(5100, (int)system["saved"]!["httpPort"]!);
        Assert.Equal(5000, (int)system["running"]!["httpPort"]!);
        // The same number for both ports is refused with 400.
        Assert.Equal(400, await client.Put("/api/v0/server/system", """{"httpPort":5100,"httpsPort":5100}"""));
    }

    [Fact]
    public async Task TheConfigPassword_IsChanged()
    {
        await using var server = new ServerFactory(("ServerPassword", "old"));
        // A password containing a space is refused with 400; a valid one gets 204, and from then
        // on only the new password opens /api/v0/server.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await server.Client("old").PostAsync("/api/v0/server/password", Http.Json("""{"password":"with space"}"""))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent,
            (await server.Client("old").PostAsync("/api/v0/server/password", Http.Json("""{"password":"new-password"}"""))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("old").GetAsync("/api/v0/server")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Client("new-password").GetAsync("/api/v0/server")).StatusCode);
    }

    [Fact]
    public async Task ACertificateAuthority_IsImported_AndNeedsARestart()
    {
        var certificates = Directory.CreateTempSubdirectory("zalvotro-certs-").FullName;
        try
        {
            // The server manages its certificate in a temporary folder and has written the public
            // CA file there by the time the client is made; those bytes are the CA it runs on.
            await using var server = new ServerFactory(("CertificatePath", Path.Combine(certificates, "zalvotro.pfx")));
            var client = server.Client();
            var running = File.ReadAllBytes(Path.Combine(certificates, ServerCertificate.CaPublicFileName));
            using var key = RSA.Create(2048);
            // A self-signed RSA CA, valid from a day ago for five years, exported as a
            // password-protected PFX.
            var request = new CertificateRequest("CN=Imported CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
            var pfx = Convert.ToBase64String(ca.Export(X509ContentType.Pfx, "backup"));

            // A wrong PFX password gives 400; the right one gives 200, lists the certificate
            // authority as needing a restart, and /ca.crt already publishes the imported
            // certificate.
            var wrong = await client.PostAsync("/api/v0/server/ca/import", Http.Json($$"""{"pfx":"{{pfx}}","password":"wrong"}"""));
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            var imported = await client.PostAsync("/api/v0/server/ca/import", Http.Json($$"""{"pfx":"{{pfx}}","password":"backup"}"""));
            Assert.Equal(HttpStatusCode.OK, imported.StatusCode);
            Assert.Contains("certificate authority", (await Read(imported))["restartNeeded"]!.AsArray().Select(n => (string?)n));
            using var published = X509CertificateLoader.LoadCertificate(await client.GetByteArrayAsync("/ca.crt"));
            Assert.Equal(ca.Thumbprint, published.Thumbprint);

            // Imported again before the restart: the backup is still the CA the server runs on.
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/v0/server/ca/import", Http.Json($$"""{"pfx":"{{pfx}}","password":"backup"}"""))).StatusCode);
            // A second import before the restart keeps the copy under previous as the CA still
            // running, not the one imported first.
            Assert.Equal(running, File.ReadAllBytes(Path.Combine(certificates, "previous", ServerCertificate.CaPublicFileName)));
        }
        finally { Directory.Delete(certificates, true); }
    }

    [Fact]
    public async Task TheUpdateCheck_ReadsTheManifest_WhenTheSettingsAreSaved()
    {
        // Port 0 lets the system pick a free loopback port, read back to build the manifest URL.
        using var manifest = new TcpListener(IPAddress.Loopback, 0);
        manifest.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)manifest.LocalEndpoint).Port}/latest.json";
        // The serving task is not awaited; it ends when the listener is disposed at the end of the
        // test.
        _ = Serve(manifest, File.ReadAllBytes(Path.Combine(RepositoryRoot(), "stubs", "releases", "latest.json")));

        await using var server = new ServerFactory(("UpdateUrl", url));
        var client = server.Client();
        // Nothing is known before the settings are saved; saving starts the check, so the result
        // is polled.
        Assert.Null((await client.GetJson("/api/v0/system/update"))["latest"]);
        Assert.Equal(HttpStatusCode.OK,
            (await client.PutAsync("/api/v0/server/system", Http.Json($$"""{"updateUrl":"{{url}}"}"""))).StatusCode);

        var update = await client.Until("/api/v0/system/update", u => u["latest"] is not null);
        // These values come from the manifest file under stubs/releases in the repository.
        Assert.Equal("1.1.0", (string?)update["latest"]);
        Assert.Equal("2026-12-01", (string?)update["released"]);
        Assert.True((bool)update["updateAvailable"]!);
    }

    [Fact]
    public async Task TheMixerDiagnostics_AreServed()
    {
        await using var server = new ServerFactory();
        var timing = (await server.Client().GetJson("/api/v0/mixer/offline"))["timing"]!;
        // The mixer runs on a 20 ms interval; the tick count may still be zero right after start.
        Assert.Equal(20, (int)timing["intervalMs"]!);
        Assert.True((long)timing["ticks"]! >= 0);
    }

    [Fact]
    public async Task ApiTokens_AreCreated_ShownOnce_Listed_AndRevoked()
    {
        await using var server = new ServerFactory();
        var client = server.Client();
        // A name of only whitespace is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/v0/api-control/tokens", Http.Json("""{"name":" "}"""))).StatusCode);
        var created = await client.PostAsync("/api/v0/api-control/tokens", Http.Json("""{"name":"Stream Deck"}"""));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var token = await Read(created);
        Assert.StartsWith("zt_", (string?)token["token"]);

        var listed = (await client.GetJson("/api/v0/api-control/tokens")).AsArray().Single()!;
        Assert.Equal((string?)token["id"], (string?)listed["id"]);
        Assert.Equal("Stream Deck", (string?)listed["name"]);
        // The secret token text is returned only on creation and never appears in the listing.
        Assert.DoesNotContain((string)token["token"]!, listed.ToJsonString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/v0/api-control/tokens/{token["id"]}")).StatusCode);
        Assert.Empty((await client.GetJson("/api/v0/api-control/tokens")).AsArray());
        // A second delete of the same id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/v0/api-control/tokens/{token["id"]}")).StatusCode);
    }

    /// <summary>
    /// CallerFilePath gives this source file's path at build time; four levels up from its Config
    /// folder is the repository root.
    /// </summary>
    private static string RepositoryRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "..", ".."));

    /// <summary>The release manifest's stand-in, as a plain HTTP server answers it.</summary>
    private static async Task Serve(TcpListener listener, byte[] body)
    {
        // Disposing the listener makes the pending accept or I/O throw, and those exceptions are
        // swallowed so the task ends quietly.
        try
        {
            // Handles one connection at a time until the listener is disposed.
            while (true)
            {
                using var connection = await listener.AcceptTcpClientAsync();
                var stream = connection.GetStream();
                var request = new StringBuilder();
                var buffer = new byte[4096];
                // Reads until the blank line that ends the request headers or until the client
                // closes; the request itself is ignored. The whole text is rescanned each pass, so
                // a CRLF pair split across reads is still found.
                while (!request.ToString().Contains("\r\n\r\n"))
                {
                    var read = await stream.ReadAsync(buffer);
                    if (read == 0) break;
                    request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                }
                // Every request gets the same 200 answer with its length set and Connection:
                // close; disposing the client at the end of the loop closes the connection.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SocketException or IOException) { }
    }
}
