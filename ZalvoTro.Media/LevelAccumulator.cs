namespace ZalvoTro.Media;

/// <summary>Peak and RMS of the frames added since the last snapshot, linear (1 = full scale).</summary>
public readonly record struct LevelSnapshot(float Peak, float Rms);

/// <summary>One session's levels for a meter update, with its receive-side link quality.</summary>
public sealed record SessionLevels(LevelSnapshot Input, LevelSnapshot Output, LinkQuality? Quality);

/// <summary>
/// Collects peak and RMS over the frames added between two reads. Allocation-free.
/// </summary>
public sealed class LevelAccumulator
{
    private float _peak;
    /// <summary>
    /// Kept in double, because a float sum over many frames would lose the small samples.
    /// </summary>
    private double _sumSquares;
    private long _count;

    public void Add(ReadOnlySpan<float> frame)
    {
        foreach (float sample in frame)
        {
            float a = Math.Abs(sample);
            if (a > _peak) _peak = a;
            _sumSquares += sample * sample;
        }
        _count += frame.Length;
    }

    /// <summary>The level since the last call; zero when nothing was added.</summary>
    public LevelSnapshot SnapshotAndReset()
    {
        // RMS over every sample since the last reset, not an average of per-frame values; a steady
        // 0.5 gives 0.5. Reading also resets the peak.
        var snapshot = new LevelSnapshot(_peak, _count == 0 ? 0f : (float)Math.Sqrt(_sumSquares / _count));
        _peak = 0;
        _sumSquares = 0;
        _count = 0;
        return snapshot;
    }
}
