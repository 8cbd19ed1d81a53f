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

        for (int i = 0; i < 100 && !(port.InputActive && port.Audible); i++)
        {
            await Task.Delay(20);
            port.ReadFrame();
        }

        Assert.Equal(TapState.Running, tap.State);
        Assert.True(port.InputActive && port.Audible);
        Assert.InRange(port.InputFrame.Max(), 0.05f, 0.15f);
    }
}
