using System.Diagnostics;

namespace ZalvoTro.Media;

/// <summary>
/// Automatic gain: while the input is louder than <paramref name="ActivityDb"/>, its gain moves
/// at <paramref name="SpeedDbPerSecond"/> towards what brings it to <paramref name="TargetDb"/>,
/// boosting at most <paramref name="MaxGainDb"/> and cutting at most <paramref name="MaxCutDb"/>.
/// Levels in dBFS (RMS).
/// </summary>
public sealed record AutoGainSettings(float TargetDb, float MaxGainDb, float MaxCutDb, float SpeedDbPerSecond, float ActivityDb);

/// <summary>
/// One input's processing, frame by frame: high-pass (DC and rumble out), gain, noise gate,
/// automatic gain, then the meter and the speech reading. Set from any thread; processed on
/// the mixer thread.
/// </summary>
public sealed class InputProcessor
{
    /// <summary>
    /// Must match one frame's length; it turns the AGC speed into a per-frame step.
    /// </summary>
    private const float FrameSeconds = 0.02f;
    private const double HighPassHz = 80;

    private sealed record Settings(float Gain, float? GateThreshold, float SpeechThresholdDb, AutoGainSettings? AutoGain);

    private volatile Settings _settings = new(1f, null, -50f, null);
    private readonly NoiseGate _gate = new();
    private readonly Stopwatch _sinceSpeech = new();
    private float _autoGainDb;

    // Second-order Butterworth high-pass (RBJ biquad) and its state.
    private readonly float _b0, _b1, _b2, _a1, _a2;
    private float _x1, _x2, _y1, _y2;

    public InputProcessor()
    {
        // RBJ high-pass with Q = √0.5 ≈ 0.707, the Butterworth value. w is the 80 Hz corner
        // relative to the sample rate.
        double w = 2 * Math.PI * HighPassHz / AudioConstants.SampleRate, alpha = Math.Sin(w) / (2 * Math.Sqrt(0.5)), a0 = 1 + alpha;
        _b0 = (float)((1 + Math.Cos(w)) / 2 / a0);
        // For the RBJ high-pass, b1 = −(1 + cos w)/a0, which is exactly −2·b0, and b2 equals b0.
        _b1 = -2 * _b0;
        _b2 = _b0;
        _a1 = (float)(-2 * Math.Cos(w) / a0);
        _a2 = (float)((1 - alpha) / a0);
    }

    /// <summary>The processed input, frame by frame.</summary>
    public LevelAccumulator Level { get; } = new();

    /// <summary>Time since the last frame above the speech threshold; MaxValue until the first.</summary>
    public TimeSpan TimeSinceSpeech => _sinceSpeech.IsRunning ? _sinceSpeech.Elapsed : TimeSpan.MaxValue;

    /// <param name="gateThresholdDb">Null switches the gate off.</param>
    /// <param name="autoGain">Null switches automatic gain off.</param>
    public void Set(float gainDb, float? gateThresholdDb, float speechThresholdDb, AutoGainSettings? autoGain) =>
        _settings = new Settings(NoiseGate.DbToLinear(gainDb),
            gateThresholdDb is { } gate ? NoiseGate.DbToLinear(gate) : null, speechThresholdDb, autoGain);

    /// <summary>Processes one frame in place.</summary>
    /// <returns>Whether the frame is speech: its processed level is above the speech threshold.</returns>
    public bool Process(Span<float> frame)
    {
        var settings = _settings;
        for (int i = 0; i < frame.Length; i++)
        {
            float x = frame[i];
            // Direct form I, with its state carried between calls, so frames have to arrive in
            // order from one stream.
            float y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            (_x2, _x1, _y2, _y1) = (_x1, x, _y1, y);
            frame[i] = y * settings.Gain;
        }

        _gate.Process(frame, settings.GateThreshold ?? 0f);

        if (settings.AutoGain is { } agc)
        {
            float levelDb = RmsDb(frame), from = _autoGainDb;
            // Below the activity level the gain holds, so pauses and noise are not pulled up to
            // the target.
            if (levelDb > agc.ActivityDb)
            {
                // Example: at target −20 dB, a level of −35 dB wants +15 dB, capped by MaxGainDb.
                // At 6 dB/s the step is 0.12 dB per frame.
                float wanted = Math.Clamp(agc.TargetDb - levelDb, -agc.MaxCutDb, agc.MaxGainDb), step = agc.SpeedDbPerSecond * FrameSeconds;
                _autoGainDb = Math.Clamp(wanted, _autoGainDb - step, _autoGainDb + step);
            }
            // Ramped across the frame, so a change of gain does not click.
            float g = NoiseGate.DbToLinear(from), gEnd = NoiseGate.DbToLinear(_autoGainDb), dg = (gEnd - g) / frame.Length;
            for (int i = 0; i < frame.Length; i++, g += dg) frame[i] *= g;
        }
        else
        {
            // Switching automatic gain back on starts again from 0 dB.
            _autoGainDb = 0;
        }

        Level.Add(frame);
        // Judged after gate and automatic gain, so raising quiet speech can also make it count as
        // speech.
        bool speech = RmsDb(frame) > settings.SpeechThresholdDb;
        if (speech) _sinceSpeech.Restart();
        return speech;
    }

    private static float RmsDb(ReadOnlySpan<float> frame)
    {
        double sum = 0;
        foreach (float s in frame) sum += s * s;
        // The 1e-12 floor makes digital silence read −120 dB rather than minus infinity. Max(1, …)
        // covers an empty frame.
        return 10f * (float)Math.Log10(sum / Math.Max(1, frame.Length) + 1e-12);
    }
}
