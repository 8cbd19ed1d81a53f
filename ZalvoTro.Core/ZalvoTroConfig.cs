namespace ZalvoTro.Core;

/// <summary>The whole configuration: roles, feeds, wires and players, their groups, fixed routes and settings.</summary>
public sealed class ZalvoTroConfig
{
    public List<EndpointConfig> Endpoints { get; set; } = new();
    public List<GroupConfig> Groups { get; set; } = new();
    public List<FixedRoute> FixedRoutes { get; set; } = new();
    public SystemSettings Settings { get; set; } = new();

    /// <summary>
    /// The first match wins; ids are compared ordinally and case-sensitively.
    /// </summary>
    public EndpointConfig? FindEndpoint(string id) => Endpoints.FirstOrDefault(e => e.Id == id);

    public GroupConfig? FindGroup(string id) => Groups.FirstOrDefault(g => g.Id == id);

    /// <summary>The endpoint behind a source id: the endpoint itself, or the player of a clip source.</summary>
    public EndpointConfig? FindSource(string sourceId) =>
        FindEndpoint(sourceId)
        ?? (ClipSource.PlayerOf(sourceId) is { } player && FindEndpoint(player) is { Kind: EndpointKind.Player } owner
            ? owner : null);

    /// <summary>What the license counts: roles, feeds and wires together; players are licensed apart.</summary>
    public int LicensedEndpoints() => Endpoints.Count(e => e.Kind != EndpointKind.Player);
}

/// <summary>One role, feed, wire or player.</summary>
public sealed class EndpointConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public EndpointKind Kind { get; set; }
    public AudioProfile Profile { get; set; }
    public List<KeyConfig> Keys { get; set; } = new();
    public string? PinHash { get; set; }
    public bool Priority { get; set; }
    public bool DuckUnderTalk { get; set; }
    public float MasterGain { get; set; } = 1f;
    public float DuckingAmount { get; set; }
    public float InputGainDb { get; set; }
    public float? GateThresholdDb { get; set; }
    public float SpeechThresholdOffsetDb { get; set; }
    public bool Agc { get; set; }
    public float? AgcTargetDb { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Null means the default tone when release cues are built.
    /// </summary>
    public string? ReleaseTone { get; set; }
    /// <summary>
    /// CanListen and HasInput look at this only for a Wire endpoint.
    /// </summary>
    public WireConfig? Wire { get; set; }
    public PlayerConfig? Player { get; set; }

    /// <summary>Only a role has a panel, and so keys.</summary>
    public bool HasPanel => Kind == EndpointKind.Role;

    /// <summary>A feed: a browser that only sends.</summary>
    public bool IsFeed => Kind == EndpointKind.Feed;

    /// <summary>A source that is a feed in the mix: a feed, a player, or a wire that only brings audio in.</summary>
    public bool IsFeedSource => Kind is EndpointKind.Feed or EndpointKind.Player || Wire?.Type == WireType.Feed;

    /// <summary>A feed, a player or a wire without an output only sends.</summary>
    public bool CanListen => Kind switch
    {
        EndpointKind.Feed or EndpointKind.Player => false,
        EndpointKind.Wire => Wire?.Output is not null,
        _ => true,
    };

    /// <summary>A Send wire only listens, it sends nothing.</summary>
    public bool HasInput => Kind != EndpointKind.Wire || Wire?.Input is not null;
}

/// <summary>One key of a panel.</summary>
public sealed class KeyConfig
{
    public int Index { get; set; }
    /// <summary>
    /// Nullable although it defaults to empty: a null read from JSON stays null.
    /// </summary>
    public string? Label { get; set; } = "";
    public KeyMode Mode { get; set; }
    public KeyTarget? Target { get; set; }
    /// <summary>
    /// The order of this list is kept; AllTargets yields Target first, then these.
    /// </summary>
    public List<KeyTarget> AdditionalTargets { get; set; } = new();
    public bool LatchEnabled { get; set; } = true;
    public float ListenGain { get; set; } = 1f;
    /// <summary>The recording a Play key plays on its player.</summary>
    public string? Clip { get; set; }

