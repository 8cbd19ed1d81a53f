namespace ZalvoTro.Server.Signaling;

/// <summary>
/// Server tells a connected client to refetch its config and reconcile.
/// Sent after an out-of-band change so open clients pick it up without
/// a manual refresh.
/// </summary>
public record ConfigChangedMessage : SignalingMessage;
