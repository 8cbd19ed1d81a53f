namespace ZalvoTro.Core;

/// <summary>A computed routing edge from talker to listener with its effective gain.</summary>
public readonly record struct Crosspoint(string SourceId, string ListenerId, float Gain,
    bool Priority = false, bool Feed = false, bool Ducked = false, bool DucksFeeds = true);

/// <summary>
/// Record struct equality compares both fields by value, so the same endpoint and index always
/// match as one key.
/// </summary>
public readonly record struct KeyRef(string EndpointId, int KeyIndex);

/// <summary>
/// What opens a crosspoint: the talk keys, the listen keys, or a fixed route.
/// </summary>
public sealed record CrosspointCauses(
    IReadOnlyList<KeyRef> TalkKeys,
    IReadOnlyList<KeyRef> ListenKeys,
    bool FixedRoute);

/// <summary>Live state of one key.</summary>
public record KeyRuntimeState(int Index, bool TalkActive, bool ListenActive, bool IncomingTally, string TalkerName);

/// <summary>
/// Record equality checks Keys with the list object's own Equals, which for ordinary lists means
/// the same instance, not equal entries.
/// </summary>
public record EndpointRuntimeState(
    IReadOnlyList<KeyRuntimeState> Keys,
    string ReplyTargetName,
    bool ReplyTally,
    string? ReplyTallyFrom);
