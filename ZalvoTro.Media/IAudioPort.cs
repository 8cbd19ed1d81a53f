using ZalvoTro.Core;

namespace ZalvoTro.Media;

/// <summary>
/// A source or sink of mono audio at 48 kHz. One frame is
/// <see cref="AudioConstants.SamplesPerFrame"/> samples, read or written once
/// per mixer tick.
/// </summary>
public interface IAudioPort
{
    /// <summary>Immutable, never reused. What routing and bookkeeping are keyed by.</summary>
    string EndpointId { get; }

    /// <summary>
    /// Advance the packet timing: fill <see cref="InputFrame"/> with the next
    /// frame. Must be called before every <see cref="InputFrame"/> read within
    /// a tick; must NOT allocate.
    /// </summary>
    void ReadFrame();

    /// <summary>The last <see cref="ReadFrame"/>, mono. Reused buffer; not stable after the next tick.</summary>
    float[] InputFrame { get; }

    /// <summary>Whether anything arrived in the last tick. False once the timing runs dry.</summary>
    bool InputActive { get; }

    /// <summary>
    /// Whether a talk-spurt is inside its hang-over — the stream's own
    /// state, where <see cref="InputActive"/> is the last tick only and
    /// flickers during a handover. The peer's marker, when there was one,
    /// decides this instead.
    /// </summary>
    bool Audible { get; }

    /// <summary>Compose the tick's output. Reused buffer; not stable after the next tick.</summary>
    void SendFrame(ReadOnlySpan<float> mix);

    /// <summary>
    /// The input's own level, per frame — what the capture writes for the
    /// desktop's meter. Reset on read; unused by the framework, null where
    /// there is no local capture.
    /// </summary>
    LevelAccumulator? InputLevel { get; }

    /// <summary>
    /// The output's own levels, per frame — what playback wrote already
    /// mapped to bar fractions with the device's own fader gain, so a
    /// number changed on either side is heard in the meter at once.
    /// </summary>
    LevelAccumulator? OutputLevel { get; }

    /// <summary>
    /// How long there has been nothing to hear from this input, whatever is
    /// routed. <see cref="TimeSpan.MaxValue"/> until it first has something.
    /// </summary>
    TimeSpan TimeSinceSpeech { get; }

    /// <summary>
    /// Set the input processing for the next tick, in dB, the thresholds in
    /// dBFS: a gate at <paramref name="gateThresholdDb"/> —
    /// <see langword="null"/> switches it off — and the reading that shows
    /// whether a source is speaking at all, at
    /// <paramref name="speechThresholdDb"/>. Microphone inputs only; the mix
    /// is free of all of it. Takes effect at the next
    /// <see cref="SendFrame"/>.
    /// <paramref name="autoGain"/> steers the same frame towards its own
    /// target while it hears voice, and bounds what it may apply.
    /// </summary>
    void SetInputProcessing(float gainDb, float? gateThresholdDb, float speechThresholdDb,
        AutoGainSettings? autoGain = null);
}
