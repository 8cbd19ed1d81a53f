namespace ZalvoTro.Media;

/// <summary>
/// One listener's duck, eased tick by tick: down towards the duck gain while something ducks,
/// back up to unity when it stops. Moves linearly, a full swing (0 ↔ 1) taking the attack or
/// release time, so a short attack reaches its target within one tick.
/// </summary>
public sealed class DuckingEnvelope
{
    private const float TickMs = 20f;
    private readonly float _attackMs, _releaseMs;
    private float _gain = 1f;

    public DuckingEnvelope(float attackMs, float releaseMs)
    {
        _attackMs = attackMs;
        _releaseMs = releaseMs;
    }

    /// <returns>The gain at the start and at the end of this tick.</returns>
    public (float From, float To) Next(bool active, float duckGain)
    {
        float from = _gain, target = active ? duckGain : 1f;
        // The step per tick is 20 / ms. An attack of 15 gives 1.33, a full swing in one tick; a
        // release of 25 gives 0.8, so recovery takes two ticks. The clamp stops at the target.
        _gain = target < from
            ? Math.Max(target, from - TickMs / _attackMs)
            : Math.Min(target, from + TickMs / _releaseMs);
        return (from, _gain);
    }
}
