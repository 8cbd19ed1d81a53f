using System.Diagnostics;
using Microsoft.Extensions.Logging;
using ZalvoTro.Media.Acceptance;

namespace ZalvoTro.Media;

/// <summary>
/// The mixer's tick: a dedicated high-priority thread that calls the tick every interval,
/// scheduled from the start time so it never drifts. A late tick still runs, and the next one
/// follows at once; once the schedule is behind by more than a frame, the frames already missed
/// are skipped and counted as a catch-up.
/// </summary>
public sealed class MixerClock : IDisposable
{
    private readonly double _intervalMs;
    private readonly Func<long, bool> _onTick;
    private readonly ILogger _logger;
    private Thread? _thread;
    private volatile bool _stopping;
    private volatile TickProbe? _probe;

    /// <param name="onTick">Called with the tick number; returns whether the tick carried sound.</param>
    public MixerClock(TimeSpan interval, Func<long, bool> onTick, ILogger logger)
    {
        _intervalMs = interval.TotalMilliseconds;
        _onTick = onTick;
        _logger = logger;
        Stats = new MixerTimingStats(_intervalMs, DateTime.UtcNow);
        // Runs in the constructor and blocks the caller for at least 5 ms.
        HighResolution = MeasureSleep();
    }

    public MixerTimingStats Stats { get; }

    /// <summary>Also records every tick, while attached.</summary>
    public TickProbe? Probe { get => _probe; set => _probe = value; }

    /// <summary>Whether a 1 ms sleep comes back within 2 ms here, so ticks can keep their time.</summary>
    public bool HighResolution { get; }

    public void Start()
    {
        // A background thread, so it does not hold the process open; Dispose stops it.
        _thread = new Thread(Run) { Name = "zalvotro-mixer", IsBackground = true, Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    private void Run()
    {
        var watch = Stopwatch.StartNew();
        long tick = 0;
        while (!_stopping)
        {
            // Every due time comes from the tick number and one stopwatch, so timing errors do not
            // add up.
            double due = tick * _intervalMs;
            double remaining;
            while ((remaining = due - watch.Elapsed.TotalMilliseconds) > 0 && !_stopping)
            {
                // Sleep most of the way, then yield for the last fraction of a millisecond.
                if (remaining > 1.2) Thread.Sleep(Math.Max(1, (int)(remaining - 0.2)));
                else Thread.Yield();
            }
            // Checked again after the wait, so a stop that arrived during the wait runs no further
            // tick.
            if (_stopping) break;

            double start = watch.Elapsed.TotalMilliseconds;
            bool audible = _onTick(tick);
            double end = watch.Elapsed.TotalMilliseconds;
            double lateness = start - due, mixMs = end - start;
            Stats.RecordTick(tick, lateness, mixMs, audible);
            _probe?.Record(lateness, mixMs);

            long next = tick + 1;
            // Example at 20 ms: tick 10 ends at 245 ms, 25 ms past tick 11's due time. One frame
            // is skipped, and tick 12 (due at 240) runs at once, 5 ms late.
            double behind = end - next * _intervalMs;
            if (behind > _intervalMs)
            {
                // Truncated, so the leftover part of a frame runs late rather than being skipped.
                long skipped = (long)(behind / _intervalMs);
                next += skipped;
                Stats.RecordCatchUp(tick, skipped, behind, audible);
                _probe?.RecordCatchUp(skipped);
                _logger.LogDebug("Mixer: {Behind:F0} ms behind, skipped {Skipped} frames.", behind, skipped);
            }
            tick = next;
        }
    }

    private static bool MeasureSleep()
    {
        var watch = Stopwatch.StartNew();
        for (int i = 0; i < 5; i++) Thread.Sleep(1);
        // Five sleeps under 10 ms in all means under 2 ms each on average.
        return watch.Elapsed.TotalMilliseconds < 5 * 2;
    }

    /// <summary>Stops the tick thread and waits for its last tick.</summary>
    public void Dispose()
    {
        _stopping = true;
        // Join waits for the tick in progress. Calling this from the tick callback would make the
        // thread wait on itself.
        _thread?.Join();
    }
}
