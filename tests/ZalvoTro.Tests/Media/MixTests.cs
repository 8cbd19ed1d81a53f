/*
 * Runs MixerEngine.MixFrame for one listener and checks route gains, priority and feed ducking,
 * cue playback and the SoftLimiter's ceiling. Each RouteEntry takes a source id, a gain and three
 * flags, which these tests use as priority, feed ducker and feed, in that order.
 */
using ZalvoTro.Media;

namespace ZalvoTro.Tests.Media;

public class MixTests
{
    private static float[] Constant(float value) => Enumerable.Repeat(value, Mixer.FrameSamples).ToArray();

    /// <summary>Mixes <paramref name="ticks"/> frames for one listener with fresh ducking state; returns the last.</summary>
    private static float[] Mix(RouteEntry[] routes, Dictionary<string, MixerEngine.MixSource> sources, int ticks = 1, CuePlayer? cues = null)
    {
        var mix = new float[Mixer.FrameSamples];
        DuckingEnvelope priority = new(15, 25), feed = new(15, 25);
        // Every tick mixes into the same buffer with the same envelopes, so with ticks: 2 the
        // checked frame is the second one mixed.
        for (int i = 0; i < ticks; i++)
            MixerEngine.MixFrame(mix, routes, id => sources.TryGetValue(id, out var s) ? s : null,
                priority, feed, priorityDuckGain: 0.25f, feedDuckGain: 0.1f, cues);
        return mix;
    }

    [Fact]
    public void Routes_are_summed_with_their_gains()
    {
        var mix = Mix(
            [new("a", 1f, false, false, false), new("b", 0.5f, false, false, false), new("absent", 1f, false, false, false)],
            new() { ["a"] = new(Constant(0.2f), true), ["b"] = new(Constant(0.1f), false) });

        // 0.2 × 1 + 0.1 × 0.5 = 0.25. The "absent" route's lookup returns null and adds nothing,
        // and b's false flag doesn't keep b out of the sum.
        Assert.All(mix, s => Assert.Equal(0.25f, s, 5));
    }

    [Fact]
    public void A_speaking_priority_route_ducks_the_others_and_a_feed_ducker_ducks_the_feeds()
    {
        var priority = Mix(
            [new("p", 1f, true, false, false), new("other", 1f, false, false, false)],
            new() { ["p"] = new(Constant(0.1f), true), ["other"] = new(Constant(0.4f), true) }, ticks: 2);
        // The speaking priority source stays at 0.1 while the other source is cut to 0.25 of 0.4,
        // giving 0.1 + 0.1 = 0.2.
        Assert.All(priority, s => Assert.Equal(0.1f + 0.4f * 0.25f, s, 5));

        var feeds = Mix(
            [new("talker", 1f, false, true, false), new("feed", 1f, false, false, true)],
            new() { ["talker"] = new(Constant(0.1f), true), ["feed"] = new(Constant(0.4f), true) }, ticks: 2);
        Assert.All(feeds, s => Assert.Equal(0.1f + 0.4f * 0.1f, s, 5));
    }

    [Fact]
    public void A_cue_is_mixed_in_frame_by_frame_until_it_ends()
    {
        var cues = new CuePlayer();
        cues.Play(Enumerable.Range(0, 1500).Select(i => i / 1500f).ToArray(), 0.5f);
        var mix = new float[Mixer.FrameSamples];
        DuckingEnvelope priority = new(15, 25), feed = new(15, 25);
        var frames = Enumerable.Range(0, 3).Select(_ =>
        {
            MixerEngine.MixFrame(mix, [], _ => null, priority, feed, 0.25f, 0.1f, cues);
            return mix.ToArray();
        }).ToArray();

        // The cue ramps over 1500 samples at gain 0.5. Sample 40 of frame 1 is cue sample 1000,
        // which puts Mixer.FrameSamples at 960.
        Assert.Equal(100 / 1500f * 0.5f, frames[0][100], 5);
        Assert.Equal(1000 / 1500f * 0.5f, frames[1][40], 5);
        // Cue sample 1560 lies past the cue's end, so frame 1 is silent from that point, and all
        // of frame 2 is zero.
        Assert.Equal(0f, frames[1][600]);
        Assert.All(frames[2], s => Assert.Equal(0f, s));
    }

    [Fact]
    public void The_limiter_holds_a_hot_mix_under_its_ceiling()
    {
        var mix = Mix(
            [new("a", 1f, false, false, false), new("b", 1f, false, false, false)],
            new()
            {
                ["a"] = new(Enumerable.Range(0, Mixer.FrameSamples).Select(i => 0.8f * MathF.Sin(i * 0.1f)).ToArray(), true),
                ["b"] = new(Enumerable.Range(0, Mixer.FrameSamples).Select(i => 0.8f * MathF.Sin(i * 0.1f)).ToArray(), true),
            });

        new SoftLimiter(0.95f, 1.02f).Process(mix);

        // Two in-phase 0.8 sines sum to peaks near 1.6, and after limiting the peak must land
        // between 0.9 and 0.95.
        Assert.InRange(mix.Max(MathF.Abs), 0.9f, 0.95f + 1e-5f);
    }
}
