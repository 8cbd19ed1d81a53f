/*
 * Checks the config password on /api/v0/server against the origin of each request. The client made
 * with no address is treated as the LAN, and one given an address is treated as coming from
 * outside. A strong password also works from outside, where failed attempts lock out only the
 * address that made them.
 */
using System.Net;

namespace ZalvoTro.Tests.Server.ConfigApi;

/// <summary>
/// xUnit doesn't run tests from the same collection in parallel with one another.
/// </summary>
[Collection("Server")]
public sealed class ConfigPasswordTests
{
    [Fact]
    public async Task OnTheLan_TheConfigPasswordIsNeeded()
    {
        await using var server = new ServerFactory(("ServerPassword", "short"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client().GetAsync("/api/v0/server")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("wrong").GetAsync("/api/v0/server")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Client("short").GetAsync("/api/v0/server")).StatusCode);
        // A short password serves the LAN only.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("short", "203.0.113.9").GetAsync("/api/v0/server")).StatusCode);
    }

    [Fact]
    public async Task FromTheInternet_AStrongPasswordPasses_AndWrongOnesLockTheAddressOut()
    {
        await using var server = new ServerFactory(("ServerPassword", "a-strong-password"));
        Assert.Equal(HttpStatusCode.OK, (await server.Client("a-strong-password", "203.0.113.9").GetAsync("/api/v0/server")).StatusCode);

        var guesser = server.Client("guess", "203.0.113.10");
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await guesser.GetAsync("/api/v0/server")).StatusCode);
        // After five failed guesses from .10, even the right password from that address gets 429,
        // while .9 is still let in.
        Assert.Equal(HttpStatusCode.TooManyRequests,
            (await server.Client("a-strong-password", "203.0.113.10").GetAsync("/api/v0/server")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Client("a-strong-password", "203.0.113.9").GetAsync("/api/v0/server")).StatusCode);
    }
}
