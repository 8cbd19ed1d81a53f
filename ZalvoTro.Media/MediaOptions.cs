namespace ZalvoTro.Media;

/// <summary>
/// How the media layer runs: RTP ports, Opus encoding both ways, and the jitter buffer.
/// Bound from ZalvoTro:Media; the per-system values are filled in from the settings.
/// </summary>
public sealed class MediaOptions
{
    /// <summary>First and last UDP port for RTP; an empty range lets the OS choose.</summary>
    public int RtpPortStart { get; set; } = 40000;
    /// <summary>
    /// Counting both ends, the defaults span 1000 ports.
    /// </summary>
    public int RtpPortEnd { get; set; } = 40999;

    /// <summary>Loss the encoder's in-band FEC is tuned for, in per cent.</summary>
    public int ExpectedPacketLossPercent { get; set; } = 10;

    /// <summary>Bitrate of the mix sent to each endpoint, in bit/s.</summary>
    public int OpusBitrate { get; set; } = 32000;

    /// <summary>Bitrate an endpoint is asked to send at, in bit/s.</summary>
    public int UploadBitrate { get; set; } = 32000;

    /// <summary>Opus encoder complexity, 0–10.</summary>
    public int OpusComplexity { get; set; } = 5;

    /// <summary>Frames the jitter buffer holds before playing, and at most.</summary>
    public int JitterTargetDepth { get; set; } = 3;
    /// <summary>
    /// Depths are in frames: 3 is 60 ms before playing, 10 is 200 ms. The maximum also caps the
    /// adaptive target and the empty pulls before a stream counts as stopped.
    /// </summary>
    public int JitterMaxDepth { get; set; } = 10;

    /// <summary>Whether the jitter buffer's target grows with the measured jitter.</summary>
    public bool JitterAdaptive { get; set; } = true;

    /// <summary>Whether this server opens sound cards at all.</summary>
    public bool SoundCards { get; set; } = true;
}
