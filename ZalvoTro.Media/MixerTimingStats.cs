namespace ZalvoTro.Media;

/// <summary>A point-in-time summary of the conference mixer pacing.</summary>
public sealed record MixerTimingSnapshot
{
    /// <summary><c>ok</c>, <c>warning</c> or <c>problem</c> — see MixerTimingStats for the rules.</summary>
    public required string Status { get; init; }
    public required DateTime StartedUtc { get; init; }
    /// <summary>
    /// Derived from the last recorded tick number times the interval, not from the wall clock.
    /// </summary>
    public required double UptimeSeconds { get; init; }
    public required double IntervalMs { get; init; }
    public required double LateThresholdMs { get; init; }
    public required double HiccupThresholdMs { get; init; }

    // All-time totals since the mixer started.
    public required long Ticks { get; init; }
    public required long LateTicks { get; init; }
    public required long Hiccups { get; init; }
    public required long CatchUps { get; init; }
    public required long SkippedFrames { get; init; }
    public required double MaxLatenessMs { get; init; }
    /// <summary>
    /// Null while no audible tick after warm-up has shown any lateness above zero.
    /// </summary>
    public required DateTime? MaxLatenessUtc { get; init; }
    public required double AverageLatenessMs { get; init; }
    public required double AverageMixMs { get; init; }
    public required double MaxMixMs { get; init; }
    public required DateTime? LastHiccupUtc { get; init; }
    public required double LastHiccupMs { get; init; }
    public required DateTime? LastCatchUpUtc { get; init; }

    /// <summary>How many ticks fell in each lateness range, for a latency histogram.</summary>
    public required IReadOnlyList<MixerLatenessBucket> LatenessBuckets { get; init; }

    /// <summary>The whole rolling window, totalled — what a status light reads.</summary>
    public required MixerTimingSlot Recent { get; init; }

    /// <summary>Every slot of the window in order, oldest first, one row per interval.</summary>
    public required IReadOnlyList<MixerTimingSlot> Timeline { get; init; }

    /// <summary>Incidents ever seen since the mixer started; `Incidents` holds the most recent ones.</summary>
    public required long IncidentCount { get; init; }
    public required IReadOnlyList<MixerTimingIncident> Incidents { get; init; }
    public bool HighResolutionTimer { get; init; } = true;
}

/// <summary>
/// How steadily the conference mixer runs, summarised so it can be shown on a health page — how
/// tightly the ticks keep to their interval, and whether a slow mix left the mixer dropping ticks
/// to get back on time.
///
/// Besides all-time totals there is a rolling window of 10-second slots, judged as follows:
///
///   * problem — the mixer has dropped ticks to get back on time (a catch-up in the window), or
///     the window holds 5 or more hiccups
///   * warning — a hiccup in the window, more than 1% of the window's ticks late, or a slot whose
///     mixing averaged above <see cref="BusyMixMs"/>
///   * ok — otherwise
/// </summary>
public sealed class MixerTimingStats
{
    /// <summary>A tick is "late" past this.</summary>
    public const double LateThresholdMs = 5.0;

    /// <summary>A tick later than this counts as a hiccup.</summary>
    public const double HiccupThresholdMs = 20.0;

    /// <summary>One slot of the rolling window — 10 sequential seconds of ticks.</summary>
    public const int SlotSeconds = 10;

    /// <summary>How many slots the window keeps: 60, ten minutes at 10 s.</summary>
    public const int WindowSlots = 60;

    /// <summary>How many of the most recent incidents are kept.</summary>
    public const int IncidentCapacity = 20;

    /// <summary>Ticks in the first seconds count no lateness and raise no alarm.</summary>
    public const double WarmUpSeconds = 10.0;

    public const string StatusOk = "ok";
    public const string StatusWarning = "warning";
    public const string StatusProblem = "problem";

    private readonly Slot[] _slots = Enumerable.Range(0, WindowSlots).Select(_ => new Slot()).ToArray();
    /// <summary>
    /// One more counter than there are bounds: the last one is open-ended, for anything above the
    /// final bound.
    /// </summary>
    private readonly long[] _buckets = new long[BucketUpperMs.Length + 1];
    private readonly (long Tick, double Lateness, long Skipped)[] _incidents = new (long, double, long)[IncidentCapacity];

