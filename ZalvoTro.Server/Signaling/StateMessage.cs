namespace ZalvoTro.Server.Signaling;

/// <summary>
/// Server-to-client "here is your talk/recv state" snapshot. Carries one
/// KeyStateDescriptor per configured key on the receiving user, plus the
/// per-user reply target and the mute flag.
/// </summary>
public record StateMessage(
    KeyStateDescriptor[] Keys,
    /// <summary>DisplayName of this user's Rply target, or null when there is none.</summary>
    string? ReplyTargetName,
    /// <summary>True when any other user has this user's endpoint in their Rply set. Drives the button tally indicator.</summary>
    bool ReplyTally,
    /// <summary>DisplayName of the first user that turned Tally on toward this user, or null when nobody has. Drives the tooltip on the Rply button.</summary>
    string? ReplyTallyFrom,
    /// <summary>True when this user has muted the incoming (recv) side.</summary>
    bool Muted,
    bool OnAir = false) : SignalingMessage;
