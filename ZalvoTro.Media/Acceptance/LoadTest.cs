using System.Diagnostics;
using ZalvoTro.Media;
using Concentus;
using Concentus.Enums;
using Microsoft.Extensions.Logging;
using SIPSorcery.Sys;

namespace ZalvoTro.Media.Acceptance;

/// <summary>
/// How many endpoints can the mixer serve before the packet timing breaks?
/// It connects real clients in steps, keeps every one of them speaking,
/// and measures the mix itself: how long a tick takes, how late it goes
/// off, how much the CPU works. The step that breaks the limit is
/// recorded too — that line is the answer.
/// </summary>
public sealed class LoadTest
{
    /// <summary>
    /// Each step waits Settle and then Measure after its connections, at least 13 seconds.
    /// </summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan Measure = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bounds each client's wait for the connected state; a client that times out is left out of
    /// the step.
    /// </summary>
    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Every connection runs its own ICE gathering, and those loopback
    /// gatherings are what take the time. Eight run at a time, and only
    /// the socket behind a successful connection is kept.
    /// </summary>
    const int ConnectConcurrency = 8;

    readonly MixerEngine _mixer;
    readonly MediaOptions _options;
    readonly PortRange _ports;
    readonly int? _freePorts;
    readonly ILogger _logger;
    readonly List<LoadStep> _steps = [];

    public LoadTest(MixerEngine mixer, MediaOptions options, PortRange ports, int? freePorts, ILogger logger)
    {
        _mixer = mixer;
        _options = options;
        _ports = ports;
        _freePorts = freePorts;
        _logger = logger;
    }

    /// <summary>
    /// The steps measured so far. The list grows while the test runs, so
    /// the page shows every step that has finished.
    /// </summary>
    public IReadOnlyList<LoadStep> Steps
    {
        // A copy taken under the lock, so the caller can enumerate it while steps are being added.
        get { lock (_steps) return _steps.ToList(); }
    }

    /// <summary>
    /// The endpoint count of the step being measured right now — the
    /// authority's stop needs it before the step finishes.
    /// </summary>
    public int Current { get; private set; }