    private readonly double _intervalMs;
    private readonly long _ticksPerSlot;
    private readonly double _warmUpSeconds;
    private long _incidentCount;

    private long _ticks, _lateTicks, _hiccups, _catchUps, _skippedFrames;
    private long _currentTick, _maxLatenessTick, _lastHiccupTick, _lastCatchUpTick;
    private double _maxLatenessMs, _latenessSumMs, _mixSumMs, _maxMixMs, _lastHiccupMs;

    /// <summary>A slot whose mixing averaged above this is `warning`.</summary>
    public const double BusyMixMs = 10.0;

    public MixerTimingStats(double intervalMs, DateTime startedUtc, double warmUpSeconds = WarmUpSeconds)
    {
        _intervalMs = intervalMs;
        _warmUpSeconds = warmUpSeconds;
        // Ticks per slot, rounded and at least 1. For example, a 20 ms interval gives 10000 / 20 =
        // 500 ticks per slot. An interval over 20 s would round to 0, so it is raised to 1.
        _ticksPerSlot = Math.Max(1, (long)Math.Round(SlotSeconds * 1000.0 / intervalMs));
        StartedUtc = startedUtc;
    }

    public DateTime StartedUtc { get; }

    /// <summary>
    /// Warm-up is judged by tick number, not wall time. At 20 ms and 10 s, ticks 0 to 499 are in
    /// warm-up.
    /// </summary>
    private bool InWarmUp(long tick) => tick * _intervalMs < _warmUpSeconds * 1000.0;

    /// <summary>Records one steady tick. <paramref name="audible"/> is false while the mixer has
    /// no call to pace — the cost still belongs to the slot it ran in, but its lateness is not
    /// counted towards hiccups or the maximum.</summary>
    public void RecordTick(long tick, double latenessMs, double mixMs, bool audible = true)
    {
        // An early tick counts as 0 ms late, so it cannot pull the average down or fall below the
        // first bucket.
        latenessMs = Math.Max(0, latenessMs);
        // This must come before the counters are touched. It clears a slot left over from a lap
        // ago.
        var slot = SlotFor(tick);
        _currentTick = tick;
        _ticks++;
        _latenessSumMs += latenessMs;
        _mixSumMs += mixMs;
        // The lateness sum and the histogram take every tick, warm-up and silent ones included.
        // Only the maximum, late ticks and hiccups are gated.
        _buckets[BucketOf(latenessMs)]++;
        // During warm-up, or while there is no call to pace, nobody's audio is late, so lateness
        // and hiccups are not counted.
        bool counted = audible && !InWarmUp(tick);

        if (counted && latenessMs > _maxLatenessMs) { _maxLatenessMs = latenessMs; _maxLatenessTick = tick; }
        if (mixMs > _maxMixMs) _maxMixMs = mixMs;

        slot.Ticks++;
        slot.MixSumMs += mixMs;
        if (counted && latenessMs > slot.MaxLatenessMs) slot.MaxLatenessMs = latenessMs;
        if (mixMs > slot.MaxMixMs) slot.MaxMixMs = mixMs;

        if (!counted) return;
        // A hiccup is always also a late tick, since 20 ms is above 5 ms.
        if (latenessMs > LateThresholdMs) { _lateTicks++; slot.LateTicks++; }
        if (latenessMs > HiccupThresholdMs)
        {
            _hiccups++; slot.Hiccups++;
            _lastHiccupTick = tick; _lastHiccupMs = latenessMs;
            AddIncident(tick, latenessMs, 0);
        }
    }

    /// <summary>A catch-up is the mixer dropping ticks to get back on time. Like lateness, it is
    /// not counted during warm-up or while there is no call to pace.</summary>
    public void RecordCatchUp(long tick, long skippedFrames, double latenessMs, bool audible = true)
    {
        // Nothing at all is kept for an uncounted catch-up, not even the incident or the skipped
        // frames.
        if (InWarmUp(tick) || !audible) return;
        // Catch-up incidents carry their skipped frames. Hiccup incidents are stored with 0.
        AddIncident(tick, latenessMs, skippedFrames);
        var slot = SlotFor(tick);
        _catchUps++;
        _skippedFrames += skippedFrames;
        _lastCatchUpTick = tick;
        slot.CatchUps++;
        slot.SkippedFrames += skippedFrames;
    }

