namespace ZalvoTro.Server.Acceptance;

/// <summary>What the browser measured: one value per round trip of its automated probe.</summary>
public sealed record LatencySample(IReadOnlyList<double> RoundTripsMs, int Sent, double OutputLatencyMs, string? Browser);

/// <summary>
/// The round trip in a test report, with the values derived from the
/// browser's measured round trips.
/// </summary>
public sealed record LatencyResult(
	string MeasuredFrom, string? Browser, int Sent, int Received, double MinMs, double MedianMs, double MaxMs, double OutputLatencyMs, double OneWayMs)
{
	/// <summary>The one-way delay a passing test stays under.</summary>
	public const double TargetMs = 100;

	/// <summary>The result of the valid round trips: half the median round trip plus the browser's output latency; null when no valid round trip came back.</summary>
	public static LatencyResult? From(LatencySample sample, string measuredFrom)
	{
		// Drops zero, negative, NaN and infinite times; a null list counts as empty.
		var times = (sample.RoundTripsMs ?? Array.Empty<double>()).Where(t => t > 0 && double.IsFinite(t)).Order().ToList();
		if (times.Count == 0) return null;

		// Even counts average the middle two: 10, 20, 30, 40 give 25, so one-way is 12.5 plus
		// output latency.
		var median = times.Count % 2 == 1 ? times[times.Count / 2] : (times[times.Count / 2 - 1] + times[times.Count / 2]) / 2;
		// A non-finite output latency counts as 0; other values clamp to 0–1000.
		var output = double.IsFinite(sample.OutputLatencyMs) ? Math.Clamp(sample.OutputLatencyMs, 0, 1000) : 0;
		// Sent is raised to at least the valid count, so Received never exceeds Sent.
		return new LatencyResult(
			measuredFrom,
			sample.Browser?.Trim() is { Length: > 0 } browser ? browser[..Math.Min(200, browser.Length)] : null,
			Math.Max(sample.Sent, times.Count), times.Count,
			Math.Round(times[0], 1), Math.Round(median, 1), Math.Round(times[^1], 1),
			Math.Round(output, 1), Math.Round(median / 2 + output, 1));
	}

	/// <summary>Whether the derived one-way delay stays under the target.</summary>
	public bool Passed => Received > 0 && OneWayMs < TargetMs;
}
