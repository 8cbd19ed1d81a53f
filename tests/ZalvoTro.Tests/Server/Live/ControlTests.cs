/*
 * Tests remote control of a live server: the /state websocket that pushes periodic snapshots, the
 * bearer-token control API that drives keys, mute, on-air, kill-all and presets, its refusal when
 * the licence lacks control, and OSC datagrams over UDP that make the same changes. Panels join
 * through the signalling helper, and each change is confirmed from the panel's own messages or by
 * polling the server's state.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ZalvoTro.Server.Licensing;

namespace ZalvoTro.Tests.Server.Live;

/// <summary>Jobs 13, 23 and 24: the /state stream, the control API with a token, and OSC.</summary>
[Collection("Server")]
public sealed class ControlTests
{
    [Fact]
    public async Task StateSocket_SendsASnapshotEvery500ms_WithThePasswordByQuery_AndRefusesForeignPages()
    {
        await using var server = Live.Start(settings: ("ServerPassword", "secret"));
        var (alice, _) = await Signal.Hello(server, "alice");
        await using var _ = alice;

        // Without the password in the query the socket handshake fails with 401, and a page from
        // another origin gets 403 even with it; the status is only visible inside the exception
        // message.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => Signal.Open(server, "/state"));
        Assert.Contains("401", refused.Message);
        var foreign = await Assert.ThrowsAnyAsync<Exception>(() => Signal.Open(server, "/state?key=secret", "https://evil.example"));
        Assert.Contains("403", foreign.Message);

        await using var state = await Signal.Open(server, "/state?key=secret");
        var first = await state.Next(m => true);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var second = await state.Next(m => true);
        // The gap between two snapshots is timed with a wide margin around 500 ms.
        Assert.InRange(clock.ElapsedMilliseconds, 300, 1500);
        Assert.Contains("alice", first["connected"]!.AsArray().Select(c => (string?)c));
        Assert.NotNull(second["crosspoints"]);
    }

    [Fact]
    public async Task ControlApi_WithAToken_DrivesKeysMuteOnAirPresetsAndKillAll()
    {
        await using var server = Live.Start();
        var config = server.Client();
        var control = server.Client();
        // Without a token the control API answers 401; the token is created through the config API
        // and sent as a bearer header.
        Assert.Equal(HttpStatusCode.Unauthorized, (await control.GetAsync("/api-control/v0/roles/alice")).StatusCode);
        var token = await (await config.PostAsJsonAsync("/api/v0/api-control/tokens", new { name = "desk" })).Json();
        control.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["token"]!);

        // A key command for a role with no connected panel is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await control.PostAsync("/api-control/v0/roles/alice/keys/0/toggle?action=down", null)).StatusCode);
        var (alice, _) = await Signal.Hello(server, "alice");
        var (bob, _) = await Signal.Hello(server, "bob");
        await using var a = alice;
        await using var b = bob;
        // Every control command must answer 204.
        async Task Command(HttpMethod method, string path) =>
            Assert.Equal(HttpStatusCode.NoContent, (await control.SendAsync(new HttpRequestMessage(method, "/api-control/v0" + path))).StatusCode);

        await Command(HttpMethod.Post, "/roles/alice/keys/0/toggle?action=press");
        await alice.State(0, k => (bool)k["talkActive"]!);
        await Command(HttpMethod.Post, "/roles/alice/keys/1/toggle?action=listen");
        // A call key rings the target panel, seen as an incoming-call message at bob.
        await Command(HttpMethod.Post, "/roles/alice/keys/2/toggle?action=call");
        await bob.Next("incoming-call");
        await Command(HttpMethod.Put, "/roles/alice/mute?mode=on");
        await Command(HttpMethod.Put, "/roles/alice/on-air?mode=toggle");
        var role = await (await control.GetAsync("/api-control/v0/roles/alice")).Json();
        // The role view reports the panel online, muted and on air, with talk active on key 0 and
        // listen active on key 1.
        Assert.Equal((true, true, true), ((bool)role["online"]!, (bool)role["muted"]!, (bool)role["onAir"]!));
        Assert.Equal((true, true), ((bool)role["keys"]![0]!["talkActive"]!, (bool)role["keys"]![1]!["listenActive"]!));

        var killed = await (await control.PostAsync("/api-control/v0/talk/kill-all", null)).Json();
        // Kill-all counts one released talk, alice's, and her notice names the token that did it.
        Assert.Equal(1, (int)killed["killed"]!);
        await alice.State(0, k => !(bool)k["talkActive"]!);
        Assert.Equal("All talk released by Remote control (desk).", (string?)(await alice.Next("notice"))["text"]);

        // The current config is saved as a preset and carol is deleted; loading the preset through
        // the control API brings carol back.
        Assert.Equal(HttpStatusCode.NoContent, (await config.PutAsync("/api/v0/presets/current?name=show", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await config.DeleteAsync("/api/v0/endpoints/carol")).StatusCode);
        await Command(HttpMethod.Put, "/presets/load?name=show");
        Assert.NotNull(server.System.GetConfigSnapshot().FindEndpoint("carol"));

        Assert.Equal(HttpStatusCode.NoContent, (await config.DeleteAsync($"/api/v0/api-control/tokens/{token["id"]}")).StatusCode);
        // Deleting the token shuts the control API again.
        Assert.Equal(HttpStatusCode.Unauthorized, (await control.GetAsync("/api-control/v0/roles/alice")).StatusCode);
    }

    [Fact]
    public async Task WithoutControlInTheLicence_TheControlApiIsRefused()
    {
        // Under a licence without control a token can still be created, but the control API
        // answers 403.
        await using var server = Live.Start(License.Unlimited with { Control = false });
        var token = await (await server.Client().PostAsJsonAsync("/api/v0/api-control/tokens", new { name = "desk" })).Json();
        var control = server.Client();
        control.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["token"]!);
        Assert.Equal(HttpStatusCode.Forbidden, (await control.GetAsync("/api-control/v0/roles/alice")).StatusCode);
    }

    [Fact]
    public async Task OscDatagrams_ChangeTheStateAsTheHttpCommandsDo()
    {
        // A free UDP port is chosen first and passed to the server as its OSC port.
        var port = Live.FreeUdpPort();
        await using var server = Live.Start(settings: ("OscPort", port.ToString()));
        var (alice, _) = await Signal.Hello(server, "alice");
        await using var _ = alice;
        // The preset is saved before any change, so the load at the end restores carol.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client().PutAsync("/api/v0/presets/current?name=show", null)).StatusCode);
        using var osc = new UdpClient();
        var system = server.System;
        // Live.Osc builds the datagram from the address and arguments; each one is sent to the OSC
        // port on loopback.
        Task Send(string address, params object[] args) => osc.SendAsync(Live.Osc(address, args), new System.Net.IPEndPoint(IPAddress.Loopback, port)).AsTask();

        await Send("/zalvotro/endpoints/alice/keys/0", 1);
        await alice.State(0, k => (bool)k["talkActive"]!);
        await Send("/zalvotro/kill");
        await alice.State(0, k => !(bool)k["talkActive"]!);
        await Send("/zalvotro/endpoints/alice/mute", 1);
        // No panel message is awaited for mute, so the server state is polled instead.
        await Live.Eventually(() => system.IsMuted("alice"), "muted by OSC");
        await Send("/zalvotro/endpoints/alice/onair");
        await alice.Next("state", m => (bool)m["onAir"]!);
        await Send("/zalvotro/endpoints/alice/keys/1/listen");
        await alice.State(1, k => (bool)k["listenActive"]!);

        Assert.Equal(HttpStatusCode.NoContent, (await server.Client().DeleteAsync("/api/v0/endpoints/carol")).StatusCode);
        await Send("/zalvotro/presets/load", "show");
        await Live.Eventually(() => system.GetConfigSnapshot().FindEndpoint("carol") is not null, "the preset loaded by OSC");
    }
}