    public MixerTimingSnapshot Snapshot()
    {
        // The window ends at the slot of the last recorded tick, not at the present time. If ticks
        // stop, the status stays as it last was.
        long current = _currentTick, index = current / _ticksPerSlot;
        var timeline = new List<MixerTimingSlot>(WindowSlots);
        // Always 60 entries. Slots before the start, or stale ones, read as empty, so Sum never
        // sees an empty list.
        for (long i = index - WindowSlots + 1; i <= index; i++) timeline.Add(ReadSlot(i));
        var recent = Sum(timeline);

        long incidentCount = _incidentCount;
        var incidents = new List<MixerTimingIncident>();
        // Newest first, with i as the running incident number. With 25 incidents, i runs from 24
        // down to 5, reading positions 4 to 0 and then 19 to 5.
        for (long i = incidentCount - 1; i >= Math.Max(0, incidentCount - IncidentCapacity); i--)
        {
            var (tick, lateness, skipped) = _incidents[i % IncidentCapacity];
            incidents.Add(new MixerTimingIncident(i, TimeOf(tick), lateness, skipped));
        }

        long ticks = _ticks;
        var buckets = new MixerLatenessBucket[_buckets.Length];
        for (int i = 0; i < _buckets.Length; i++)
        {
            double lower = i == 0 ? 0.0 : BucketUpperMs[i - 1];
            double? upper = i < BucketUpperMs.Length ? BucketUpperMs[i] : null;
            buckets[i] = new MixerLatenessBucket(lower, upper, _buckets[i]);
        }

        return new MixerTimingSnapshot
        {
            Status = StatusOf(timeline), StartedUtc = StartedUtc,
            UptimeSeconds = current * _intervalMs / 1000.0,
            IntervalMs = _intervalMs, LateThresholdMs = LateThresholdMs, HiccupThresholdMs = HiccupThresholdMs,
            Ticks = ticks, LateTicks = _lateTicks, Hiccups = _hiccups, CatchUps = _catchUps, SkippedFrames = _skippedFrames,
            MaxLatenessMs = _maxLatenessMs, MaxLatenessUtc = _maxLatenessTick > 0 ? TimeOf(_maxLatenessTick) : null,
            AverageLatenessMs = ticks > 0 ? _latenessSumMs / ticks : 0.0,
            AverageMixMs = ticks > 0 ? _mixSumMs / ticks : 0.0, MaxMixMs = _maxMixMs,
            LastHiccupUtc = _lastHiccupTick > 0 ? TimeOf(_lastHiccupTick) : null, LastHiccupMs = _lastHiccupMs,
            LastCatchUpUtc = _lastCatchUpTick > 0 ? TimeOf(_lastCatchUpTick) : null,
            LatenessBuckets = buckets, Recent = recent, Timeline = timeline,
            IncidentCount = incidentCount, Incidents = incidents,
        };
    }

    /// <summary>The window, judged the way a status light reads it: a catch-up or a run of hiccups is
    /// a problem; a hiccup, more than 1% of ticks late, or a busy mix is a warning.</summary>
    public static string StatusOf(IReadOnlyList<MixerTimingSlot> timeline)
    {
        var recent = Sum(timeline);
        // Problem is checked before warning, so a catch-up outranks everything else.
        if (recent.CatchUps > 0 || recent.Hiccups >= 5) return StatusProblem;
        // The denominator counts every tick in the window, warm-up and silent ones included. With
        // 30,000 ticks, more than 300 late ones give a warning.
        double lateFraction = recent.Ticks > 0 ? (double)recent.LateTicks / recent.Ticks : 0.0;
        // Busy mixing is judged per slot, so one busy 10 s slot warns even when the window average
        // is low.
        if (recent.Hiccups > 0 || lateFraction > 0.01 || timeline.Any(s => s.AverageMixMs > BusyMixMs))
            return StatusWarning;
        return StatusOk;
    }

