/*
 * Live audio tests: panels join through the signalling helper and a peer connection, send test
 * tones, and the tests read the loudest level another panel receives over a fixed window. Talk
 * keys are latched by a press and release, and the helper waits for the panel's key state to
 * confirm each change.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalvoTro.Media;

namespace ZalvoTro.Tests.Server.Live;

/// <summary>Job 26: panels connected through /signal, their audio through the mixer.</summary>
[Collection("Server")]
public sealed class AudioPathTests
{
    /// <summary>
    /// Each level reading covers 800 ms; a reading taken right after a change is discarded so the
    /// next one sees the settled mix.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromMilliseconds(800);

    private static async Task<(Signal Signal, Peer Peer)> Panel(ServerFactory server, string role)
    {
        var (signal, _) = await Signal.Hello(server, role);
        return (signal, await Peer.Connect(signal));
    }

    private static async Task Latch(Signal signal, bool on)
    {
        await signal.Send(new { type = "key", index = 0, action = "down" });
        await signal.Send(new { type = "key", index = 0, action = "up" });
        // Waits until key 0 reports talkActive equal to the wanted value, so the next step sees
        // the new routing.
        await signal.State(0, k => (bool)k["talkActive"]! == on);
    }

    [Fact]
    public async Task ATalkToTheGroup_IsHeardByItsListeners_APriorityRoleDucksIt_AndAReleaseToneEndsIt()
    {
        await using var server = Live.Start();
        var (alice, alicePeer) = await Panel(server, "alice");
        var (bob, bobPeer) = await Panel(server, "bob");
        var (carol, carolPeer) = await Panel(server, "carol");
        await using var a = alice;
        await using var b = bob;
        await using var c = carol;
        using var ap = alicePeer;
        using var bp = bobPeer;
        using var cp = carolPeer;

        alicePeer.Speak(Live.Tone(0.3));
        // Before alice's key is latched her tone does not reach bob.
        Assert.InRange(await bob.LoudestOutput(Window), 0, 0.001);
        await Latch(alice, true);
        await bob.LoudestOutput(Window);
        var alone = await bob.LoudestOutput(Window);
        Assert.InRange(alone, 0.2, 0.4);

        carolPeer.Speak(Live.Tone(0.03, 660));
        await Latch(carol, true);
        await bob.LoudestOutput(Window);
        var ducked = await bob.LoudestOutput(Window);
        // Once the priority role carol talks, alice's level at bob drops to at most half of what
        // it was alone, but not below 0.05.
        Assert.InRange(ducked, 0.05, alone / 2);

        alicePeer.Quiet();
        carolPeer.Quiet();
        await Latch(carol, false);
        await bob.LoudestOutput(Window);
        // With both peers quiet and carol released, bob hears next to nothing; releasing alice's
        // talk then makes a tone audible at bob.
        Assert.InRange(await bob.LoudestOutput(Window), 0, 0.01);
        await Latch(alice, false);
        Assert.InRange(await bob.LoudestOutput(Window), 0.1, 0.3);
    }

    [Fact]
    public async Task SilentTalkRelease_FreesALatchedKey_OnlyAfterTheConfiguredMinutesOfSilence()
    {
        await using var server = Live.Start(silentTalkMinutes: 1);
        var (alice, peer) = await Panel(server, "alice");
        await using var a = alice;
        using var p = peer;
        var mixer = server.Services.GetRequiredService<MixerEngine>();
        peer.Speak(Live.Tone(0.1));
        await Latch(alice, true);
        // Half a second of tone lets the mixer record recent speech before a release is tried.
        await Task.Delay(500);

        var inAnHour = TimeSpan.FromHours(1);
        // With the mixer's real speech times nothing is released; with every endpoint reported
        // silent for the configured minute, one talk is released, alice gets a notice and her key
        // goes inactive.
        Assert.Equal(0, server.System.ReleaseSilentTalks(mixer.TimeSinceSpeech, inAnHour));
        Assert.Equal(1, server.System.ReleaseSilentTalks(_ => TimeSpan.FromMinutes(1), inAnHour));
        Assert.Equal("Your talk to Crew was released after 1 minutes of silence.", (string?)(await alice.Next("notice"))["text"]);
        Assert.False(server.System.LastRouting.Endpoints["alice"].Keys[0].TalkActive);
    }
}
