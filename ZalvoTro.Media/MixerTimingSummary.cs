using System;

namespace ZalvoTro.Media;

/// <summary>Timing bucket used by the mixer's rolling retention window.</summary>
/// <param name="StartUtc">UTC start of the wall-clock slot.</param>
/// <param name="Ticks">Mix ticks completed in the slot.</param>
/// <param name="LateTicks">Ticks that ran materially later than scheduled.</param>
/// <param name="Hiccups">Observable scheduler hiccups.</param>
/// <param name="CatchUps">Catch-up runs in the slot.</param>
/// <param name="SkippedFrames">Scheduler frames skipped because the process was late.</param>
/// <param name="MaxLatenessMs">Maximum scheduler lateness observed.</param>
/// <param name="MaxMixMs">Maximum mixer-tick work.</param>
/// <param name="AverageMixMs">Average mixer-tick work.</param>
public sealed record MixerTimingSlot(
    DateTime StartUtc,
    long Ticks,
    long LateTicks,
    long Hiccups,
    long CatchUps,
    long SkippedFrames,
    double MaxLatenessMs,
    double MaxMixMs,
    double AverageMixMs);

/// <summary>Lateness bucket for percentile computation over the rolling timing window.</summary>
/// <param name="FromMs">Lower bound.</param>
/// <param name="UpToMs">Upper bound; null for the open-ended bucket.</param>
/// <param name="Count">Number of samples in the bucket.</param>
public sealed record MixerLatenessBucket(
    double FromMs,
    double? UpToMs,
    long Count);

/// <summary>Recent notable timing incident for diagnostics.</summary>
/// <param name="Sequence">Sequence number.</param>
/// <param name="TimeUtc">UTC when the incident occurred.</param>
/// <param name="LatenessMs">Scheduler lateness in milliseconds, if applicable.</param>
/// <param name="SkippedFrames">Frames skipped, if applicable.</param>
public sealed record MixerTimingIncident(
    long Sequence,
    DateTime TimeUtc,
    double LatenessMs,
    long SkippedFrames);