    public async Task<LoadResult> RunAsync(CancellationToken cancellation)
    {
        // Already trimmed to the free ports.
        int[] plan = LoadStep.Steps(_freePorts);
        var clients = new List<LoadClient>();
        // Eight tone streams; client i sends stream i mod 8.
        byte[][][] packets = TonePackets(_options.UploadBitrate);

        // A signalling tick wakes the sender at once, so what every client
        // sends follows the mixer's own tick. The hundred-millisecond wait
        // is only the safety net for a tick that does not come.
        using var tick = new AutoResetEvent(initialState: false);
        // Cleared again in the finally, so the mixer does not keep signalling a disposed event.
        _mixer.SetTickSignal(tick);

        // Every client's next packet, one after another on one thread.
        // The snapshot is swapped with one atomic write: the measurement
        // changes the set while this thread is running.
        using var sending = new CancellationTokenSource();
        // Starts empty, so the sender sends nothing until the first step publishes its clients.
        LoadClient[] snapshot = [];
        var sender = new Thread(() =>
        {
            long tickNumber = 0;
            while (!sending.IsCancellationRequested)
            {
                // A wait that times out loops back to the cancellation check, so the thread
                // notices a stop within 100 ms.
                if (!tick.WaitOne(TimeSpan.FromMilliseconds(100)))
                    continue;
                // Read once per tick, so the whole tick uses one array even if a new one is
                // published meanwhile.
                var clients = Volatile.Read(ref snapshot);
                for (int i = 0; i < clients.Length; i++)
                {
                    // Each stream loops over its 50 frames: tickNumber modulo the stream length.
                    var packet = packets[i % packets.Length];
                    try { clients[i].Send(packet[tickNumber % packet.Length]); }
                    catch (Exception) { } // a packet that does not fit the step is skipped
                }
                // One counter for all clients, so on any tick every client sends the same frame
                // index.
                tickNumber++;
            }
        }) { Name = "zalvotro-test-load", IsBackground = true };
        sender.Start();

        // Set only by cancellation; a failing step ends the loop with it still false.
        bool stopped = false;
        try
        {
            foreach (int endpoints in plan)
            {
                // Set before connecting, so a stop during the connections sees this step's count.
                Current = endpoints;

                // One step of connections, a few at a time: each is its
                // own ICE gathering. The gate bounds how many gatherings
                // run at once; the connections are added to the mixer in
                // order afterwards, so the rate does not change what the
                // mixer is given.
                using var gate = new SemaphoreSlim(ConnectConcurrency);
                // Only the clients this step adds: going from 8 to 16 connects ~load-9 through
                // ~load-16.
                var connecting = Enumerable.Range(clients.Count + 1, endpoints - clients.Count)
                    .Select(async n =>
                    {
                        await gate.WaitAsync(cancellation);
                        try { return await LoadClient.ConnectAsync($"~load-{n}", _options, _ports, _logger, ConnectTimeout, cancellation); }
                        finally { gate.Release(); }
                    }).ToArray();
                // A stop or a failed connection still hands the connected ones on, for the finally below.
                try { await Task.WhenAll(connecting); }
                finally
                {
                    // Connections that return null or fault are dropped, so the step's Connected
                    // falls short and Check fails it.
                    foreach (var client in connecting.Where(t => t.IsCompletedSuccessfully).Select(t => t.Result).OfType<LoadClient>())
                    {
                        clients.Add(client);
                        _mixer.AddSession(client.Session);
                    }
                }
                // The routing covers every client so far and is replaced before the sender sees
                // the new clients.
                _mixer.SetTestRouting(AllToAll(clients));
                // A new array for every step, because the sender may still be reading the old one.
                Volatile.Write(ref snapshot, clients.ToArray());

                // The new connections only finish gathering candidates; the
                // handshake runs after the test has asked for its answer. The
                // step is given these seconds before it is measured, so it
                // does not measure the handshakes as well as the mix.
                await Task.Delay(Settle, cancellation);

                // endpoints is the step's target; clients.Count is how many actually connected.
                var step = await MeasureAsync(endpoints, clients, cancellation);
                lock (_steps) _steps.Add(step);
                _logger.LogInformation(
                    "Test: {Endpoints} clients, mix {Mix:0.0} ms (99%), CPU {Cpu:0}%: {Verdict}.",
                    endpoints, step.MixP99Ms, step.CpuPercent, step.Problem ?? "safe");
                // The first failing step ends the ladder and stays in the list as the breaking
                // point.
                if (step.Problem != null)
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Steps finished before the stop are kept and reported.
            stopped = true;
        }
        finally
        {
            Current = 0;
            sending.Cancel();
            // The join gives up after one second. The thread is a background thread, so it cannot
            // keep the process alive.
            sender.Join(TimeSpan.FromSeconds(1));
            _mixer.SetTickSignal(null);
            // Teardown order: the sender stops, the tick signal, routing and probe are cleared,
            // and the sessions leave the mixer before the clients close.
            _mixer.SetTestRouting(RoutingTable.Empty);
            _mixer.DetachProbe();
            _mixer.RemoveSessions(clients.Select(c => c.Session).ToList());
            foreach (var client in clients)
                client.Dispose();
        }

        // Read from the copy, so it includes the step that failed.
        var measured = Steps;
        // Ports count as the limit only when the host cut rungs and every kept rung was measured.
        return LoadResult.From(
            measured,
            plan.Length < LoadStep.Plan.Length && measured.Count == plan.Length,
            stopped);
    }

    /// <summary>
    /// One measurement window: everything that happens during it — ticks,
    /// lateness, hiccups, packets delivered, losses concealed — and the CPU
    /// present while it was happening.
    /// </summary>
    async Task<LoadStep> MeasureAsync(int endpoints, List<LoadClient> clients, CancellationToken cancellation)
    {
        // Room for every tick of the window plus 100 spare: 10 s of 20 ms frames is 500, so 600.
        var tick = new TickProbe((int)(Measure.TotalMilliseconds / AudioConstants.FrameDurationMs) + 100);
        _mixer.AttachProbe(tick);

        using var process = Process.GetCurrentProcess();
        var cpu = process.TotalProcessorTime;
        var clock = Stopwatch.StartNew();
        // Baselines are taken before the window, so only traffic inside it counts.
        long received = clients.Sum(c => c.Received);
        var (frames, concealed) = (clients.Sum(c => c.Session.JitterStats.Received), clients.Sum(c => c.Session.JitterStats.Concealed));
        try
        {
            await Task.Delay(Measure, cancellation);
        }
        finally
        {
            // Detached even when cancelled, so the mixer never keeps the probe of a finished step.
            _mixer.DetachProbe();
        }
        long deliveredDelta = clients.Sum(c => c.Received) - received;
        var (framesEnd, concealedEnd) = (clients.Sum(c => c.Session.JitterStats.Received), clients.Sum(c => c.Session.JitterStats.Concealed));

        double seconds = clock.Elapsed.TotalSeconds;
        process.Refresh();
        // CPU as a share of all cores. Example: 4 s of CPU time in 10 s on 8 cores is 5%.
        double percent = (process.TotalProcessorTime - cpu).TotalSeconds / seconds / Environment.ProcessorCount * 100;
        // Each client should receive one packet per tick, skipped frames included. Example: 16
        // clients over 500 ticks expect 8000.
        long expected = clients.Count * (tick.Ticks + tick.SkippedFrames);
        long concealedDelta = concealedEnd - concealed, framesDelta = framesEnd - frames;
        // The base for the concealed share: every frame the jitter buffers received or concealed.
        // Example: 20 concealed of 2000 is 1%.
        long lost = concealedDelta + framesDelta;

        // Delivery is capped at 100%. An expectation of zero, or no frames at all, reports 0
        // instead of dividing.
        var step = new LoadStep
        {
            Endpoints = endpoints,
            Connected = clients.Count,
            Seconds = Math.Round(seconds, 1),
            CpuPercent = Math.Round(percent, 1),
            Ticks = tick.Ticks,
            MixAverageMs = Math.Round(tick.AverageMixMs, 2),
            MixP99Ms = Math.Round(tick.MixPercentileMs(0.99), 2),
            MixMaxMs = Math.Round(tick.MaxMixMs, 2),
            LateTicks = tick.LateTicks,
            Hiccups = tick.Hiccups,
            SkippedFrames = tick.SkippedFrames,
            DeliveredPercent = expected == 0 ? 0 : Math.Round(Math.Min(100.0, 100.0 * deliveredDelta / expected), 2),
            ConcealedPercent = lost == 0 ? 0 : Math.Round(100.0 * concealedDelta / lost, 2),
        };
        // The verdict is computed from the finished record, so Check sees the rounded values.
        return step with { Problem = LoadStep.Check(step) };
    }

    /// <summary>
    /// Everyone hears everybody else: the densest case the mixer can be given,
    /// and every connection's own mix however many endpoints there are.
    /// </summary>
    static RoutingTable AllToAll(List<LoadClient> clients)
    {
        string[] ids = clients.Select(c => c.Session.EndpointId).ToArray();
        // Every client hears every other at gain 1: n clients give n × (n − 1) routes, 240 for 16
        // clients.
        var routes = ids.ToDictionary(
            id => id,
            id => ids.Where(other => other != id)
                .Select(other => new RouteEntry(other, 1f, Priority: false, DucksFeeds: true, Ducked: false))
                .ToArray());
        return new RoutingTable(routes);
    }

    /// <summary>
    /// One stretch of voice per tone, encoded once and sent forever: measuring
    /// the mix is not what measuring the codec costs. With the upload's own
    /// bitrate, the packets are what the mixer is asked to serve.
    /// </summary>
    static byte[][][] TonePackets(int bitrate)
    {
        // Fifty frames per tone, about one second at 20 ms, then repeated.
        const int frames = 50;
        return [.. new[] { 220, 277, 330, 392, 440, 523, 587, 659 }.Select(frequency =>
        {
            using var encoder = OpusCodecFactory.CreateEncoder(AudioConstants.SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
            encoder.Bitrate = bitrate;
            var samples = new short[AudioConstants.SamplesPerFrame];
            var packet = new byte[AudioConstants.MaxOpusPacketSize];
            var packets = new byte[frames][];
            for (int frame = 0; frame < frames; frame++)
            {
                for (int i = 0; i < samples.Length; i++)
                {
                    // The sample index runs on across frames, so the sine continues from one frame
                    // into the next.
                    int sample = frame * AudioConstants.SamplesPerFrame + i;
                    // A tenth of full scale, so the peaks sit near ±3276.
                    samples[i] = (short)(Math.Sin(2 * Math.PI * frequency * sample / AudioConstants.SampleRate) * 0.1 * short.MaxValue);
                }
                int size = encoder.Encode(samples, AudioConstants.SamplesPerFrame, packet, packet.Length);
                // Copied out, because the encode buffer is reused for the next frame.
                packets[frame] = packet[..size];
            }
            return packets;
        })];
    }
}

/// <summary>
/// What the test produced: the steps measured, how far the endpoints
/// could be served, and why it stopped. <see cref="Limit"/> is one of
/// <c>"plan"</c>, <c>"ports"</c>, <c>"failed"</c> or <c>"stopped"</c>.
/// </summary>
public sealed record LoadResult(IReadOnlyList<LoadStep> Steps, int SafeEndpoints, string Limit)
{
    public static LoadResult From(IReadOnlyList<LoadStep> steps, bool portsLimited, bool stopped)
    {
        // The safe count comes from the last step before the first failure; it is 0 when the first
        // step fails or no step ran.
        int safe = steps.TakeWhile(s => s.Problem is null).Select(s => s.Endpoints).LastOrDefault();
        // Precedence: a stop outranks a failure, and a failure outranks a port limit.
        string limit =
            stopped ? "stopped" :
            steps.Any(s => s.Problem is not null) ? "failed" :
            portsLimited ? "ports" :
            "plan";
        return new(steps, safe, limit);
    }
}
