/*
 * Tests of the echo and acceptance test endpoints over HTTP. Echo start answers a Peer's offer and
 * returns its audio until it is deleted. An acceptance run is started, polled to completion, its
 * report listed, fetched and deleted, and then a second run is stopped early.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ZalvoTro.Tests.Server.Live;

/// <summary>Jobs 20 and 21: the echo test and the acceptance test, as Config's test page runs them.</summary>
[Collection("Server")]
public sealed class TestEndpointsTests
{
    [Fact]
    public async Task EchoTest_AnswersTheOffer_AndSendsTheAudioBack_UntilStopped()
    {
        await using var server = Live.Start();
        var client = server.Client();
        using var peer = new Peer();
        // The answer SDP comes back in the url field of the start response.
        var started = await (await client.PostAsJsonAsync("/api/v0/test/echo/start", new { sdp = await peer.Offer() })).Json();
        peer.Answer((string)started["url"]!);

        peer.Speak(Live.Tone(0.3));
        // The first second of audio is discarded by resetting the loudest sample, and only the
        // next 500 ms is measured against the 0.3 tone.
        await Task.Delay(1000);
        peer.TakeLoudest();
        await Task.Delay(500);
        Assert.InRange(peer.TakeLoudest(), 0.1, 1);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/v0/test/echo")).StatusCode);
        // 200 ms lets packets already in flight land before the count is taken, and the count must
        // then stay unchanged for 300 ms.
        await Task.Delay(200);
        var after = peer.Received;
        await Task.Delay(300);
        Assert.Equal(after, peer.Received);
    }

    [Fact]
    public async Task AcceptanceTest_Runs_WritesAReport_ThatIsListedServedAndDeleted_AndStops()
    {
        // 23 ports, less the player's session and a margin of 16, leave room for the plan's first step only (4 clients).
        var first = Live.FreeUdpPort() / 100 * 100;
        await using var server = Live.Start(settings: [("Media:RtpPortStart", first.ToString()), ("Media:RtpPortEnd", (first + 22).ToString())]);
        var client = server.Client();
        var sample = new { latency = new { roundTripsMs = new[] { 40.0, 50, 60 }, sent = 3, outputLatencyMs = 10, browser = "test" } };

        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsJsonAsync("/api/v0/test/acceptance", sample)).StatusCode);
        Assert.True((bool)(await (await client.GetAsync("/api/v0/test/acceptance")).Json())["running"]!);
        JsonNode state;
        // Polls every 250 ms; it also breaks after 40 s, and then the assertions below fail on the
        // still-running state.
        for (var until = DateTime.UtcNow.AddSeconds(40); ; await Task.Delay(250))
        {
            state = await (await client.GetAsync("/api/v0/test/acceptance")).Json();
            if (!(bool)state["running"]! || DateTime.UtcNow > until) break;
        }
        Assert.Null((string?)state["problem"]);
        var id = (string)state["lastReport"]!;

        Assert.Contains(id, (await (await client.GetAsync("/api/v0/test/acceptance/list")).Json()).AsArray().Select(r => (string?)r!["id"]));
        var report = await (await client.GetAsync($"/api/v0/test/acceptance/{id}")).Json();
        // Only the plan's first step fits the port range, and it connected 4 clients.
        Assert.Equal(4, (int)report["load"]!["steps"]![0]!["connected"]!);
        // The server derives the one-way latency from the sample's round trips and output latency.
        Assert.Equal(35, (double)report["latency"]!["oneWayMs"]!);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/v0/test/acceptance/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/v0/test/acceptance/{id}")).StatusCode);

        // A second run is deleted while it runs, and the state must report that it has stopped.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsJsonAsync("/api/v0/test/acceptance", sample)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/v0/test/acceptance")).StatusCode);
        await Live.Eventually(() => !(bool)client.GetFromJsonAsync<JsonNode>("/api/v0/test/acceptance").Result!["running"]!, "the run stopped");
    }
}
