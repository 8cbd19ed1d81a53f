namespace ZalvoTro.Core;

/// <summary>
/// Carrying key state across an identity change, matching keys by what they are
/// rather than by where they are.
/// </summary>
public sealed record KeyIdentity(KeyMode Mode, bool LatchEnabled, string Targets)
{
    /// <summary>What a key sends to. <paramref name="mapTarget"/> optionally remaps each target.</summary>
    public static KeyIdentity Of(KeyConfig key, Func<KeyTarget, KeyTarget>? mapTarget = null)
    {
        string Render(KeyTarget target)
        {
            var mapped = mapTarget?.Invoke(target) ?? target;
            return $"{mapped.Kind}:{mapped.Id}";
        }
        // "-" stands for no primary target, so keys without one still compare equal to each other.
        var primary = key.Target is null ? "-" : Render(key.Target);
        // The clip a key selects is part of its identity.
        if (key.Clip is not null) primary += "#" + key.Clip;
        // Sorted by ordinal order, so reordering additional targets does not change identity.
        var additional = string.Join(",", key.AdditionalTargets.Select(Render).Order(StringComparer.Ordinal));
        // Record equality compares Mode, LatchEnabled and the Targets text by value.
        return new KeyIdentity(key.Mode, key.LatchEnabled, $"{primary}|{additional}");
    }
}

public static class KeyRemap
{
    /// <summary>
    /// Map old key indices to new ones, matching by what the key is rather than where it is.
    ///
    /// Matching by position would follow a reorder rather than what the key sends to,
    /// moving transmit state and the listen toggle onto the wrong key.
    /// </summary>
    public static IReadOnlyDictionary<int, int> Compute(
        IReadOnlyList<(int Index, KeyIdentity Identity)> before,
        IReadOnlyList<(int Index, KeyIdentity Identity)> after)
    {
        var map = new Dictionary<int, int>();
        var claimed = new HashSet<int>();

        // Anything that stood still is the same key. Done first, so that keys which
        // did not move keep their numbers before the others are matched in order.
        var afterAt = after.ToDictionary(k => k.Index, k => k.Identity);
        foreach (var (index, identity) in before)
            if (afterAt.TryGetValue(index, out var now) && now == identity) { map[index] = index; claimed.Add(index); }

        // Old keys are taken in ascending order, and each claims the lowest unclaimed new index
        // with the same identity. For example, old 2 and 5 with identity X, and new X at 0 and 3,
        // give 2→0 and 5→3. Old keys with no match are left out of the map.
        foreach (var (index, identity) in before.Where(k => !map.ContainsKey(k.Index)).OrderBy(k => k.Index))
        {
            var match = after
                .Where(k => !claimed.Contains(k.Index) && k.Identity == identity)
                .OrderBy(k => k.Index)
                .Select(k => (int?)k.Index)
                .FirstOrDefault();
            if (match is { } newIndex) { map[index] = newIndex; claimed.Add(newIndex); }
        }
        return map;
    }
}
