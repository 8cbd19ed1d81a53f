namespace ZalvoTro.Media;

/// <summary>
/// The media layer's one-time start, run before anything else so the first client does not
/// pay for what can be done up front.
/// </summary>
public static class Media
{
    /// <summary>Probes the Opus implementation once, loading the codec ahead of any call.</summary>
    public static void Init() => _ = OpusImplementation.IsNative;
}

/// <summary>The mixer's frame: 20 ms of mono audio at 48 kHz.</summary>
public static class Mixer
{
    /// <summary>
    /// Sizes every listener's mix buffer; 20 ms at 48 kHz is 960 samples.
    /// </summary>
    public const int FrameSamples = AudioConstants.SamplesPerFrame;
}
