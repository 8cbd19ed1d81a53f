namespace ZalvoTro.Media;

/// <summary>
/// Peak control that keeps the signal smooth. Unlike hard clipping, which cuts the peaks off at
/// an abrupt wall, this carries one gain that clamps down on a hot frame and then recovers by a
/// fixed factor per frame. Frame level only; no lookahead.
/// </summary>
/// <remarks>Deliberately not a compressor: it does not duck between overlapping talkers.</remarks>
public sealed class SoftLimiter
{
    private readonly float _threshold;
    private readonly float _releasePerFrame;
    /// <summary>
    /// Always in (0, 1]: it is capped at unity and only ever set below that.
    /// </summary>
    private float _gain = 1;

    /// <param name="threshold">Peak ceiling, below full scale. 0.95 by default (≈ -0.4 dB).</param>
    /// <param name="releasePerFrame">Gain multiplier applied per frame while recovering, capped at unity.</param>
    public SoftLimiter(float threshold = 0.95f, float releasePerFrame = 1.02f)
    {
        _threshold = threshold;
        _releasePerFrame = releasePerFrame;
    }

    /// <summary>The gain in force after the last frame; 1 on a clean signal.</summary>
    public float CurrentGain => _gain;

    /// <summary>Limits one mono frame in place.</summary>
    public void Process(Span<float> frame)
    {
        float peak = 0;
        for (int i = 0; i < frame.Length; i++)
        {
            float a = Math.Abs(frame[i]);
            if (a > peak) peak = a;
        }

        // Snap straight down to the ceiling when the hot frame arrives; otherwise climb back a
        // fixed fraction per frame, capped at unity and at the ceiling. One branch, no unbounded history.
        float target = peak * _gain * _releasePerFrame > _threshold ? _threshold / peak : 1;
        // Example: a peak of 1.9 at gain 1 gives 0.95/1.9 = 0.5. It then recovers at ×1.02 per
        // frame, about 35 frames to get back to 1. A silent frame has peak 0 and takes target 1,
        // so nothing divides by zero.
        _gain = Math.Min(target, Math.Min(1, _gain * _releasePerFrame));

        for (int i = 0; i < frame.Length; i++)
        {
            // With a threshold at or below 1 the gain already keeps peaks at the ceiling; the
            // clamp matters only for a threshold above 1.
            frame[i] = Math.Clamp(frame[i] * _gain, -1f, 1f);
        }
    }
}