    private void AddIncident(long tick, double latenessMs, long skipped)
    {
        // A ring of the last 20 incidents. The oldest is overwritten while the count keeps
        // growing.
        _incidents[_incidentCount % IncidentCapacity] = (tick, latenessMs, skipped);
        _incidentCount++;
    }

    private Slot SlotFor(long tick)
    {
        long index = tick / _ticksPerSlot;
        var slot = _slots[index % WindowSlots];
        // The array is reused every 60 slots, so a stored index that differs means old data, and
        // the slot is cleared before use.
        if (slot.Index != index)
        {
            slot.Ticks = slot.LateTicks = slot.Hiccups = slot.CatchUps = slot.SkippedFrames = 0;
            slot.MaxLatenessMs = slot.MaxMixMs = slot.MixSumMs = 0;
            slot.Index = index;
        }
        return slot;
    }

    private MixerTimingSlot ReadSlot(long index)
    {
        var start = TimeOf(index * _ticksPerSlot);
        // Slots before the mixer started get a start time earlier than StartedUtc and no data.
        if (index < 0) return new(start, 0, 0, 0, 0, 0, 0, 0, 0);
        var slot = _slots[index % WindowSlots];
        if (slot.Index != index) return new(start, 0, 0, 0, 0, 0, 0, 0, 0);   // never written, or overwritten a lap ago
        long ticks = slot.Ticks;
        return new(start, ticks, slot.LateTicks, slot.Hiccups, slot.CatchUps, slot.SkippedFrames,
            slot.MaxLatenessMs, slot.MaxMixMs, ticks > 0 ? slot.MixSumMs / ticks : 0.0);
    }

    /// <summary>
    /// The list must not be empty: slots[0] and Max both throw on an empty list.
    /// </summary>
    public static MixerTimingSlot Sum(IReadOnlyList<MixerTimingSlot> slots) => new(
        slots[0].StartUtc,
        slots.Sum(s => s.Ticks), slots.Sum(s => s.LateTicks), slots.Sum(s => s.Hiccups),
        slots.Sum(s => s.CatchUps), slots.Sum(s => s.SkippedFrames),
        slots.Max(s => s.MaxLatenessMs), slots.Max(s => s.MaxMixMs),
        WeightedAverageMix(slots));

    /// <summary>
    /// Weighted by ticks, so a nearly empty slot cannot swing the average. For example, 500 ticks
    /// at 2 ms and 10 ticks at 12 ms give 1120 / 510 ≈ 2.2 ms, not 7 ms.
    /// </summary>
    private static double WeightedAverageMix(IEnumerable<MixerTimingSlot> slots)
    {
        long ticks = 0; double sum = 0.0;
        foreach (var slot in slots)
        {
            ticks += slot.Ticks;
            sum += slot.AverageMixMs * slot.Ticks;
        }
        return ticks > 0 ? sum / ticks : 0.0;
    }

    /// <summary>
    /// Bounds are inclusive: 5.0 ms falls in bucket 1, and 50 ms in bucket 5, the open-ended one.
    /// </summary>
    private static int BucketOf(double latenessMs)
    {
        for (int i = 0; i < BucketUpperMs.Length; i++)
            if (latenessMs <= BucketUpperMs[i]) return i;
        return BucketUpperMs.Length;
    }

    /// <summary>
    /// Tick 1500 at 20 ms is 30 s after StartedUtc.
    /// </summary>
    private DateTime TimeOf(long tick) => StartedUtc.AddMilliseconds(tick * _intervalMs);

    /// <summary>The upper bound, inclusive, of each bucket a tick's lateness falls in. The last
    /// bucket is everything above the final bound.</summary>
    public static readonly double[] BucketUpperMs = { 1.0, 5.0, 10.0, 20.0, 40.0 };

    private sealed class Slot
    {
        public long Index = -1;  // the slot-index this holds, so a wrapped array degrades to "no data"
        public long Ticks, LateTicks, Hiccups, CatchUps, SkippedFrames;
        public double MaxLatenessMs, MaxMixMs, MixSumMs;
    }
}
