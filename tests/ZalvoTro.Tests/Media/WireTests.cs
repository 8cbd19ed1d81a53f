/*
 * Runs the device hub on the simulated audio backend. One test waits until a tone input is wired
 * and heard. The other writes two outputs onto one loopback channel and reads their sum back.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ZalvoTro.Media.SoundCards;

namespace ZalvoTro.Tests.Media;

public class WireTests
{
    [Fact]
    public async Task A_card_input_gives_audible_frames_once_the_hub_has_wired_it()
    {
        using var hub = new AudioDeviceHub(new SimulatedAudioBackend(), NullLogger.Instance);
        var tap = new InputTap(SimulatedAudioBackend.TonesId, "ZalvoTro test tones", channel: 1);
        var port = new SoundCardPort("wire", tap, output: null);
        hub.Add(tap);
        hub.Sync();

        // Polls up to 100 times, 20 ms apart (about 2 s), reading a frame each pass until the port
        // reports its input as active and audible.
        for (int i = 0; i < 100 && !(port.InputActive && port.Audible); i++)
        {
            await Task.Delay(20);
            port.ReadFrame();
        }

        Assert.Equal(TapState.Running, tap.State);
        Assert.True(port.InputActive && port.Audible);
        Assert.InRange(port.InputFrame.Max(), 0.05f, 0.15f);
    }

    [Fact]
    public async Task Two_outputs_on_one_card_channel_are_heard_together()
    {
        using var hub = new AudioDeviceHub(new SimulatedAudioBackend(), NullLogger.Instance);
        var first = new OutputTap(SimulatedAudioBackend.LoopbackOutId, "ZalvoTro loopback", channel: 1);
        var second = new OutputTap(SimulatedAudioBackend.LoopbackOutId, "ZalvoTro loopback", channel: 1);
        var back = new InputTap(SimulatedAudioBackend.LoopbackInId, "ZalvoTro loopback", channel: 1);
        hub.Add(first);
        hub.Add(second);
        hub.Add(back);
        hub.Sync();

        var level = Enumerable.Repeat(0.1f, 960).ToArray();
        var heard = new float[960];
        float loudest = 0;
        // Each pass writes 0.1 on both outputs and drains every frame the loopback input has
        // ready. The two writes should sum to about 0.2, so the loop stops once 0.19 is seen.
        for (int i = 0; i < 100 && loudest < 0.19f; i++)
        {
            await Task.Delay(20);
            first.Write(level);
            second.Write(level);
            while (back.Read(heard)) loudest = Math.Max(loudest, heard.Max());
        }

        Assert.InRange(loudest, 0.19f, 0.21f);
    }
}
