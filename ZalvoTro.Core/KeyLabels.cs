namespace ZalvoTro.Core;

/// <summary>
/// What text a key is drawn with.
/// </summary>
public static class KeyLabels
{
    /// <summary>
    /// The name a key is drawn with.
    ///
    /// The operator's own label when there is one. Otherwise the mode for channel-wide
    /// keys, the clip for a play key, and the name of the group or endpoint it sends to.
    /// A key with no target is named by its number.
    /// </summary>
    public static string Display(KeyConfig key, ZalvoTroConfig config)
    {
        // A label that is empty or only whitespace counts as no label.
        if (!string.IsNullOrWhiteSpace(key.Label)) return key.Label!;
        if (key.Mode is KeyMode.Alert or KeyMode.Clear) return $"{key.Mode}";
        if (key.Mode == KeyMode.Play)
        {
            // Not a target, so it is named by its clip. Falls back to the id.
            var clip = PlayClip(key, config);
            // Falls back from clip name to clip id, and then to the key number.
            return NameOr(clip?.Name, key.Clip ?? $"Key {key.Index + 1}");
        }
        var target = key.Target;
        // Index is zero-based but shown from one: index 0 is drawn as "Key 1".
        if (target is null) return $"Key {key.Index + 1}";
        if (target.Kind == TargetKind.All) return "All";
        return target.Kind == TargetKind.Group
            ? NameOr(config.FindGroup(target.Id)?.Name, target.Id)
            : NameOr(config.FindEndpoint(target.Id)?.Name, target.Id);
    }

    private static string NameOr(string? name, string id) =>
        string.IsNullOrWhiteSpace(name) ? id : name!;

    /// <summary>The clip a key's Play target selects among the endpoint's player clips, or null.</summary>
    public static ClipConfig? PlayClip(KeyConfig key, ZalvoTroConfig config)
    {
        // Only a Play key aimed at an endpoint can select a clip; every other key gives null.
        if (key.Mode != KeyMode.Play || key.Target is not { Kind: TargetKind.Endpoint } r) return null;
        var owner = config.FindEndpoint(r.Id);
        if (owner is null) return null;
        var player = owner.Player;
        if (player is null) return null;
        // If several clips share the id, the first in list order wins.
        return player.Clips.FirstOrDefault(c => c.Id == key.Clip);
    }
}
