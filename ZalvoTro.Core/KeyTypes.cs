namespace ZalvoTro.Core;

/// <summary>
/// What kind of key this is, named from where it sends.
///
/// Derived, never stored: a key is only its modes and targets, so its type is what its
/// targets are.
/// </summary>
public static class KeyTypes
{
    /// <summary>
    /// The colour a key's name is drawn in, from what it sends to.
    ///
    /// Null when the key has no endpoint or group target, or that target has no colour.
    /// </summary>
    public static string? ColorOf(KeyConfig key, ZalvoTroConfig config) => key.Mode switch
    {
        KeyMode.Alert or KeyMode.Clear => null,
        _ => key.Target switch
        {
            { Kind: TargetKind.Endpoint, Id: var id } => config.FindEndpoint(id)?.Color,
            { Kind: TargetKind.Group, Id: var id } => config.FindGroup(id)?.Color,
            _ => null,
        },
    };

    /// <summary>
    /// Returns a type name derived from the key's mode and targets.
    /// </summary>
    public static string Of(KeyConfig key, ZalvoTroConfig config)
    {
        // Channel-wide modes are named by their mode.
        if (key.Mode is KeyMode.Alert or KeyMode.Clear or KeyMode.Emergency) return $"{key.Mode}";

        var targets = key.AllTargets().ToList();
        // Checked before the count, so a key with All among several targets is "All" rather than
        // "Multiple".
        if (targets.Any(t => t.Kind == TargetKind.All)) return "All";
        if (targets.Count > 1) return "Multiple";

        // A target endpoint that is not found in the config falls through to "Role".
        return targets.FirstOrDefault() is { } t
            ? t.Kind == TargetKind.Group ? "Group"
            : config.FindEndpoint(t.Id)?.Kind == EndpointKind.Wire ? "Wire"
            : config.FindEndpoint(t.Id)?.Kind == EndpointKind.Player ? "Player"
            : config.FindEndpoint(t.Id)?.IsFeed == true ? "Feed"
            : "Role"
            // No target: Role is the catch-all.
            : "Role";
    }
}
