using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace ZalvoTro.Media;

/// <summary>
/// One tick, one frame: for each listener, sum (gain × source) over its active routes, soft-limit, send.
/// Each tick first reads every session's input frame, then mixes for every listener.
/// </summary>
public sealed class MixerEngine : IDisposable
{
    /// <summary>Level meters every 5 ticks → every 100 ms.</summary>
    private const int LevelsEveryNthTick = 5;

    /// <summary>Quality stats sampled once per second (every 50 ticks).</summary>
    private const int QualityEveryNthTick = 50;

    /// <summary>Listener count from which a tick's phases run on the thread pool.</summary>
    private const int ParallelThreshold = 8;

    private readonly ILogger<MixerEngine> _logger;
    private readonly MixerClock _clock;
    private Timer? _hiccupTimer;
    private readonly MixerHiccupReporter _hiccupReporter = new();

    /// <summary>Guards the session array and the dictionary views in one place.</summary>
    private readonly object _sessionsLock = new();
    /// <summary>
    /// The array and the dictionary are replaced whole under the lock and never changed after
    /// publishing. Ticks and lookups therefore read them without locking.
    /// </summary>
    private volatile SessionEntry[] _sessions = Array.Empty<SessionEntry>();
    private volatile Dictionary<string, SessionEntry> _sessionsById = new();
    /// <summary>
    /// Swapped whole; a tick works from the table it read at its start.
    /// </summary>
    private volatile RoutingTable _routing = RoutingTable.Empty;

    /// <summary>Gain applied to a non-priority route's audio while a priority route speaks
    /// (about −12 dB).</summary>
    private volatile float _priorityDuckGain = 0.251f;

    /// <summary>Gain applied to a Ducked route's audio while a feed-ducking route speaks
    /// (about −24 dB).</summary>
    private volatile float _feedDuckGain = 0.063f;

    /// <summary>Per-listener failures are logged at most once every ten seconds per key.</summary>
    private readonly RateLimitedLog _sessionErrors = new(TimeSpan.FromSeconds(10), null);

    /// <summary>Per-thread scratch for the sources of one listener's routes, so the mix stays
    /// allocation-free.</summary>
    [ThreadStatic]
    private static MixSource?[]? t_sources;

    private sealed record SessionEntry(IAudioPort Session, Action<SessionLevels>? OnLevels)
    {
        /// <summary>Touched only from the timer callback.</summary>
        public SoftLimiter Limiter { get; } = new(0.95f, 1.02f);
        /// <summary>Scratch accumulator. Touched only from the timer callback; one per listener,
        /// never shared, so the callback stays allocation-free — including under Parallel.For.</summary>
        public float[] MixBuffer { get; } = new float[Mixer.FrameSamples];
        /// <summary>Per-listener ramp state. Touched only from the timer callback.</summary>
        public DuckingEnvelope PriorityDuck { get; } = new(15, 25);
        /// <summary>
        /// An attack of 15 ms moves 20/15 per tick, a full duck within one tick. A release of 25 ms
        /// moves 0.8 per tick, so full recovery takes two ticks.
        /// </summary>
        public DuckingEnvelope FeedDuck { get; } = new(15, 25);
        /// <summary>Cues mixed into this listener's output. Touched only from the timer callback.</summary>
        public CuePlayer Cues { get; } = new();
        /// <summary>Receive-side network quality for the NetQuality line. Touched only from the
        /// timer callback; reset when the client disconnects so a reconnect starts clean.</summary>
        public LinkQualityMeter Quality { get; set; } = new();
    }

    // Soft limiter: its state is per-listener and must not interleave across listeners
    // mid-frame, so the per-listener mix buffer and limiter live in SessionEntry. The buffers
    // are reused frame to frame, with no per-tick allocation.

    public MixerEngine(ILogger<MixerEngine> logger)
    {
        _logger = logger;
        // One tick per frame duration, so each tick reads and produces exactly one frame.
        _clock = new MixerClock(TimeSpan.FromMilliseconds(AudioConstants.FrameDurationMs), OnTick, logger);
    }

    /// <summary>
    /// Fires (with the same text the server logs) when the audio engine itself missed its
    /// schedule: the whole loop was late, or it fell behind and skipped frames.
    /// </summary>
    public event Action<string>? Incident;

