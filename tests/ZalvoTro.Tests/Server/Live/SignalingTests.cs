/*
 * Tests of the /signal WebSocket against the configuration Live.Start writes. They cover hello
 * refusals and PIN lockout, then the welcome's keys with an offer, an answer and a trickled
 * candidate that get RTP flowing both ways. They also send key, listen, volume, mute, quality,
 * call and input-gain messages, check the pushes those cause, push a rename to connected panels,
 * and resume a dropped panel within the reconnect grace. Each test starts its own server and
 * checks results through the socket's pushes, the HTTP API or ZalvoTroSystem directly.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ZalvoTro.Tests.Server.Live;

/// <summary>Job 25: the /signal WebSocket as a panel uses it.</summary>
[Collection("Server")]
public sealed class SignalingTests
{
    [Fact]
    public async Task Hello_RefusesWhatNoPanelTakes_CountsWrongPins_ThenLocksOut()
    {
        await using var server = Live.Start();
        await using var signal = await Signal.Open(server);

        // One socket takes every refused hello, so a refusal leaves the connection open for the
        // next attempt.
        Assert.Equal("unknown-endpoint", (string?)(await signal.Hello("nobody"))["code"]);
        Assert.Equal("wire-endpoint", (string?)(await signal.Hello("desk"))["code"]);
        Assert.Equal("player-endpoint", (string?)(await signal.Hello("jingles"))["code"]);
        Assert.Equal("pin-required", (string?)(await signal.Hello("dave"))["code"]);
        // Four wrong PINs count attemptsLeft down from 4 to 1.
        for (var left = 4; left >= 1; left--)
        {
            var wrong = await signal.Hello("dave", "0000");
            Assert.Equal(("pin-invalid", left), ((string?)wrong["code"], (int)wrong["attemptsLeft"]!));
        }
        var fifth = await signal.Hello("dave", "0000");
        Assert.Equal("pin-invalid", (string?)fifth["code"]);
        // The range allows for time spent between the fifth attempt and the check.
        Assert.InRange((int)fifth["retryAfterSeconds"]!, 55, 60);
        // Locked: even the right PIN waits.
        Assert.Equal("pin-locked", (string?)(await signal.Hello("dave", Live.Pin))["code"]);

        // A separate connection to cam with the same PIN is still welcomed while dave is locked.
        var (feed, welcome) = await Signal.Hello(server, "cam", Live.Pin);
        await using (feed)
            Assert.Equal(("welcome", "Feed"), ((string?)welcome["type"], (string?)welcome["kind"]));
    }

    [Fact]
    public async Task Welcome_CarriesTheKeys_AndTheOfferIsAnswered_IceTrickled_RtpFlows()
    {
        await using var server = Live.Start();
        var (alice, welcome) = await Signal.Hello(server, "alice");
        await using var _ = alice;
        Assert.Equal("welcome", (string?)welcome["type"]);
        var keys = welcome["keys"]!.AsArray();
        // Labels come back in the configured key order.
        Assert.Equal(["Crew", "Bob", "Call Bob"], keys.Select(k => (string?)k!["label"]));
        // The Talk and Call keys report canTalk, and the Listen key does not.
        Assert.Equal([true, false, true], keys.Select(k => (bool)k!["canTalk"]!));
        // The first state push follows the welcome.
        await alice.Next("state");

        // A browser's first offer has no candidates: they trickle in after it.
        using var peer = new Peer();
        var offer = await peer.Offer();
        // The last candidate line, with "a=" removed, gives the "candidate:..." form a browser
        // sends.
        var candidate = offer.Split("\r\n").Last(l => l.StartsWith("a=candidate:"))[2..];
        var bare = string.Join("\r\n", offer.Split("\r\n").Where(l => !l.StartsWith("a=candidate:"))
            .Select(l => l.StartsWith("c=IN IP4 ") ? "c=IN IP4 0.0.0.0" : l));
        await alice.Send(new { type = "offer", sdp = bare });
        peer.Answer((string)(await alice.Next("answer"))["sdp"]!);
        await alice.Send(new { type = "ice", candidate, sdpMid = "0", sdpMLineIndex = 0 });

        // The mix comes back, and what the panel sends arrives in its session.
        await Live.Eventually(() => peer.Received > 10, "the server's RTP reaches the panel");
        peer.Speak(Live.Tone(0.1));
        var client = server.Client();
        // The condition is synchronous, so the HTTP call blocks with .Result; it passes once
        // alice's session has counted more than 10 packets.
        await Live.Eventually(() => JsonNode.Parse(client.GetStringAsync("/api/v0/mixer/offline").Result)!["sessions"]!.AsArray()
            .Any(s => (string?)s!["endpointId"] == "alice" && (long)s["packetsReceived"]! > 10), "the panel's RTP reaches its session");
    }

    [Fact]
    public async Task PanelMessages_ChangeTheLiveState_AndEachChangeIsPushed()
    {
        await using var server = Live.Start();
        var (alice, _) = await Signal.Hello(server, "alice");
        var (bob, _) = await Signal.Hello(server, "bob");
        await using var a = alice;
        await using var b = bob;
        var client = server.Client();
        // Reads a fresh /api/v0/state on every call.
        JsonNode State() => JsonNode.Parse(client.GetStringAsync("/api/v0/state").Result)!;

        // A short press latches; a long one is momentary (the settings' 300 ms).
        await alice.Send(new { type = "key", index = 0, action = "down" });
        await alice.State(0, k => (bool)k["talkActive"]!);
        await bob.State(0, k => (bool)k["tally"]! && (string?)k["talkerName"] == "Alice");
        await alice.Send(new { type = "key", index = 0, action = "up" });
        // The 100 ms gives a momentary release time to show before the latch is checked.
        await Task.Delay(100);
        Assert.True(server.System.LastRouting.Endpoints["alice"].Keys[0].TalkActive);
        // A second short press toggles the latch off.
        await alice.Send(new { type = "key", index = 0, action = "down" });
        await alice.Send(new { type = "key", index = 0, action = "up" });
        await alice.State(0, k => !(bool)k["talkActive"]!);
        // heldMs 500 exceeds the threshold, so this press is momentary and its up releases it.
        await alice.Send(new { type = "key", index = 0, action = "down", heldMs = 500 });
        await alice.State(0, k => (bool)k["talkActive"]!);
        await alice.Send(new { type = "key", index = 0, action = "up" });
        await alice.State(0, k => !(bool)k["talkActive"]!);

        // Listen to Bob, at half volume.
        await alice.Send(new { type = "listen-toggle", index = 1 });
        await alice.State(1, k => (bool)k["listenActive"]!);
        await alice.Send(new { type = "volume", keyIndex = 1, gain = 0.5 });
        await Live.Eventually(() => State()["crosspoints"]!.AsArray()
            .Any(c => (string?)c!["sourceId"] == "bob" && (string?)c["listenerId"] == "alice" && (double)c["gain"]! == 0.5), "Bob heard at 0.5");

        await alice.Send(new { type = "mute", muted = true });
        await alice.Next("state", m => (bool)m["muted"]!);
        // 25% loss with 30 ms jitter is expected to grade the link as poor.
        await alice.Send(new { type = "quality", lossPct = 25, jitterMs = 30 });
        await Live.Eventually(() => (string?)State()["links"]?["alice"]?["grade"] == "poor", "the link graded");

        await alice.Send(new { type = "call", index = 2 });
        var call = await bob.Next("incoming-call");
        // keyIndex 1 is bob's own key whose target is alice.
        Assert.Equal(("alice", "Alice", 1), ((string?)call["endpointId"], (string?)call["name"], (int?)call["keyIndex"]));

        var (cam, _) = await Signal.Hello(server, "cam", Live.Pin);
        await using (cam)
        {
            // A Feed endpoint sets its own input gain, and the change is checked in the
            // configuration snapshot.
            await cam.Send(new { type = "input-gain", gainDb = 6 });
            await Live.Eventually(() => server.System.GetConfigSnapshot().FindEndpoint("cam")!.InputGainDb == 6, "the feed's gain set");
        }
    }

    [Fact]
    public async Task AConfigChange_IsPushed_AndARenamedRoleIsToldItsNewId()
    {
        await using var server = Live.Start();
        var (alice, _) = await Signal.Hello(server, "alice");
        var (bob, _) = await Signal.Hello(server, "bob");
        await using var a = alice;
        await using var b = bob;

        // Renames bob's id to robert while both panels are connected.
        var renamed = await server.Client().PutAsJsonAsync("/api/v0/endpoints/bob/name", new { newId = "robert" });
        Assert.Equal(System.Net.HttpStatusCode.NoContent, renamed.StatusCode);

        Assert.Equal("robert", (string?)(await bob.Next("endpoint-renamed"))["endpointId"]);
        // alice gets config-changed and then a new welcome whose key 1 target now uses the new id.
        await alice.Next("config-changed");
        var welcome = await alice.Next("welcome");
        Assert.Equal("robert", (string?)welcome["keys"]![1]!["targetId"]);
        var (robert, again) = await Signal.Hello(server, "robert");
        await using (robert)
            Assert.Equal("welcome", (string?)again["type"]);
    }

    [Fact]
    public async Task ADroppedPanel_ComingBackWithinTheGrace_KeepsItsLatchedKeys()
    {
        await using var server = Live.Start();
        // The resume token "r-1" is what later lets a reconnect reclaim alice's state.
        var (alice, _) = await Signal.Hello(server, "alice", resume: "r-1");
        await using var a = alice;
        await alice.Send(new { type = "key", index = 0, action = "down" });
        await alice.Send(new { type = "key", index = 0, action = "up" });
        await alice.State(0, k => (bool)k["talkActive"]!);
        // A second hello without the token is refused while the first connection holds alice.
        var (other, refused) = await Signal.Hello(server, "alice");
        await using (other)
            Assert.Equal("endpoint-in-use", (string?)refused["code"]);

        // An abort without a close handshake, as a lost network would look.
        alice.Drop();
        await Live.Eventually(() => !server.System.IsConnected("alice"), "the drop noticed");
        // The latched talk key survives the disconnect during the grace.
        Assert.True(server.System.LastRouting.Endpoints["alice"].Keys[0].TalkActive);

        var (back, welcome) = await Signal.Hello(server, "alice", resume: "r-1");
        await using var b = back;
        Assert.Equal("welcome", (string?)welcome["type"]);
        await back.State(0, k => (bool)k["talkActive"]!);

        // Back before the server noticed the drop: the new connection takes over.
        var (again, _) = await Signal.Hello(server, "alice", resume: "r-1");
        await using var c = again;
        await again.State(0, k => (bool)k["talkActive"]!);
        Assert.True(server.System.IsConnected("alice"));

        // One that does not come back within the grace loses them.
        server.System.ReconnectGrace = TimeSpan.FromMilliseconds(300);
        again.Drop();
        await Live.Eventually(() => !server.System.IsConnected("alice"), "the second drop noticed");
        // Right after the disconnect the key is still latched, and it is released only once 300 ms
        // pass without a resume.
        Assert.True(server.System.LastRouting.Endpoints["alice"].Keys[0].TalkActive);
        await Live.Eventually(() => !server.System.LastRouting.Endpoints["alice"].Keys[0].TalkActive, "the keys released after the grace");
    }
}