    /// <summary>The primary target, then the additional ones.</summary>
    public IEnumerable<KeyTarget> AllTargets() =>
        Target is null ? AdditionalTargets : AdditionalTargets.Prepend(Target);
}

/// <summary>
/// A record, so targets compare by kind and id, and PanelCopy can rewrite one with a
/// with-expression.
/// </summary>
public sealed record KeyTarget(TargetKind Kind, string Id);

public sealed class GroupConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<GroupMember> Members { get; set; } = new();
    public string? Color { get; set; }
}

public sealed class GroupMember
{
    public string EndpointId { get; set; } = "";
    /// <summary>
    /// A member listens unless this is switched off.
    /// </summary>
    public bool ListensByDefault { get; set; } = true;
}

/// <summary>A route that is always open: a source to a listener, or a player's recording to a group.</summary>
public sealed class FixedRoute
{
    public string SourceId { get; set; } = "";
    public string ListenerId { get; set; } = "";
    public string? GroupId { get; set; }
    public string? Clip { get; set; }
    public float Gain { get; set; } = 1f;
}

public sealed class SystemSettings
{
    /// <summary>
    /// These defaults are what a missing or damaged configuration file runs on.
    /// </summary>
    public int LatchThresholdMs { get; set; } = 300;
    public int JitterTargetDepth { get; set; } = 3;
    public int JitterMaxDepth { get; set; } = 10;
    public bool JitterAdaptive { get; set; } = true;
    public float GainMinDb { get; set; } = -48f;
    public float GainMaxDb { get; set; } = 24f;
    public float FeedDuckingAmount { get; set; } = 0.937f;
    public float PriorityDuckingAmount { get; set; } = 0.749f;
    public float SpeechThresholdDb { get; set; } = -50f;
    public float AgcTargetDb { get; set; } = -20f;
    public float AgcMaxGainDb { get; set; } = 12f;
    public float AgcMaxCutDb { get; set; } = 12f;
    public float AgcSpeedDbPerSecond { get; set; } = 3f;
    public float AgcActivityDb { get; set; } = -50f;
    public float SignalThresholdDb { get; set; } = -50f;
    public int SilentTalkMinutes { get; set; }
    public int CallSeconds { get; set; } = 10;
    /// <summary>
    /// Bits per second. LoadTest encodes its tone packets at UploadBitrate.
    /// </summary>
    public int OpusBitrate { get; set; } = 32000;
    public int UploadBitrate { get; set; } = 32000;
    public int OpusComplexity { get; set; } = 5;
}

/// <summary>A player's recordings.</summary>
public sealed class PlayerConfig
{
    public List<ClipConfig> Clips { get; set; } = new();
}

public sealed class ClipConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The file's name in the clips folder.</summary>
    public string File { get; set; } = "";
    public float GainDb { get; set; }
    public int DurationMs { get; set; }
    public float PeakDb { get; set; }
    public float LoudnessLufs { get; set; }
}

/// <summary>A sound-card wire: its type and the channels it uses.</summary>
public sealed class WireConfig
{
    public WireType Type { get; set; }
    public WireChannel? Input { get; set; }
    public WireChannel? Output { get; set; }
}

public sealed class WireChannel
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>The first channel, from 1.</summary>
    public int Channel { get; set; } = 1;
    /// <summary>
    /// Channels are counted from Channel on, e.g. Channel 3 with Channels 2 uses channels 3 and 4.
    /// </summary>
    public int Channels { get; set; } = 1;
}

/// <summary>The source id of one of a player's recordings: the player's id, a separator, the clip's id.</summary>
public static class ClipSource
{
    /// <summary>
    /// PlayerOf splits at the first separator, so a clip id may itself contain one. A separator in
    /// first position yields null.
    /// </summary>
    public const char Separator = '/';

    /// <summary>
    /// Example: Id("p1", "c7") is "p1/c7".
    /// </summary>
    public static string Id(string sourceId, string clipId) => sourceId + Separator + clipId;

    /// <summary>The player a clip source id belongs to, or null for a plain source id.</summary>
    public static string? PlayerOf(string sourceId) =>
        sourceId.IndexOf(Separator) is > 0 and var at ? sourceId[..at] : null;
}
