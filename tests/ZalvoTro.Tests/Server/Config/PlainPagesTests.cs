/*
 * Checks the server's pages that need no config login: the start page and CA certificate, the
 * built-in ringtones, the role-page redirect and the JSON 404 for unknown API paths, a CA file
 * served from a shared folder, and the public endpoint and feed lists, which answer LAN clients
 * and refuse internet ones under a licence without internet use. Each test starts its own server
 * factory and disposes it on exit.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using ZalvoTro.Media;
using ZalvoTro.Server;
using ZalvoTro.Server.Licensing;

namespace ZalvoTro.Tests.Server.ConfigApi;

[Collection("Server")]
public sealed class PlainPagesTests
{
    [Fact]
    public async Task StartPage_CaCertificate_Ringtones_RoleRedirect_AndUnknownApiPaths()
    {
        await using var server = new ServerFactory();
        // Redirects are not followed, so the /role redirect below is seen as the server sends it.
        var client = server.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        // Plain HTTP from another machine gets the start page, which links the CA certificate.
        var fromLan = server.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://192.168.1.20/") });
        var start = await fromLan.GetAsync("/");
        Assert.Equal("text/html", start.Content.Headers.ContentType?.MediaType);
        Assert.Contains("/ca.crt", await start.Content.ReadAsStringAsync());

        var ca = await client.GetAsync("/ca.crt");
        Assert.Equal("application/x-x509-ca-cert", ca.Content.Headers.ContentType?.MediaType);
        using var certificate = X509CertificateLoader.LoadCertificate(await ca.Content.ReadAsByteArrayAsync());
        // The served file must parse as an X.509 certificate whose basic constraints mark it as a
        // certificate authority.
        Assert.True(certificate.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);

        foreach (var name in new[] { ReleaseTones.ZalvoTro, ReleaseTones.Beep, ReleaseTones.Click })
        {
            var tone = await client.GetAsync($"/ringtones/{name}.wav");
            Assert.Equal("audio/wav", tone.Content.Headers.ContentType?.MediaType);
            // Only the first four bytes are checked, the RIFF signature of a WAV file; a name
            // outside the release tones gets 404.
            Assert.Equal("RIFF"u8.ToArray(), (await tone.Content.ReadAsByteArrayAsync())[..4]);
        }
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ringtones/Gong.wav")).StatusCode);

        var role = await client.GetAsync("/role");
        Assert.Equal(HttpStatusCode.Redirect, role.StatusCode);
        // The bare path is redirected to its trailing-slash form.
        Assert.Equal("/role/", role.Headers.Location?.OriginalString);

        var unknown = await client.GetAsync("/api/v0/no-such-thing");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("No such API path: /api/v0/no-such-thing", (string?)JsonNode.Parse(await unknown.Content.ReadAsStringAsync())!["error"]);
    }

    [Fact]
    public async Task WithTheSharedPki_TheCaCertificate_ComesFromItsConfiguredFolder()
    {
        var pki = Directory.CreateTempSubdirectory("zalvotro-pki-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(pki, ServerCertificate.CaPublicFileName), "the shared CA");
            // The server is told not to manage its own certificate and to publish the CA file from
            // the temporary folder; the pfx path given there is never created.
            await using var server = new ServerFactory(("ManageCertificate", "false"), ("CertificatePath", Path.Combine(pki, "none.pfx")),
                ("PublicCert", "true"), ("PublicCertDirectory", pki));
            // The file's text comes back exactly as written, so the server serves its bytes as
            // they are.
            Assert.Equal("the shared CA", await server.Client().GetStringAsync("/ca.crt"));
        }
        finally { Directory.Delete(pki, true); }
    }

    [Fact]
    public async Task PublicLists_PassOnTheLan_AndAreRefusedFromTheInternet_WithoutInternetUse()
    {
        // The licence allows players only; both lists are filled through a LAN client first.
        await using var server = new ServerFactory { License = new License { Name = "LAN only", Player = true } };
        var lan = server.Client(remote: "192.168.1.30");
        Assert.Equal(204, await lan.Put("/api/v0/endpoints/desk", """{"name":"Desk","kind":"Role"}"""));
        Assert.Equal(204, await lan.Put("/api/v0/endpoints/radio", """{"name":"Radio","kind":"Feed"}"""));

        Assert.Equal("desk", (string?)(await lan.GetJson("/public"))[0]!["id"]);
        Assert.Equal("radio", (string?)(await lan.GetJson("/public-feeds"))[0]!["id"]);

        var internet = server.Client(remote: "203.0.113.9");
        // The same paths asked from an internet address are refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await internet.GetAsync("/public")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await internet.GetAsync("/public-feeds")).StatusCode);
    }
}
