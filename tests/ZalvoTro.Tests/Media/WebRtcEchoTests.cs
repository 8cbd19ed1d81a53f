/*
 * Starts a real mixer and connects a load client to the "echo" endpoint over WebRTC, with a route
 * feeding echo back to itself. It then sends about 1.5 s of Opus-encoded tone and checks that
 * packets come back, reach the session's jitter buffer and raise the mixed output level.
 */
using Concentus;
using Concentus.Enums;
using Microsoft.Extensions.Logging.Abstractions;
using ZalvoTro.Media;
using ZalvoTro.Media.Acceptance;

namespace ZalvoTro.Tests.Media;

public class WebRtcEchoTests
{
    [Fact]
    public async Task A_client_on_the_echo_route_hears_its_own_tone_back()
    {
        var options = new MediaOptions();
        using var mixer = new MixerEngine(NullLogger<MixerEngine>.Instance);
        mixer.Start();
        using var client = await LoadClient.ConnectAsync("echo", options, WebRtcClientSession.CreatePortRange(options)!,
            NullLogger.Instance, TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.NotNull(client);

        float loudest = 0;
        mixer.AddSession(client.Session, levels => loudest = Math.Max(loudest, levels.Output.Peak));
        mixer.SetTestRouting(new RoutingTable(new Dictionary<string, RouteEntry[]>
        {
            ["echo"] = [new RouteEntry("echo", 1f, false, true, false)]
        }));

        using var encoder = OpusCodecFactory.CreateEncoder(48_000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        var pcm = new short[Mixer.FrameSamples];
        // 1275 bytes is the largest an Opus packet can be, so any encoded frame fits.
        var packet = new byte[1275];
        long before = client.Received;
        for (int frame = 0; frame < 75; frame++)
        {
            for (int i = 0; i < pcm.Length; i++)
                pcm[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (frame * pcm.Length + i) / 48_000));
            client.Send(packet[..encoder.Encode(pcm, pcm.Length, packet, packet.Length)]);
            // 75 frames sent 20 ms apart take about 1.5 s, so more than 25 returned packets is a
            // clear margin.
            await Task.Delay(20);
        }
        mixer.RemoveSession(client.Session);

        Assert.True(client.Received - before > 25, $"received {client.Received - before} packets");
        Assert.True(client.Session.JitterStats.Received > 25, $"the session took {client.Session.JitterStats.Received} packets");
        Assert.InRange(loudest, 0.1f, 1f);
    }
}
