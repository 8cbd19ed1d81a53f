namespace ZalvoTro.Media;

/// <summary>
/// A simple RMS noise gate with fast attack, a short release ramp, and hysteresis:
/// the gate opens at the threshold but only closes 6 dB below it, so a mic riding
/// on the cut line cannot chatter open and shut. Real voice passes it scaled to unity.
/// </summary>
public sealed class NoiseGate
{
    private readonly int _holdFrames;
    private readonly int _releaseFrames;
    private const float HysteresisFactor = 0.5f; // Once open, stays open down to threshold * this factor.
    private float _gain;
    private int _holdLeft;

    /// <summary>Frames to hold the gate open after the level drops, then frames to ramp it shut.</summary>
    public NoiseGate(int holdFrames = 10, int releaseFrames = 5)
    {
        _holdFrames = holdFrames;
        // Clamped to at least 1 because the release step divides by it.
        _releaseFrames = Math.Max(1, releaseFrames);
    }

    /// <summary>Whether the gate passed any signal in the most recently processed frame.</summary>
    public bool IsOpen => _gain > 0f;

    /// <summary>Applies the gate to one frame under the given threshold (a linear RMS level).</summary>
    public void Process(Span<float> frame, float threshold)
    {
        if (threshold <= 0f) // A non-positive threshold disables the gate.
        {
            _gain = 1f;

            return;
        }

        double sum = 0;
        foreach (float sample in frame)
        {
            sum += sample * sample;
        }

        float rms = (float)Math.Sqrt(sum / Math.Max(1, frame.Length));
        // Hysteresis: with a threshold of 0.02, a closed gate opens at 0.02 RMS, but an open one
        // stays open until RMS falls below 0.01.
        float open = IsOpen ? threshold * HysteresisFactor : threshold;
        float previousGain = _gain;

        if (rms >= open)
        {
            _holdLeft = _holdFrames;
            _gain = 1f;
        }
        else if (_holdLeft > 0)
        {
            _holdLeft--;
        }
        else
        {
            // Hold has run out, so each quiet frame lowers gain by one release step. Five release
            // frames take it 1, 0.8, and so on down to 0.
            _gain = Math.Max(0f, _gain - 1f / _releaseFrames);
        }

        // Fully open across the whole frame means unity gain, so the samples are left untouched.
        if (previousGain == 1f && _gain == 1f)
        {
            return;
        }

        float step = (_gain - previousGain) / frame.Length; // Ramping across the frame avoids an audible click at the gate edge.
        float g = previousGain;
        for (int i = 0; i < frame.Length; i++, g += step)
        {
            frame[i] *= g;
        }
    }

    public static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);
}
