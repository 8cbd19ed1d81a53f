using ZalvoTro.Media;

namespace ZalvoTro.Media.Acceptance;

/// <summary>
/// What the mixer's tick did: how long each one took and how late the
/// thread woke up for it. The acceptance load test reports these next to
/// CPU and packet loss, because a mix that finished inside its window is
/// what keeps the voice timing; one that did not is the limit.
///
/// Only the tick thread calls in. The numbers are read by the measuring
/// thread once the window has closed — after the tick has stopped
/// writing — so none of them are written concurrently.
/// </summary>
public sealed class TickProbe
{
    /// <summary>
    /// Holds only the first capacity mix times; percentiles come from those, while counts, sums and
    /// maxima cover every tick.
    /// </summary>
    readonly double[] _mixMs;
    double _mixSumMs;

    /// <summary>
    /// At least one slot, so a capacity of zero or less still gives a usable array.
    /// </summary>
    public TickProbe(int capacity) => _mixMs = new double[Math.Max(1, capacity)];

    public long Ticks { get; private set; }
    public long LateTicks { get; private set; }
    public long Hiccups { get; private set; }

    /// <summary>
    /// Frames the mixer decided it was already too late for, and jumped
    /// over.
    /// </summary>
    public long SkippedFrames { get; private set; }
    public double MaxLatenessMs { get; private set; }
    public double MaxMixMs { get; private set; }
    public double AverageMixMs => Ticks == 0 ? 0 : _mixSumMs / Ticks;

    public void Record(double latenessMs, double mixMs)
    {
        if (Ticks < _mixMs.Length)
            _mixMs[Ticks] = mixMs;
        Ticks++;
        _mixSumMs += mixMs;
        MaxMixMs = Math.Max(MaxMixMs, mixMs);
        MaxLatenessMs = Math.Max(MaxLatenessMs, latenessMs);
        // A fixed 5 ms mark, apart from the whole-frame mark used for hiccups below.
        if (latenessMs > 5)
            LateTicks++;
        // A pause is the tick being late by more than a whole frame.
        if (latenessMs > AudioConstants.FrameDurationMs)
            Hiccups++;
    }

    /// <summary>
    /// A tick ran after its turn and the mixer jumped the frames it was
    /// already too late for — the hiccup the endpoint would have heard.
    /// </summary>
    public void RecordCatchUp(long skippedFrames) => SkippedFrames += skippedFrames;

    /// <summary>
    /// How long a mix took at this share of the ticks, after the run:
    /// if one tick in a hundred breaks the window, that is what keeps
    /// the timing, whatever the average says.
    /// </summary>
    public double MixPercentileMs(double share)
    {
        int count = (int)Math.Min(Ticks, _mixMs.Length);
        if (count == 0)
            return 0;
        // A range of an array is a copy, so sorting it leaves the recorded order in place for
        // later ticks.
        var sorted = _mixMs[..count];
        Array.Sort(sorted);
        // Nearest rank: share 0.99 over 200 ticks gives ceil(198) − 1 = 197, the 198th smallest.
        // The clamp keeps shares of 0 or above 1 in range.
        return sorted[Math.Clamp((int)Math.Ceiling(share * count) - 1, 0, count - 1)];
    }
}
