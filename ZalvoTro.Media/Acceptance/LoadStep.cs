using System.Text.Json.Serialization;

namespace ZalvoTro.Media.Acceptance;

/// <summary>One step on the scaling ladder: how many callers, for how long, and which engine.</summary>
public sealed record LoadStep
{
    public required int Endpoints { get; init; }
    /// <summary>
    /// Connected can fall short of Endpoints, and Check fails such a step. Crosspoints counts
    /// ordered pairs: 16 connected callers give 16 × 15 = 240. The long cast keeps the product from
    /// overflowing int.
    /// </summary>
    public required int Connected { get; init; }

    /// <summary>The crosspoints the node carries for this step: each connected caller is heard by every other.</summary>
    public long Crosspoints => (long)Connected * Math.Max(0, Connected - 1);

    public required double Seconds { get; init; }
    public required double CpuPercent { get; init; }
    public required long Ticks { get; init; }
    public required double MixAverageMs { get; init; }
    public required double MixP99Ms { get; init; }
    public required double MixMaxMs { get; init; }
    public required long LateTicks { get; init; }
    public required long Hiccups { get; init; }
    public required long SkippedFrames { get; init; }
    public required double DeliveredPercent { get; init; }
    public required double ConcealedPercent { get; init; }
    public string? Problem { get; init; }

    /// <summary>The problem with a step, or <c>null</c> when the node carried it.</summary>
    /// <remarks>
    /// A step passes only if <em>everyone</em> connected and the mixer kept real time, and a
    /// pacing hiccup fails a step even when the averages look fine.
    /// </remarks>
    public static string? Check(LoadStep step)
    {
        // The order of the checks decides which problem is reported: connections first, then
        // skipped audio, then hiccups, lateness, mix time, delivery and concealment.
        if (step.Connected < step.Endpoints)
            return FormattableString.Invariant($"{step.Endpoints - step.Connected} of {step.Endpoints} clients could not connect");
        if (step.Hiccups > 0 || step.SkippedFrames > 0)
            return step.SkippedFrames > 0
                ? FormattableString.Invariant($"Audio skipped ({Count(step.SkippedFrames, "frame")})")
                : FormattableString.Invariant($"{Count(step.Hiccups, "hiccup")} (mixes over {AudioConstants.FrameDurationMs:0} ms late)");
        // No ticks counts as 0% late, with no division. Example: 5 late ticks of 500 is 1%, which
        // still passes.
        var lateFraction = step.Ticks == 0 ? 0d : 100d * step.LateTicks / step.Ticks;
        if (lateFraction > MaxLatePercent)
            return FormattableString.Invariant($"{lateFraction:0.#}% of the mixes late (limit {MaxLatePercent:0}%)");
        if (step.MixAverageMs > MaxMixAverageMs)
            return FormattableString.Invariant($"Mix time {step.MixAverageMs:0.0} ms (limit {MaxMixAverageMs:0} ms)");
        // Example: 98.5% delivered is under the 99% floor and fails the step.
        if (step.DeliveredPercent < MinDeliveredPercent)
            return FormattableString.Invariant($"{step.DeliveredPercent:0.#}% of the audio delivered (limit {MinDeliveredPercent:0}%)");
        if (step.ConcealedPercent > MaxConcealedPercent)
            return FormattableString.Invariant($"{step.ConcealedPercent:0.#}% of the incoming audio lost (limit {MaxConcealedPercent:0}%)");
        return null;
    }

    /// <summary>
    /// Example: Count(1, "frame") is "1 frame"; Count(3, "frame") is "3 frames".
    /// </summary>
    private static string Count(long count, string word) => FormattableString.Invariant($"{count} {word}{(count == 1 ? "" : "s")}");

    public const double MaxMixAverageMs = 10;
    public const double MaxLatePercent = 1;
    public const double MinDeliveredPercent = 99;
    public const double MaxConcealedPercent = 1;

    /// <summary>The ladder, in callers: roughly a round group, a busy one, a large one, and past where one test box has historically been seen to limit.</summary>
    /// <remarks>
    /// A rung is dropped when the host has fewer free endpoints than it asks for.
    /// </remarks>
    public static int[] Steps(int? freePorts) =>
        freePorts is { } free ? Plan.Where(n => n <= free).ToArray() : Plan;

    /// <summary>
    /// Must stay ascending. Steps keeps the rungs no larger than the free ports, and LoadTest
    /// connects only the clients each rung adds. Example: 100 free ports keep 4 through 96.
    /// </summary>
    public static readonly int[] Plan = [4, 8, 16, 24, 32, 48, 64, 96, 128, 160, 192, 256];
}