    public void Start()
    {
        _clock.Start();
        // Runs on a timer thread, first after one second and then every second, so the mixer
        // thread never does this logging.
        _hiccupTimer = new Timer(_ => CheckHiccups(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void CheckHiccups()
    {
        // The reporter limits itself to one line every ten seconds, so most checks return null.
        var summary = _hiccupReporter.Check(_clock.Stats.Snapshot(), DateTime.UtcNow);
        if (summary is null) return;
        _logger.LogWarning("{Message}", summary);
        Incident?.Invoke(summary);
    }

    // === Audio controls ======================================================================
    // Input processing is per-session (each listener has their own microphone).

    /// <summary>Change a single listener's input DSP. The gain/gate/AGC are read by that
    /// listener's on-tick input processing on the next frame; no stream rebuild needed.</summary>
    public void SetInputProcessing(string endpointId, float gainDb, float? gateThresholdDb,
        float speechThresholdDb, AutoGainSettings? autoGain = null)
    {
        // An unknown id is ignored. Read without the lock, because a published dictionary is never
        // changed.
        if (_sessionsById.TryGetValue(endpointId, out SessionEntry? entry))
            entry.Session.SetInputProcessing(gainDb, gateThresholdDb, speechThresholdDb, autoGain);
    }

    /// <summary>Time since the endpoint last spoke, or null for an unknown endpoint.</summary>
    public TimeSpan? TimeSinceSpeech(string endpointId)
    {
        if (!_sessionsById.TryGetValue(endpointId, out SessionEntry? entry)) return null;
        return entry.Session.TimeSinceSpeech;
    }

    /// <summary>Play a cue into one listener's mix.</summary>
    public void PlayCue(string listenerId, float[] samples, float gain)
    {
        // A cue for an unknown listener is dropped.
        if (_sessionsById.TryGetValue(listenerId, out SessionEntry? entry))
            entry.Cues.Play(samples, gain);
    }

    /// <summary>Set how far non-priority routes are ducked (0 = not at all, 1 = silenced).</summary>
    public void SetPriorityDucking(float amount) =>
        _priorityDuckGain = Math.Clamp(1f - amount, 0f, 1f);

    /// <summary>Set how far Ducked routes are ducked (0 = not at all, 1 = silenced).</summary>
    public void SetFeedDucking(float amount) =>
        _feedDuckGain = Math.Clamp(1f - amount, 0f, 1f);

    // === Per-listener routing ================================================================

    public void SetRouting(RoutingTable routing)
    {
        // The next tick picks this up; a tick already running keeps the table it read.
        _routing = routing;
    }

    /// <summary>Test-scoped routing, used for a listener who has no routes in the primary table.</summary>
    private volatile RoutingTable _testRouting = RoutingTable.Empty;
    /// <summary>
    /// Used per listener, and only when the primary table has no routes for that listener.
    /// </summary>
    public void SetTestRouting(RoutingTable routing) => _testRouting = routing;

    /// <summary>Signalled once per completed tick.</summary>
    private volatile EventWaitHandle? _tickSignal;

    /// <summary>Count of completed ticks (never reset). <see cref="WaitForTicks"/> waits on it.</summary>
    private long _ticksDone;

    /// <summary>Set when any listener's mix carries sound this tick. Touched only from the timer
    /// callback.</summary>
    private volatile bool _tickAudible;

    /// <summary>The gate: mixed output above this (~−60 dBFS) counts as sound.</summary>
    private const float SoundFloor = 0.001f;
    public void SetTickSignal(EventWaitHandle? signal) => _tickSignal = signal;

    /// <summary>Wired to a test client for the duration of a measuring test; null the rest of the time.</summary>
    public void AttachProbe(ZalvoTro.Media.Acceptance.TickProbe? probe) => _clock.Probe = probe;

    /// <summary>Stop routing ticks into the probe and wait out any tick still recording.</summary>
    public void DetachProbe()
    {
        _clock.Probe = null;
        // Two, not one: the clock records into the probe after OnTick has counted the tick, so the
        // first count can arrive before that tick's last Record. Gives up after 200 ms.
        WaitForTicks(2);
    }

    public int SessionCount => _sessions.Length;

    public void AddSession(IAudioPort session, Action<SessionLevels>? onLevels = null)
    {
        lock (_sessionsLock)
        {
            // A new array is built each time; a tick in progress keeps the old one.
            var list = new List<SessionEntry>(_sessions) { new(session, onLevels) };
            _sessions = list.ToArray();
            _sessionsById = ById(list);
        }
        _logger.LogInformation("Mixer: endpoint {EndpointId} added ({Count} total).",
            session.EndpointId, _sessions.Length);
    }

    public void RemoveSession(IAudioPort session) => RemoveSessions(new[] { session });

    /// <summary>
    /// Remove several sessions and publish the new set only when it is final.
    /// </summary>
    public void RemoveSessions(IReadOnlyCollection<IAudioPort> sessions)
    {
        lock (_sessionsLock)
        {
            // Matched by reference, not by endpoint id. Sessions that are not present are ignored.
            var remaining = _sessions.Where(e => !sessions.Any(s => ReferenceEquals(e.Session, s))).ToList();
            _sessions = remaining.ToArray();
            _sessionsById = ById(remaining);
        }

        foreach (var session in sessions)
            _logger.LogInformation("Mixer: endpoint {EndpointId} removed ({Count} total).",
                session.EndpointId, _sessions.Length);

        // When this returns, a tick still using the old array has had time to finish (200 ms at
        // most).
        WaitForTicks(2);
    }

    private Dictionary<string, SessionEntry> ById(List<SessionEntry> list)
    {
        var map = new Dictionary<string, SessionEntry>();
        foreach (var entry in list)
        {
            if (map.ContainsKey(entry.Session.EndpointId))
                _logger.LogWarning(
                    "Mixer: endpoint {EndpointId} has two audio ports; the newest is heard.",
                    entry.Session.EndpointId);
            // Later entries overwrite earlier ones. Since AddSession appends, the newest port for
            // an id wins.
            map[entry.Session.EndpointId] = entry;
        }
        return map;
    }

    /// <summary>Wait until the mixer has finished ticks (by count, so it cannot miss one).</summary>
    private void WaitForTicks(int count)
    {
        // Counting completed ticks, rather than waiting on a signal, cannot miss a tick that
        // finishes between the read and the wait. The 200 ms cap means it returns without those
        // ticks when the clock is not running.
        long target = Interlocked.Read(ref _ticksDone) + count;
        var until = DateTime.UtcNow.AddMilliseconds(200);
        while (Interlocked.Read(ref _ticksDone) < target && DateTime.UtcNow < until)
            Thread.Sleep(5);
    }

    /// <summary>Runs one listener's phase on its own, so one failure neither floods the log
    /// nor stops anyone's audio.</summary>
    private void Guarded(SessionEntry entry, string what, Action action)
    {
        // Every exception is caught. The log key is endpoint plus phase, so each phase of each
        // endpoint is rate-limited on its own.
        try { action(); }
        catch (Exception ex)
        {
            _sessionErrors.Error(_logger, entry.Session.EndpointId + "/" + what, ex,
                $"Mixer: endpoint {entry.Session.EndpointId} failed to {what}.");
        }
    }

    /// <returns>True once the mix carries sound.</returns>
    private bool OnTick(long tickNumber)
    {
        // One snapshot of the routing for the whole tick (it can change mid-tick from code).
        var sessions = _sessions;
        var sessionsById = _sessionsById;
        var routing = _routing;
        // Reset each tick; the lanes only ever set it.
        _tickAudible = false;

        // Only worth the thread pool once the listener count justifies it — below this the
        // per-tick dispatch overhead exceeds the work.
        if (sessions.Length >= ParallelThreshold)
        {
            // Two passes: every session's input is read before any listener mixes, so no listener
            // hears a source's previous frame. Merging the loops would lose that.
            Parallel.For(0, sessions.Length, i => Guarded(sessions[i], "read its input", sessions[i].Session.ReadFrame));
            // Lanes may set _tickAudible at the same time, but they only ever write true, so the
            // order does not matter.
            Parallel.For(0, sessions.Length, i => Guarded(sessions[i], "mix", () => ProcessListener(sessions[i], sessionsById, routing)));
        }
        else
        {
            foreach (var entry in sessions) Guarded(entry, "read its input", entry.Session.ReadFrame);
            foreach (var listener in sessions) Guarded(listener, "mix", () => ProcessListener(listener, sessionsById, routing));
        }

        // Every 5 ticks is every 100 ms at 20 ms frames, including tick 0. The snapshots reset the
        // accumulators, so each report covers the frames since the previous one.
        if (tickNumber % LevelsEveryNthTick == 0)
        {
            // Levels reported on the mixer thread; the hub marshals to the UI thread.
            foreach (var entry in sessions)
                Guarded(entry, "report its levels", () => entry.OnLevels?.Invoke(new SessionLevels(
                    entry.Session.InputLevel.SnapshotAndReset(),
                    entry.Session.OutputLevel.SnapshotAndReset(),
                    entry.Quality.Current)));
        }

        // 50 ticks is one second, the span LinkQualityMeter takes its loss over. Changing one
        // without the other changes what the loss means.
        if (tickNumber % QualityEveryNthTick == 0)
        {
            // Feed each connected client's jitter-buffer stats into its quality meter.
            foreach (var entry in sessions)
            {
                if (entry.Session is WebRtcClientSession w && w.IsConnected)
                {
                    var stats = w.JitterStats;
                    // The stats are running totals; the meter turns them into this second's
                    // deltas.
                    entry.Quality.Add(stats.Received, stats.Concealed, stats.JitterMs);
                }
                else
                {
                    // Not connected (or not a network client): nothing to report, and nothing to
                    // carry over to the next connection either.
                    entry.Quality = new LinkQualityMeter();
                }
            }
        }

        // Counted only after every phase, so WaitForTicks sees a tick only once it has stopped
        // using the sessions.
        Interlocked.Increment(ref _ticksDone);
        _tickSignal?.Set();
        // Audibility was judged on the limited frames (see ProcessListener).
        return _tickAudible;
    }

    /// <summary>True when the mixed frame carries sound — any sample above the gate, or below its
    /// negative. Measured before limiting.</summary>
    private static bool CarriesSound(float[] mix)
    {
        // Strictly greater: a sample of exactly ±0.001 does not count.
        foreach (float s in mix)
            if (s > SoundFloor || s < -SoundFloor) return true;
        return false;
    }

    /// <summary>Mix for one listener and hand the frame off to its socket send. Assumes it is
    /// only called once per listener per tick (serially, or as one parallel lane; each listener
    /// owns its limiter and ducking state).
    /// Chain: the envelopes ease the ducks toward their targets → sources × duck curve × route gain,
    /// summed → soft limit → send.</summary>
    private void ProcessListener(
        SessionEntry listener,
        Dictionary<string, SessionEntry> sessionsById,
        RoutingTable routing)
    {
        // Per-listener mix buffer, freshly cleared each tick. Per-listener rather than per-mixer
        // so parallel lanes never share scratch.
        var output = listener.MixBuffer;

        // Routes for the listener's own id; falls back to the test routing when the listener
        // has no routes of their own.
        var listenerRoutes = routing.GetRoutes(listener.Session.EndpointId);
        // The test routing is consulted only when the primary table has nothing for this listener.
        if (listenerRoutes.Length == 0)
            listenerRoutes = _testRouting.GetRoutes(listener.Session.EndpointId);

        MixFrame(output, listenerRoutes, id =>
        {
            // An id missing from this tick's snapshot gives no source, and its route is skipped.
            if (!sessionsById.TryGetValue(id, out SessionEntry? entry)) return null;
            // Not "connected" — InputActive is what says the source is actually transmitting.
            return entry.Session.InputActive
                ? new MixSource(entry.Session.InputFrame, entry.Session.Audible)
                : null;
        }, listener.PriorityDuck, listener.FeedDuck, _priorityDuckGain, _feedDuckGain, listener.Cues);

        // The limiter works in place, so the sound check and the send below both see the limited
        // frame.
        listener.Limiter.Process(output);

        // _tickAudible only ever goes false→true here, so once it is set, later sessions can
        // skip the scan.
        if (!_tickAudible && CarriesSound(output)) _tickAudible = true;

        // SendFrame receives the listener's reused buffer, which is cleared and refilled on the
        // next tick.
        listener.Session.SendFrame(output);
    }

    /// <summary>
    /// The whole per-listener mix, separated from sockets and timers so it is reachable without
    /// hardware. The priority and feed ducking states are per-listener; each eases toward its
    /// target gain over one tick.
    /// </summary>
    /// <param name="sourceOf">The source's current input frame and speaking state, or null when the
    /// source has none (unknown, or not transmitting).</param>
    public static void MixFrame(
        float[] mix,
        RouteEntry[] routes,
        Func<string, MixSource?> sourceOf,
        DuckingEnvelope priorityDuck,
        DuckingEnvelope feedDuck,
        float priorityDuckGain,
        float feedDuckGain,
        CuePlayer? cues = null)
    {
        // Routes and cues add into the buffer, so each tick has to start from silence.
        Array.Clear(mix);

        // The flags are about who is speaking, so they come only from routes whose source is
        // audible this tick.
        bool priorityActive = false, someoneDucksFeeds = false;
        // Per thread, so parallel lanes never share it. It grows to at least 16 and never shrinks;
        // slots past routes.Length are left over from earlier calls and never read.
        var sources = t_sources;
        if (sources is null || sources.Length < routes.Length)
            t_sources = sources = new MixSource?[Math.Max(16, routes.Length)];
        for (int i = 0; i < routes.Length; i++)
        {
            sources[i] = sourceOf(routes[i].SourceId);
            // Audible, not merely present: a source that transmits but is silent is still mixed,
            // yet ducks no one.
            if (sources[i] is { Audible: true })
            {
                priorityActive |= routes[i].Priority;
                someoneDucksFeeds |= routes[i].DucksFeeds;
            }
        }

        // Both envelopes advance every tick, even with no routes, so a duck still recovers.
        var (priorityFrom, priorityTo) = priorityDuck.Next(priorityActive, priorityDuckGain);
        var (feedFrom, feedTo) = feedDuck.Next(someoneDucksFeeds, feedDuckGain);

        // Priority routes mix at unity against the priority duck; routes marked Ducked also
        // follow the feed duck.
        for (int i = 0; i < routes.Length; i++)
        {
            if (sources[i] is { } source)
            {
                var r = routes[i];
                // A non-priority route that is also Ducked gets both: fully down, 0.251 × 0.063 ≈
                // 0.016, about −36 dB.
                float pFrom = r.Priority ? 1f : priorityFrom, pTo = r.Priority ? 1f : priorityTo;
                if (r.Ducked) { pFrom *= feedFrom; pTo *= feedTo; }
                // The source frame must hold at least mix.Length samples.
                MixInto(mix, source.Frame, r.Gain, pFrom, pTo);
            }
        }
        // After the listener's routes.
        cues?.MixInto(mix);
    }


    /// <summary>Adds frame × gain into the mix, with the multiplier ramping linearly from
    /// <paramref name="rampStart"/> to <paramref name="rampEnd"/> over the frame.</summary>
    private static void MixInto(float[] mix, float[] frame, float gain, float rampStart, float rampEnd)
    {
        // Exact equality holds once the envelope sits at its target, since Next then returns the
        // same value for both ends.
        if (rampStart == rampEnd)
        {
            // The steady-state tick — skip the per-sample ramp.
            float v = gain * rampStart;
            for (int i = 0; i < mix.Length; i++) mix[i] += frame[i] * v;
            return;
        }
        // Linear ramp over the tick.
        float step = (rampEnd - rampStart) / mix.Length, ramp = rampStart;
        for (int i = 0; i < mix.Length; i++)
        {
            mix[i] += frame[i] * gain * ramp;
            ramp += step;
        }
    }

    public readonly record struct MixSource(float[]? Frame, bool Audible);

    /// <summary>Current timing stats as JSON-serialisable anonymous object (for admin API).</summary>
    public object GetDiagnostics()
    {
        // A copy of the snapshot with the clock's timer measurement added.
        var timing = _clock.Stats.Snapshot() with { HighResolutionTimer = _clock.HighResolution };
        // Only network client sessions are listed; other ports do not appear.
        var sessions = _sessions
            .Select(e => e.Session)
            .OfType<WebRtcClientSession>()
            .Select(s => new
            {
                s.EndpointId,
                s.IsConnected,
                KbpsIn = Math.Round(s.InKbps, 1),
                KbpsOut = Math.Round(s.OutKbps, 1),
                s.InputActive,
                BufferDepth = s.JitterDepth,
                BufferTarget = s.JitterTarget,
                JitterMs = Math.Round(s.JitterStats.JitterMs, 2),
                Stretches = s.JitterStats.Stretched,
                DriftSkips = s.JitterStats.Shrunk,
                PacketsReceived = s.JitterStats.Received,
                FecRecovered = s.JitterStats.FecRecovered,
                PacketsConcealed = s.JitterStats.Concealed,
                PacketsDropped = s.JitterStats.LateDiscarded,
                DriftDropped = s.JitterStats.DriftDropped,
                Duplicates = s.JitterStats.Duplicates,
                Resets = s.JitterStats.Resets,
                s.DecodeErrors
            })
            .ToArray();
        return new { Timing = timing, Sessions = sessions };
    }

    public void Dispose()
    {
        _hiccupTimer?.Dispose();
        _clock.Dispose();
    }
}

/// <summary>
/// Turns the timing statistics into the lines an operator can see — and says nothing at all
/// while the engine keeps up. New incidents are counted up and reported at most once every ten
/// seconds, so a bad spell of several hiccups in a row reads as one line, not a flood. Tested
/// without timers, the clock or sockets: the caller passes the snapshot and the time.
/// </summary>
public sealed class MixerHiccupReporter
{
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(10);

    private long _seenIncidents;
    private DateTime _firstUtc = DateTime.MaxValue;
    private DateTime _lastReportUtc = DateTime.MinValue;
    private long _hiccups, _catchUps, _skipped;
    private double _worstMs;

    /// <returns>The line to log, or null if nothing new needs saying.</returns>
    public string? Check(MixerTimingSnapshot snapshot, DateTime nowUtc)
    {
        // Incidents whose sequence is at or past the count last seen are new, so each one is
        // counted once.
        foreach (var incident in snapshot.Incidents.Where(i => i.Sequence >= _seenIncidents))
        {
            // A catch-up counts only as a catch-up; its lateness does not enter the worst.
            if (incident.SkippedFrames > 0) { _catchUps++; _skipped += incident.SkippedFrames; }
            else { _hiccups++; _worstMs = Math.Max(_worstMs, incident.LatenessMs); }
            if (incident.TimeUtc < _firstUtc) _firstUtc = incident.TimeUtc;
        }
        _seenIncidents = snapshot.IncidentCount;

        if (_hiccups + _catchUps == 0) return null;
        // Within ten seconds of the last line, incidents keep adding up for the next one. The
        // first report is never held back, since the last report starts at MinValue.
        if (nowUtc - _lastReportUtc < MinInterval) return null;

        var summary = Describe(_hiccups, _catchUps, _skipped, _worstMs,
            snapshot.IntervalMs, nowUtc - _firstUtc);
        (_hiccups, _catchUps, _skipped, _worstMs) = (0, 0, 0, 0);
        // Back to MaxValue, so the next incident sets the start of the next span.
        _firstUtc = DateTime.MaxValue;
        _lastReportUtc = nowUtc;
        return summary;
    }

    private static string Describe(long hiccups, long catchUps, long skipped,
        double worstMs, double intervalMs, TimeSpan span)
    {
        // The span runs from this report's first incident to now: 12.4 s reads "in the last 12 s",
        // and under 2 s adds nothing.
        var when = span >= TimeSpan.FromSeconds(2) ? $" in the last {Math.Round(span.TotalSeconds)} s" : "";
        var late = hiccups == 0 ? ""
            : hiccups == 1 ? $"a mix went out {worstMs:F0} ms late"
            : $"{hiccups} mixes went out more than {MixerTimingStats.HiccupThresholdMs:F0} ms late (worst {worstMs:F0} ms)";
        if (catchUps == 0)
            return $"Audio engine hiccup{when}: {late}; listeners may have heard a click.";

        // Audio lost is skipped frames × interval: 3 frames at 20 ms is 60 ms.
        var skippedText = catchUps == 1
            ? $"the mixer fell behind and skipped {Frames(skipped)} ({skipped * intervalMs:F0} ms of audio lost)"
            : $"the mixer fell behind {catchUps} times and skipped {Frames(skipped)} ({skipped * intervalMs:F0} ms of audio lost)";
        return $"Audio engine overloaded{when}: {skippedText}{(late.Length > 0 ? "; " + late : "")}. Check the server's CPU load.";
    }

    private static string Frames(long count) => count == 1 ? "1 frame" : $"{count} frames";
}
