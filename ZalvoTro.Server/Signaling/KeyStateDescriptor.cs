namespace ZalvoTro.Server.Signaling;

/// <summary>
/// Three-state snapshot of one talk key (index-aligned with that user's talkKeys[]).
///
/// Audience model intuition: a key has TWO independent toggles. `Talk` is the
/// SENDER side ("my mic goes to these keys") and `ListenActive` is the RECEIVER
/// side ("I hear these keys' traffic"). The combo `TalkActive && ListenActive`
/// means BOTH — i.e. the sender is at it and I'm listening too. `Tally = true`
/// means at least one OTHER user is at this key (audience excludes me).
/// </summary>
public record KeyStateDescriptor(
    /// <summary>Key index.</summary>
    int Index,
    /// <summary>Am I a sender on this key?</summary>
    bool TalkActive,
    /// <summary>Is this key in my recv target set (the "listen" state)?</summary>
    bool ListenActive,
    /// <summary>Does at least one other user have this key in THEIR recv target?</summary>
    bool Tally,
    /// <summary>DisplayName of the (first) other user at this key, or null when alone / no-one else here. Used by the key-button tally to show who is on the channel.</summary>
    string? TalkerName,
    /// <summary>How many users are currently ON-AIR on this key. Null when zero (no-one there).</summary>
    int? Online = null,
    /// <summary>Legacy: how many AUDIENCE members (users with this key in their recv target set). Superseded by <see cref="Online"/>.</summary>
    int? Targets = null,
    /// <summary>Legacy: whether the audience count above includes the sender themselves. Superseded by <see cref="Online"/>.</summary>
    bool IncludesSelf = false,
    /// <summary>Milliseconds until the click-to-hear playback for this key ends, or null when none is in flight.</summary>
    int? PlayRemainingMs = null);
