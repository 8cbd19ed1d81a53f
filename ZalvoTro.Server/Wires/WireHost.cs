using ZalvoTro.Media.SoundCards;

namespace ZalvoTro.Server.Wires;

/// <summary>Keeps the desired wire set running: starts new wires, stops removed ones, reports.</summary>
/// <remarks>
/// <para>
/// <b>One thread</b> does the work: <see cref="Apply"/> records the desired set, and the
/// thread brings the sound cards in line with it, retrying while any wire is not running.
/// </para>
/// </remarks>
public sealed class WireHost : IWireHost, IDisposable
{
    /// <summary>How soon an error is retried. A cable back, a driver that was busy - neither raises an event.</summary>
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(3);

    private readonly AudioDeviceHub _hub;
    private readonly ZalvoTroSystem _system;
    private readonly ILogger _logger;

    private readonly Thread _thread;
    /// <summary>
    /// Written by Apply on any thread and read by the worker thread; only the latest set matters.
    /// </summary>
    private volatile IReadOnlyList<WireSpec>? _desired;
    private volatile bool _stopping;
    /// <summary>
    /// Auto-reset: several Set calls before the worker waits wake it once.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);

    /// <summary>
    /// Touched only under lock(_running) by Run and Dispose, or directly by a test that calls
    /// Reconcile without the thread.
    /// </summary>
    private readonly Dictionary<string, Running> _running = new();
    /// <summary>
    /// A copy replaced after each pass, so Diagnostics reads it without taking the lock.
    /// </summary>
    private volatile Running[] _snapshot = Array.Empty<Running>();

    /// <param name="ownThread">False in tests, which call <see cref="Reconcile"/> themselves.</param>
    public WireHost(AudioDeviceHub hub, ZalvoTroSystem system, ILogger logger, bool ownThread = true)
    {
        _hub = hub;
        _system = system;
        _logger = logger;

        // A device coming and going is what a wire without its device is waiting for.
        _hub.Changed += () => _wake.Set();

        // A background thread, so it never keeps the process alive.
        _thread = new Thread(Run) { IsBackground = true, Name = "zalvotro-wires" };
        // In tests there is no host to start the thread - the test calls Reconcile itself.
        if (ownThread) _thread.Start();
    }

    public void Apply(IReadOnlyList<WireSpec> wires)
    {
        // Applying twice before the worker wakes skips the first set; the next pass sees only the
        // latest.
        _desired = wires;
        _wake.Set();
    }

    public IReadOnlyList<AudioDeviceInfo> ListDevices() => _hub.ListDevicesNow();

    public string Problem => _hub.Problem;

    /// <summary>
    /// Reconciles until disposed. A failed pass is logged, and the loop carries on.
    /// </summary>
    private void Run()
    {
        while (!_stopping)
        {
            bool anyError = false;
            lock (_running)
            {
                try
                {
                    Reconcile();
                }
                catch (Exception ex)
                {
                    // A wire's state is whatever it last reported - telling the operator nothing is
                    // telling them green.
                    _logger.LogError(ex, "Wires: the sound cards could not be brought in line with the configuration.");
                    anyError = true;
                }

                // Retry soon while anything is erroring, the pass itself included; otherwise sleep
                // until woken - Apply() or a device change.
                anyError |= _running.Values.Any(r => r.Status?.State != WireState.Running);
            }
            // Waits up to RetryEvery (3 s) while any wire is not running, otherwise until Apply, a
            // device change or Dispose sets _wake.
            _wake.WaitOne(anyError ? RetryEvery : Timeout.InfiniteTimeSpan);
        }
    }

