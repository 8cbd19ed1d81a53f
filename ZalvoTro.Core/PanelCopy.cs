namespace ZalvoTro.Core;

/// <summary>
/// Copying one endpoint's keys onto another.
///
/// A key that targets the destination endpoint is pointed back at the source instead,
/// and its label is cleared when it was only the destination's name or id.
/// </summary>
public static class PanelCopy
{
    /// <returns>The copied keys, in index order.</returns>
    public static List<KeyConfig> Copy(ZalvoTroConfig config, string fromId, string toId)
    {
        var source = config.FindEndpoint(fromId)
            ?? throw new ArgumentException($"Unknown role '{fromId}'.", nameof(fromId));
        // Null when the destination is not configured; then only a label equal to toId is cleared.
        var toName = config.FindEndpoint(toId)?.Name;
        var keys = new List<KeyConfig>();
        foreach (var k in source.Keys.OrderBy(k => k.Index))
        {
            // The order of the targets is kept, so the first target stays the primary one after
            // the copy.
            var targets = k.AllTargets()
                .Select(t => t is { Kind: TargetKind.Endpoint, Id: var id } && id == toId
                    ? t with { Id = fromId }
                    : t)
                .ToList();
            // Checked on the original targets, before they are rewritten to fromId.
            var targetsDestination = k.AllTargets().Any(t => t is { Kind: TargetKind.Endpoint, Id: var id } && id == toId);
            keys.Add(new KeyConfig
            {
                Index = k.Index,
                Label = targetsDestination && (k.Label == toName || k.Label == toId) ? "" : k.Label,
                Mode = k.Mode,
                Target = targets.FirstOrDefault(),
                AdditionalTargets = targets.Skip(1).ToList(),
                LatchEnabled = k.LatchEnabled,
                ListenGain = k.ListenGain,
                Clip = k.Clip,
            });
        }
        return keys;
    }
}
