namespace ZalvoTro.Server.Signaling;

/// <summary>
/// Server-pushed RTP loss + jitter snapshot.
/// </summary>
public record QualityMessage(double LossPct, double JitterMs) : SignalingMessage;
