/*
 * Tests clips and wires over the config API: a WAV upload to a Player endpoint is stored as a clip
 * with a derived id and duration, read back as WAV, and played when a Role panel presses a Play
 * key aimed at it; a Wire on the simulated sound card reaches the running state. Effects the
 * server produces in the background are awaited by polling /api/v0/state.
 */
using System.Net;
using System.Text.Json.Nodes;

using ZalvoTro.Tests.Server.Live;

namespace ZalvoTro.Tests.Server.ConfigApi;

[Collection("Server")]
public sealed class PlayersAndWiresTests
{
    [Fact]
    public async Task AWavUpload_BecomesAClip_ComesBackAsWav_AndAPlayKeyPlaysIt()
    {
        await using var server = new ServerFactory();
        var client = server.Client();
        Assert.Equal(204, await client.Put("/api/v0/endpoints/jingles", """{"name":"Jingles","kind":"Player"}"""));

        // The clip id is built from the file name, so "Station%20id.wav" becomes "station-id", and
        // 5 seconds at 44.1 kHz give a duration of 5000 ms.
        var upload = await client.PostAsync("/api/v0/roles/jingles/clips/Station%20id.wav", new ByteArrayContent(Http.Wav(44_100, 5)));
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
        var clip = JsonNode.Parse(await upload.Content.ReadAsStringAsync())!;
        Assert.Equal("station-id", (string?)clip["id"]);
        Assert.Equal(5000, (int)clip["durationMs"]!);
        // Uploading to a role that does not exist gives 404.
        Assert.Equal(HttpStatusCode.NotFound,
            (await client.PostAsync("/api/v0/roles/nobody/clips/a.wav", new ByteArrayContent(Http.Wav(48_000, 1)))).StatusCode);
        // MP3 needs Windows; elsewhere the upload is refused with ClipFile's own message.
        if (!OperatingSystem.IsWindows())
        {
            // 1024 zero bytes named as MP3 are refused with 400 and an error that names the file.
            var mp3 = await client.PostAsync("/api/v0/roles/jingles/clips/song.mp3", new ByteArrayContent(new byte[1024]));
            Assert.Equal(HttpStatusCode.BadRequest, mp3.StatusCode);
            Assert.StartsWith("'song.mp3' could not be read as MP3", (string?)JsonNode.Parse(await mp3.Content.ReadAsStringAsync())!["error"]);
        }

        var download = await client.GetAsync("/api/v0/roles/jingles/clips/station-id");
        Assert.Equal("audio/wav", download.Content.Headers.ContentType?.MediaType);
        var wav = await download.Content.ReadAsByteArrayAsync();
        Assert.Equal("RIFF"u8.ToArray(), wav[..4]);
        // Bytes 24 to 27 of a WAV header hold the sample rate, so the clip uploaded at 44.1 kHz is
        // served at 48 kHz.
        Assert.Equal(48_000, BitConverter.ToInt32(wav, 24));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v0/roles/jingles/clips/other")).StatusCode);

        Assert.Equal(204, await client.Put("/api/v0/endpoints/desk",
            """{"name":"Desk","kind":"Role","keys":[{"index":0,"mode":"Play","target":{"kind":"Endpoint","id":"jingles"},"clip":"station-id"}]}"""));
        // Pressing key 0 on a connected desk panel starts the clip; playback shows up in the state
        // only later, hence the polling.
        await using var panel = (await Signal.Hello(server, "desk")).Signal;
        await panel.Send(new { type = "key", index = 0, action = "down" });
        var state = await client.Until("/api/v0/state", s => s["playing"]!["jingles"] is not null);
        Assert.Equal("station-id", (string?)state["playing"]!["jingles"]![0]!["clip"]);
    }

    [Fact]
    public async Task AWire_RunsOnItsSimulatedSoundCard()
    {
        // The setting turns on sound cards, whose device list then includes the simulated tone
        // input.
        await using var server = new ServerFactory(("Media:SoundCards", "true"));
        var client = server.Client();
        var devices = (await client.GetJson("/api/v0/system/devices"))["devices"]!.AsArray();
        Assert.Contains(devices, d => (string?)d!["id"] == "simulated-tones" && (string?)d["direction"] == "input");

        Assert.Equal(204, await client.Put("/api/v0/endpoints/line", """
            {"name":"Line in","kind":"Wire","wire":{"type":"Feed","input":{"deviceId":"simulated-tones","deviceName":"ZalvoTro test tones","channel":1}}}
            """));
        // Waits until the wire, keyed by its endpoint id, reports running, then expects that id
        // among the connected endpoints.
        var state = await client.Until("/api/v0/state", s => (string?)s["wires"]!["line"]?["state"] == "running");
        Assert.Contains("line", state["connected"]!.AsArray().Select(c => (string?)c));
    }
}