    public void Reconcile()
    {
        var desired = _desired;
        // Before the first Apply there is nothing to bring in line.
        if (desired is null) return;

        // Two specs with the same EndpointId throw here; under Run that is logged as a failed pass
        // and retried.
        var byId = desired.ToDictionary(w => w.EndpointId);

        // Stop what is no longer wanted, or whose devices changed - a changed device is a new
        // open, and the old one must be closed first.
        foreach (var (id, running) in _running.ToList())
        {
            // Any change of input or output restarts the wire. Other changes, such as its name,
            // are taken over in place below.
            if (!byId.TryGetValue(id, out var want)
                || want.Input != running.Spec.Input || want.Output != running.Spec.Output)
            {
                Stop(id, running);
            }
            else
            {
                // Replaced in place so status reports carry the current name.
                running.Spec = want;
            }
        }

        // Start what is missing.
        foreach (var wire in desired.Where(w => !_running.ContainsKey(w.EndpointId)))
        {
            // A wire may have only one end; the missing end gets no tap.
            var input = wire.Input is { } i ? new InputTap(i.DeviceId, i.DeviceName, i.Channel, i.Channels) : null;
            var output = wire.Output is { } o ? new OutputTap(o.DeviceId, o.DeviceName, o.Channel, o.Channels) : null;
            var port = new SoundCardPort(wire.EndpointId, input, output);

            // The taps are registered with the hub before the port is attached to the system.
            if (input is not null) _hub.Add(input);
            if (output is not null) _hub.Add(output);

            _running[wire.EndpointId] = new Running(wire, port);

            _system.AttachMediaSession(wire.EndpointId, port);
        }

        // Push the (possibly new) tap lists in.
        _hub.Sync();

        // Report - only what changed.
        foreach (var (id, running) in _running)
        {
            // Reported only when it differs from the last report, so a steady wire adds nothing to
            // the event log on each retry.
            var status = StatusOf(running.Taps);
            if (status != running.Status)
            {
                running.Status = status;
                _system.OnWireStatus(id, running.Spec.Name, status);
            }
        }

        _snapshot = _running.Values.ToArray();
    }

    private void Stop(string id, Running running)
    {
        _running.Remove(id);
        // Tear the endpoint out before its taps go, so the engine is never handed a port whose
        // ends are already closed.
        _system.DetachMediaSession(running.Port);
        // The taps leave the hub's lists here; the hub gets them at the Sync later in the same
        // pass.
        foreach (var tap in running.Taps) _hub.Remove(tap);

        // Null status: the wire is off, which is not a fault.
        _system.OnWireStatus(id, running.Spec.Name, null);
    }

    /// <summary>What a wire's two endpoints amount to - the worse one.</summary>
    private static WireStatus StatusOf(IEnumerable<SoundCardTap> taps)
    {
        // Materialized, because the checks below enumerate it up to three times.
        var list = taps.ToList();

        // A wire with no taps at all also counts as running.
        if (list.All(t => t.State == TapState.Running)) return new(WireState.Running);

        // Order of precedence: a failed tap outranks a missing device or channel, which outranks
        // still starting.
        if (list.FirstOrDefault(t => t.State == TapState.Failed) is { } bad)
            return new(WireState.Error, bad.Problem);

        if (list.FirstOrDefault(t => t.State is TapState.DeviceMissing or TapState.ChannelMissing) is { } missing)
            return new(WireState.NoDevice, missing.Problem);

        return new(WireState.Starting);
    }

    /// <summary>Live meters for the web client: what each endpoint actually does, measured.</summary>
    public object Diagnostics() => _snapshot.Select(r => new
    {
        endpoint = r.Spec.EndpointId,
        input = Figures(r.Port.Input),
        output = Figures(r.Port.Output),
    }).ToArray();

    private static object? Figures(SoundCardTap? tap) => tap is null ? null : new
    {
        device = tap.DeviceName,
        channel = tap.ChannelText,
        running = tap.State == TapState.Running,
        rateHz = tap.DeviceRate,
        fillMs = Math.Round(tap.AverageFillMs, 1),
        ppm = Math.Round(tap.CorrectionPpm),
        underruns = tap.Underruns,
        overruns = tap.Overruns,
    };

    /// <summary>One running wire: what we opened, and where it stands.</summary>
    private sealed class Running(WireSpec spec, SoundCardPort port)
    {
        public WireSpec Spec { get; set; } = spec;
        public SoundCardPort Port { get; } = port;
        public WireStatus? Status { get; set; }

        /// <summary>
        /// Only the ends the wire has; a missing input or output is left out.
        /// </summary>
        public IEnumerable<SoundCardTap> Taps => new SoundCardTap?[] { Port.Input, Port.Output }
            .OfType<SoundCardTap>();
    }

    public void Dispose()
    {
        _stopping = true;
        _wake.Set();

        // Wait for the thread to actually stop, so a wire never reports anything after the server is gone.
        if (_thread.IsAlive) _thread.Join(2000);

        // A pass still running past the wait ends first: the worker holds the wires while it runs.
        lock (_running)
            foreach (var (id, running) in _running.ToList())
            {
                _running.Remove(id);
                // The endpoint stops carrying before the hub is disposed.
                _system.DetachMediaSession(running.Port);
            }

        // The hub is disposed only after every port is detached, so the mixer never reads a port
        // whose hub is gone.
        _hub.Dispose();
        _wake.Dispose();
    }
}
