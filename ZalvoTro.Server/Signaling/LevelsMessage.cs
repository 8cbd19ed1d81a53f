namespace ZalvoTro.Server.Signaling;

/// <summary>
/// Server-pushed meters + quality.
/// quality: "good" | "warn" | "bad" for RTP loss/jitter.
/// </summary>
public record LevelsMessage(
    float InputPeak,
    float InputRms,
    float OutputPeak,
    float OutputRms,
    string? Quality = null,
    double? LossPct = null,
    double? JitterMs = null) : SignalingMessage;
