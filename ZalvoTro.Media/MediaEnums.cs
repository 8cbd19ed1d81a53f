namespace ZalvoTro.Media;

/// <summary>
/// How much of the downlink the jitter buffer gave back for the frame it was
/// asked for — the call's jitter watchdog tells these apart instead of
/// counting every non-arrival the same.
/// </summary>
public enum JitterPullKind
{
    /// <summary>No frame came out: a pre-roll not filled yet, or the end of a talk-spurt.</summary>
    Buffering,
    /// <summary>A packet arrived whole.</summary>
    Frame,
    /// <summary>A lost frame rebuilt from the packet that followed it.</summary>
    FecRecovered,
    /// <summary>A lost frame smoothed over — the listener badges a dodgy link.</summary>
    Concealed,
}

/// <summary>
/// Whether the desktop should badge this peer's link — the media layer's own
/// verdict, so the client never has to police sensitivities from raw counts.
/// <see cref="Fair"/> is the peer-facing badge; <see cref="Poor"/> is reserved
/// for a hard-broken link.
/// </summary>
public enum QualityGrade
{
    /// <summary>
    /// Declared first, so value 0 and a default-initialized grade read as Good; the rest go from
    /// least to most broken.
    /// </summary>
    Good,
    Fair,
    Poor,
}
