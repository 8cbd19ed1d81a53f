/*
 * Coordinates a live intercom: it holds the configuration, the state of every key, the browser
 * connections, wires and clip players, and turns them into a mixer routing table. Almost every
 * public method takes `_lock` and changes state, then calls RecomputeLocked. RecomputeLocked
 * computes routing, remembers reply targets, logs talk starts and stops, plays release tones,
 * hands the table to the mixer and pushes per-endpoint state to each registered client.
 * Configuration edits all pass through Mutate. Mutate edits the live config in place, validates
 * and saves it, or reloads it from the repository on failure, then moves runtime state such as key
 * latches, talk timing, mutes and players onto the new layout. Timers drive the silent-talk sweep
 * every 5 s, reconnect grace, a deferred save of level changes and the end of clip playback. Each
 * timer callback re-takes `_lock`.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using ZalvoTro.Core;
using ZalvoTro.Media;
using ZalvoTro.Media.Players;
using ZalvoTro.Server.Players;
using ZalvoTro.Server.Signaling;
using ZalvoTro.Server.Wires;
using Microsoft.Extensions.Logging;
using SIPSorcery.Sys;

namespace ZalvoTro.Server;

public sealed class ZalvoTroSystem
{
    /// <summary>
    /// Lockout applied to an endpoint and address pair after MaxPinFailures counted attempts. The
    /// refusal text in RegisterClient says "1 minute" literally, so changing this value needs that
    /// text changed too.
    /// </summary>
    private static readonly TimeSpan PinLockout = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Started in the constructor; fires CheckSilentTalks every 5 s, first after 5 s.
    /// </summary>
    private Timer? _silentTalkTimer;

    /// <summary>
    /// One registered browser connection. Push sends signaling messages to it, and Close ends it.
    /// Resume is the token a reconnecting client must repeat to take over this registration.
    /// </summary>
    private sealed class ClientRegistration
    {
        public required Action<SignalingMessage> Push;
        public required Action Close;

        public string? Resume;
    }

    /// <summary>
    /// A clip being played on a player. EndsUtc gives the remaining time shown to clients.
    /// ClipEnded compares the instance by reference, so a timer left over from an earlier play
    /// cannot end a newer one.
    /// </summary>
    private sealed class Playing
    {
        public required DateTime EndsUtc { get; init; }
        public Timer? Timer { get; set; }
    }

    /// <summary>
    /// Stores the downlink quality reported by the client. Non-finite values are dropped. Loss is
    /// clamped to 0–100 % and jitter to 0–10000 ms. The report is stamped with the current time so
    /// QualityOf can ignore it once it is stale.
    /// </summary>
    public void OnClientQuality(string endpointId, double lossPct, double jitterMs)
    {
        if (!double.IsFinite(lossPct) || !double.IsFinite(jitterMs)) return;
        _clientQuality[endpointId] = (LinkQuality.Of(Math.Clamp(lossPct, 0, 100), Math.Clamp(jitterMs, 0, 10000)), DateTime.UtcNow);
    }

    /// <summary>
    /// Up is the quality measured on the server side, taken from the last levels of the media
    /// session. Down is the client's own report, used only when it is less than 10 s old; otherwise
    /// it is null.
    /// </summary>
    private (LinkQuality? Up, LinkQuality? Down) QualityOf(string endpointId)
    {
        LinkQuality? up = _lastLevels.TryGetValue(endpointId, out var l) ? l.Quality : null;
        LinkQuality? down = _clientQuality.TryGetValue(endpointId, out var d) && DateTime.UtcNow - d.at < TimeSpan.FromSeconds(10) ? d.quality : null;
        return (up, down);
    }

    /// <summary>
    /// Releases latched talk keys that have been open and silent for at least SilentTalkMinutes,
    /// and returns how many were released. A setting of 0 or less turns this off. `now` is on the
    /// `_timebase` scale. Example with a 5 min limit: a talk started at 2 min, checked at 8 min,
    /// has talked for 6 min. With 3 min of silence it stays; with 5 min of silence it is released.
    /// When silenceOf gives null, the talk duration stands in for the silence.
    /// </summary>
    public int ReleaseSilentTalks(Func<string, TimeSpan?> silenceOf, TimeSpan? now = null)
    {
        lock (_lock)
        {
            var minutes = _config.Settings.SilentTalkMinutes;
            if (minutes <= 0) return 0;
            var limit = TimeSpan.FromMinutes(minutes);
            var at = now ?? _timebase.Elapsed;
            // Only keys that the key engine reports as latched are considered, so a held key is
            // never released by this sweep.
            var stale = _talkStarted.Where(t => _keys.IsLatched(t.Key.Endpoint, t.Key.Key))
                .Where(t =>
                {
                    var talked = at - t.Value;
                    var silence = silenceOf(t.Key.Endpoint) ?? talked;
                    return talked >= limit && silence >= limit;
                })
                .Select(t => t.Key).ToList();
            foreach (var (endpointId, keyIndex) in stale)
            {
                // The targets are described before the release, while the key is still in place,
                // so that the event and the notice can name them.
                var description = DescribeTalk(endpointId, keyIndex);
                _keys.Release(endpointId, keyIndex);
                Events.Record("talk", $"{NameOf(endpointId)}'s talk to {description} released after {minutes} min of silence", endpointId);
                if (_clients.TryGetValue(endpointId, out var c))
                    c.Push(new NoticeMessage($"Your talk to {description} was released after {minutes} minutes of silence."));
            }
            // All releases share a single recompute, which also pushes the new states.
            if (stale.Count > 0) RecomputeLocked();
            return stale.Count;
        }
    }

    /// <summary>
    /// Computed once in the constructor from the base media options.
    /// </summary>
    public PortRange RtpPortRange { get; }

    public EventLog Events { get; }

    public string? ConfigProblem { get; }

    /// <summary>
    /// Volatile because the property is set without `_lock`, while GetLiveState reads it under the
    /// lock.
    /// </summary>
    private volatile string? _licenseProblem;
    public string? LicenseProblem
    {
        get => _licenseProblem;
        set => _licenseProblem = value;
    }

    /// <summary>
    /// Shown as "yyyy-MM-dd HH:mm" text in GetLiveState; null leaves that field empty.
    /// </summary>
    public DateTime? LicenseGraceUntil { get; set; }

    /// <summary>
    /// When false, Mutate refuses any change that adds a player, PlayKeyLocked refuses to start
    /// clips and AddClip refuses uploads.
    /// </summary>
    public bool PlayersLicensed { get; set; } = true;

    /// <summary>
    /// When false, RegisterClient refuses every connection that arrives with an internet address.
    /// </summary>
    public bool InternetLicensed { get; set; } = true;

    /// <summary>
    /// How long the latched keys of a client that lost its connection are kept. Zero or less makes
    /// a lost connection release all of its keys at once.
    /// </summary>
    public TimeSpan ReconnectGrace { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// At most one pending grace timer per endpoint. RegisterClient removes the timer when the
    /// client comes back, and GraceEnded removes it when it fires.
    /// </summary>
    private readonly Dictionary<string, Timer> _graces = new();

    private readonly ZalvoTro.Core.IConfigRepository _repository;
    private readonly MixerEngine _mixer;
    private readonly MediaOptions _baseMediaOptions;
    private readonly ILogger<ZalvoTroSystem> _logger;
    /// <summary>
    /// Guards the configuration and nearly all runtime state. Monitor locks are reentrant, so
    /// PressKey and ToggleMuted can call other locking methods while they hold it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Edited in place by Mutate, OnVolume and OnInputGain. After a failed mutation it is replaced
    /// by a fresh load from the repository.
    /// </summary>
    private ZalvoTroConfig _config;
    private readonly IPresetStore? _presets;

    /// <summary>
    /// The fifth counted attempt starts the lockout and resets the count to zero.
    /// </summary>
    private const int MaxPinFailures = 5;
    /// <summary>
    /// Concurrent because OnClientQuality writes it without `_lock`.
    /// </summary>
    private readonly ConcurrentDictionary<string, (LinkQuality quality, DateTime at)> _clientQuality = new();
    /// <summary>
    /// Start time, on `_timebase`, of each talk key currently active; used only by the silent-talk
    /// sweep.
    /// </summary>
    private readonly Dictionary<(string Endpoint, int Key), TimeSpan> _talkStarted = new();

    private IWireHost? _wires;
    private readonly Dictionary<string, WireStatus> _wireStatus = new();
    private Func<object>? _wireDiagnostics;
    /// <summary>
    /// A monotonic clock for key timing and talk durations, independent of changes to the wall
    /// clock.
    /// </summary>
    private readonly Stopwatch _timebase = Stopwatch.StartNew();
    private readonly KeyEngine _keys = new();
    /// <summary>
    /// Maps each listener to the last talker that reached it directly, which is what a reply key
    /// answers. RecomputeLocked fills it, and each successful Mutate clears it.
    /// </summary>
    private readonly Dictionary<string, string> _replyTargets = new();
    private readonly Dictionary<string, ClientRegistration> _clients = new();
    /// <summary>
    /// Copy-on-write view of `_clients`, replaced after each change. The level callback in
    /// AttachMediaSession reads it without taking `_lock`.
    /// </summary>
    private volatile Dictionary<string, ClientRegistration> _clientsSnapshot = new();

    /// <summary>
    /// Concurrent because the mixer's level callback writes it outside `_lock`.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionLevels> _lastLevels = new();

    /// <summary>
    /// Routing of an empty configuration, so `_lastRouting` is never null before the constructor
    /// computes the real one.
    /// </summary>
    private RoutingState _lastRouting = RoutingEngine.Compute(new ZalvoTroConfig(), new KeyEngine(), new Dictionary<string, string>(), null);
    /// <summary>
    /// Talk keys that were active in the last routing; LogTalkEdges diffs against it to find starts
    /// and stops.
    /// </summary>
    private HashSet<(string Endpoint, int Key)> _activeTalk = new();
    /// <summary>
    /// Keyed by endpoint and client address. Failures counts attempts since the last success or
    /// lockout, and LockedUntil is when the lockout ends.
    /// </summary>
    private readonly Dictionary<(string Endpoint, string Address), (int Failures, DateTime LockedUntil)> _pinFailures = new();
    /// <summary>
    /// Allows at most two PIN hash verifications to run at once.
    /// </summary>
    private readonly SemaphoreSlim _pinChecks = new(2, 2);

    /// <summary>
    /// Order matters here. The event log exists before the mixer incident hook that writes to it,
    /// the configuration is loaded before the first routing is computed, and the silent-talk timer
    /// starts last.
    /// </summary>
    public ZalvoTroSystem(ZalvoTro.Core.IConfigRepository repository, MixerEngine mixer, MediaOptions baseMediaOptions,
        ILogger<ZalvoTroSystem> logger, IPresetStore? presets = null, EventLog? events = null)
    {
        _presets = presets;
        Events = events ?? new EventLog(null, 5000);
        _repository = repository;
        _mixer = mixer;
        _mixer.Incident += message => Events.Record("engine", message);
        _baseMediaOptions = baseMediaOptions;
        _logger = logger;
        RtpPortRange = WebRtcClientSession.CreatePortRange(baseMediaOptions);
        _config = repository.Load();
        // Only the JSON repository reports a load problem. The problem is kept in ConfigProblem,
        // so GetLiveState can show it, as well as being logged.
        if (repository is JsonConfigRepository json && json.LoadProblem is { } problem)
        {
            ConfigProblem = problem;
            _logger.LogError("{Problem}", problem);
            Events.Record("config", problem);
        }
        // Sends the loaded routing and ducking settings to the mixer before any client connects.
        RecomputeLocked();
        _silentTalkTimer = new Timer(CheckSilentTalks, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Works in two locked phases around the slow hash check. The first phase checks the endpoint
    /// kind, the license, whether a PIN is required and whether the address is locked out, and
    /// counts the attempt. The PIN is then verified outside the lock. The second phase re-reads the
    /// endpoint, clears the counter on success, handles an existing connection and any grace timer,
    /// stores the registration and pushes states to the other clients.
    /// </summary>
    public RegisterResult RegisterClient(string endpointId, Action<SignalingMessage> push, Action close, out EndpointConfig? endpoint,
        string? pin = null, string? internetAddress = null, string? clientAddress = null, string? resume = null)
    {
        // The client address is preferred over the internet address. When both are null, every
        // attempt for the endpoint shares the counter under the empty address.
        var pinKey = PinKey(endpointId, clientAddress, internetAddress);
        string? hash;
        lock (_lock)
        {
            endpoint = _config.FindEndpoint(endpointId);
            if (endpoint is null) return RegisterResult.UnknownEndpoint;
            if (endpoint.Kind == EndpointKind.Wire) return RegisterResult.WireEndpoint;
            if (endpoint.Kind == EndpointKind.Player) return RegisterResult.PlayerEndpoint;
            if (internetAddress is not null && !InternetLicensed)
            {
                Events.Record("connection", $"Refused {endpoint.Name} from the internet ({internetAddress}): the license does not include internet use", endpointId);
                return RegisterResult.NoInternetUse;
            }
            hash = endpoint.PinHash;
            // A feed must always have a PIN; without one it is refused.
            if (hash is null && endpoint.IsFeed)
                return RegisterResult.FeedWithoutPin;
            // A role without a PIN can only be used from the local network.
            if (hash is null && internetAddress is not null)
            {
                Events.Record("connection", $"Refused {endpoint.Name} from the internet ({internetAddress}): the role has no PIN", endpointId);
                return RegisterResult.PinRequiredOnInternet;
            }
            if (hash is not null)
            {
                var now = DateTime.UtcNow;
                // A missing entry reads as (0, default DateTime), which is never in the future, so
                // the address is not locked.
                _pinFailures.TryGetValue(pinKey, out var failures);
                if (failures.LockedUntil > now) return RegisterResult.PinLocked;
                // An empty PIN only asks for one and is not counted as an attempt.
                if (string.IsNullOrEmpty(pin)) return RegisterResult.PinRequired;
                // The attempt is counted as a failure before verification, under the lock, so
                // parallel guesses each use up a try. Example: 4 earlier failures make this the
                // 5th, which stores (0, now + 1 min). A correct PIN later removes the entry.
                var count = failures.Failures + 1;
                _pinFailures[pinKey] = count >= MaxPinFailures ? (0, now + PinLockout) : (count, default);
            }
        }

        var valid = true;
        if (hash is not null)
        {
            // Blocks the calling thread until one of the two verification slots is free.
            _pinChecks.Wait();
            // The PIN is non-null here because the first phase returned when a hash existed and
            // the PIN was empty.
            try { valid = PinHasher.Verify(pin!, hash); }
            finally { _pinChecks.Release(); }
        }

        lock (_lock)
        {
            // Looked up again because the configuration may have changed while the hash was
            // verified.
            endpoint = _config.FindEndpoint(endpointId);
            if (endpoint is null) return RegisterResult.UnknownEndpoint;
            if (!valid)
            {
                // True when this attempt or a parallel one has just started the lockout.
                var locked = _pinFailures.TryGetValue(pinKey, out var failures) && failures.LockedUntil > DateTime.UtcNow;
                Events.Record("connection", "Wrong PIN for " + endpoint.Name + (pinKey.Address.Length > 0 ? " from " + pinKey.Address : "")
                    + (locked ? " (locked there for 1 minute)" : ""), endpointId);
                return RegisterResult.PinInvalid;
            }
            _pinFailures.Remove(pinKey);

            var replaced = false;
            if (_clients.TryGetValue(endpointId, out var existing))
            {
                // A second connection only replaces the first when it presents the same non-null
                // resume token. Otherwise it is refused, and the first connection keeps its keys.
                if (resume is null || existing.Resume != resume) return RegisterResult.AlreadyConnected;
                _clients.Remove(endpointId);
                existing.Close();
                replaced = true;
            }
            // Returning within the grace period cancels the timer, so the latched keys survive.
            // `graced` only chooses the event text.
            var graced = _graces.Remove(endpointId, out var grace);
            grace?.Dispose();
            _clients[endpointId] = new ClientRegistration { Push = push, Close = close, Resume = resume };
            _clientsSnapshot = new Dictionary<string, ClientRegistration>(_clients);
            // Every other client gets fresh state, since presence counts may have changed. The new
            // client itself is left out.
            PushStatesLocked(endpointId);
            Events.Record("connection",
                (replaced || graced ? NameOf(endpointId) + " reconnected; its latched keys stay" : NameOf(endpointId) + " connected")
                + (internetAddress is null ? "" : " from the internet (" + internetAddress + ")"), endpointId);
            return RegisterResult.Ok;
        }
    }

    private static (string Endpoint, string Address) PinKey(string endpointId, string? clientAddress, string? internetAddress)
        => (endpointId, clientAddress ?? internetAddress ?? "");

    /// <summary>
    /// Returns attempts left before lockout, or 0 and the lockout seconds rounded up. Example: 2
    /// failures give (3, 0); 30.2 s of lockout left gives (0, 31).
    /// </summary>
    public (int Remaining, int LockedSeconds) PinAttempts(string endpointId, string? clientAddress, string? internetAddress = null)
    {
        lock (_lock)
        {
            _pinFailures.TryGetValue(PinKey(endpointId, clientAddress, internetAddress), out var failures);
            var locked = failures.LockedUntil - DateTime.UtcNow;
            return locked > TimeSpan.Zero
                ? (0, (int)Math.Ceiling(locked.TotalSeconds))
                : (MaxPinFailures - failures.Failures, 0);
        }
    }

    /// <summary>
    /// When push is given, only the registration holding that exact delegate is removed. A closing
    /// old connection therefore cannot remove a client that replaced it through a resume token.
    /// </summary>
    public void UnregisterClient(string endpointId, Action<SignalingMessage>? push = null, bool connectionLost = false)
    {
        lock (_lock)
        {
            if (!_clients.TryGetValue(endpointId, out var client) || push is not null && client.Push != push) return;
            _clients.Remove(endpointId);
            _clientsSnapshot = new Dictionary<string, ClientRegistration>(_clients);
            _lastLevels.TryRemove(endpointId, out _);
            _clientQuality.TryRemove(endpointId, out _);
            // Drops this endpoint's call-throttle entries so its next call is not suppressed.
            _lastCall.Keys.Where(k => k.Item1 == endpointId).ToList().ForEach(k => _lastCall.Remove(k));

            bool released;
            // On a lost connection with a grace period, only held keys are released and latched
            // keys wait for the timer. An older timer for the same endpoint is disposed before the
            // new one is set.
            if (connectionLost && ReconnectGrace > TimeSpan.Zero)
            {
                Events.Record("connection", $"{NameOf(endpointId)} lost its connection; latched keys kept for {ReconnectGrace.TotalSeconds:0} s", endpointId);
                released = _keys.ReleaseHeld(endpointId);
                _graces.Remove(endpointId, out var old);
                old?.Dispose();
                _graces[endpointId] = new Timer(_ => GraceEnded(endpointId), null, ReconnectGrace, Timeout.InfiniteTimeSpan);
            }
            else
            {
                Events.Record("connection", NameOf(endpointId) + " disconnected", endpointId);
                released = _keys.ReleaseAll(endpointId);
            }
            // RecomputeLocked already pushes states; without a key change, the other clients still
            // need a push for presence.
            if (released)
            {
                RecomputeLocked();
                return;
            }
            PushStatesLocked();
        }
    }

    /// <summary>
    /// Runs on a timer thread. It does nothing when RegisterClient has already removed the entry,
    /// or when a client is registered for the endpoint again.
    /// </summary>
    private void GraceEnded(string endpointId)
    {
        lock (_lock)
        {
            if (!_graces.Remove(endpointId, out var timer)) return;
            timer.Dispose();
            if (_clients.ContainsKey(endpointId)) return;
            if (_keys.ReleaseAll(endpointId))
            {
                Events.Record("connection", $"{NameOf(endpointId)} did not come back in {ReconnectGrace.TotalSeconds:0} s; its keys were released", endpointId);
                RecomputeLocked();
            }
        }
    }

    /// <summary>
    /// Port range and expected loss come from the base options. The codec and jitter values come
    /// from the current settings, so sessions created after a settings change use the new values.
    /// </summary>
    public MediaOptions BuildMediaOptions()
    {
        lock (_lock)
            return new MediaOptions
            {
                RtpPortStart = _baseMediaOptions.RtpPortStart,
                RtpPortEnd = _baseMediaOptions.RtpPortEnd,
                ExpectedPacketLossPercent = _baseMediaOptions.ExpectedPacketLossPercent,
                OpusComplexity = _config.Settings.OpusComplexity,
                JitterTargetDepth = _config.Settings.JitterTargetDepth,
                JitterMaxDepth = _config.Settings.JitterMaxDepth,
                JitterAdaptive = _config.Settings.JitterAdaptive,
                OpusBitrate = _config.Settings.OpusBitrate,
                UploadBitrate = _config.Settings.UploadBitrate,
            };
    }

    public bool IsMuted(string endpointId)
    {
        lock (_lock) return _muted.Contains(endpointId);
    }

    /// <summary>
    /// Sends an incoming-call notice to each connected recipient of a talk-capable key. A second
    /// call on the same key within 1 s is dropped and still reports success.
    /// </summary>
    public ApiError? OnCall(string endpointId, int keyIndex)
    {
        lock (_lock)
        {
            var endpoint = _config.FindEndpoint(endpointId);
            var key = endpoint?.Keys.FirstOrDefault(k => k.Index == keyIndex);
            if (endpoint is null || key is null)
                return ApiError.NotFound($"Role '{endpointId}' has no key {keyIndex + 1} (index {keyIndex}).");
            if (!KeyRights.CanTalk(key))
                return ApiError.Conflict($"Key {keyIndex + 1} of '{endpoint.Name}' is not allowed to talk, so it cannot call.");
            var now = DateTime.UtcNow;
            if (_lastCall.TryGetValue((endpointId, keyIndex), out var last) && now - last < TimeSpan.FromSeconds(1))
                return null;
            _lastCall[(endpointId, keyIndex)] = now;

            // A negative ListenerKeyIndex from the resolver is sent as null, meaning the call does
            // not arrive on a specific key.
            var recipients = RoutingEngine.ResolveCall(_config, endpointId, keyIndex, _replyTargets);
            foreach (var r in recipients)
                if (_clients.TryGetValue(r.ListenerId, out var c))
                    c.Push(new IncomingCallMessage(endpoint.Id, endpoint.Name,
                        r.ListenerKeyIndex >= 0 ? r.ListenerKeyIndex : null));
            if (recipients.Count > 0)
                Events.Record("call", $"{endpoint.Name} called {string.Join(", ", recipients.Select(r => NameOf(r.ListenerId)))}", endpointId);
            return null;
        }
    }

    /// <summary>
    /// Flips the listen latch of a listen-capable key and re-routes.
    /// </summary>
    public ApiError? OnListenToggle(string endpointId, int keyIndex)
    {
        lock (_lock)
        {
            var endpoint = _config.FindEndpoint(endpointId);
            var key = endpoint?.Keys.FirstOrDefault(k => k.Index == keyIndex);
            if (endpoint is null || key is null)
                return ApiError.NotFound($"Role '{endpointId}' has no key {keyIndex + 1} (index {keyIndex}).");
            if (!KeyRights.CanListen(key))
                return ApiError.Conflict($"Key {keyIndex + 1} of '{endpoint.Name}' is not allowed to listen.");
            _keys.ToggleListen(endpointId, keyIndex);
            RecomputeLocked();
            return null;
        }
    }

    /// <summary>
    /// A null keyIndex sets the endpoint's master gain; otherwise it sets that key's listen gain.
    /// The linear gain is clamped between 0 and GainMaxDb converted by Levels.ToLinear. Unknown
    /// endpoints or keys are ignored.
    /// </summary>
    public void OnVolume(string endpointId, int? keyIndex, float gain)
    {
        lock (_lock)
        {
            var endpoint = _config.FindEndpoint(endpointId);
            if (endpoint is null) return;
            gain = Math.Clamp(gain, 0f, Levels.ToLinear(_config.Settings.GainMaxDb));
            if (keyIndex is null)
            {
                endpoint.MasterGain = gain;
            }
            else
            {
                var key = endpoint.Keys.FirstOrDefault(k => k.Index == keyIndex);
                if (key is null) return;
                key.ListenGain = gain;
            }
            // A one-shot timer saves after 1 s. `??=` makes further changes inside that window
            // share the same timer and the same save.
            _pendingSave ??= new Timer(_ => SavePending(), null, TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
            RecomputeLocked();
        }
    }

    /// <summary>
    /// Only for feeds; non-finite values are ignored. The gain is clamped to the configured dB
    /// range and sent straight to the mixer's input processing, with no re-route; saving is
    /// deferred as in OnVolume.
    /// </summary>
    public void OnInputGain(string endpointId, float gainDb)
    {
        lock (_lock)
        {
            var endpoint = _config.FindEndpoint(endpointId);
            if (endpoint is null || !endpoint.IsFeed || !float.IsFinite(gainDb)) return;
            var settings = _config.Settings;
            endpoint.InputGainDb = Math.Clamp(gainDb, settings.GainMinDb, settings.GainMaxDb);
            _mixer.SetInputProcessing(endpoint.Id, endpoint.InputGainDb, endpoint.GateThresholdDb,
                Levels.SpeechThresholdDb(settings, endpoint), Levels.AutoGain(settings, endpoint));
            _pendingSave ??= new Timer(_ => SavePending(), null, TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
        }
    }

    private void SavePending()
    {
        lock (_lock) SavePendingLocked();
    }

    /// <summary>
    /// The timer is cleared before saving, so the next level change opens a new window. A failed
    /// save is only logged, and the change stays in memory.
    /// </summary>
    private void SavePendingLocked()
    {
        if (_pendingSave is null) return;
        _pendingSave.Dispose();
        _pendingSave = null;
        try { _repository.Save(_config); }
        catch (Exception ex) { _logger.LogError(ex, "A level change could not be saved."); }
    }

    public bool IsConnected(string endpointId)
    {
        lock (_lock) return _clients.ContainsKey(endpointId);
    }

    public bool HasKey(string endpointId, int keyIndex)
    {
        lock (_lock)
        {
            var endpoint = _config.FindEndpoint(endpointId);
            return endpoint?.Keys.Any(k => k.Index == keyIndex) == true;
        }
    }

    /// <summary>
    /// Returns the live instance that Mutate edits in place, not a copy.
    /// </summary>
    public ZalvoTroConfig GetConfigSnapshot()
    {
        lock (_lock) return _config;
    }

    public System.Text.Json.Nodes.JsonNode GetServerView()
    {
        lock (_lock) return ConfigView.ForServer(_config);
    }

    /// <summary>
    /// Creates or updates an endpoint inside Mutate. A new endpoint starts without a PIN, which
    /// only SetPin sets, and a new player starts without clips, which only AddClip adds. An update
    /// copies the listed fields; the id, kind, keys and PIN are not taken from the posted endpoint.
    /// Player recordings can only be renamed, re-gained or dropped. Afterwards, play keys and fixed
    /// routes that point at clips this endpoint no longer has are removed.
    /// </summary>
    public ApiError? UpsertEndpoint(EndpointConfig endpoint, bool createOnly = false)
        => Mutate(config =>
        {
            var existing = config.FindEndpoint(endpoint.Id);
            if (existing is not null && createOnly)
                throw new ApiErrorException(ApiError.Conflict($"The id '{endpoint.Id}' is already in use."));
            if (existing is not null && existing.Kind != endpoint.Kind)
                throw new ApiErrorException(ApiError.Conflict(
                    $"'{endpoint.Id}' is a {KindName(existing).ToLowerInvariant()}, not a {KindName(endpoint).ToLowerInvariant()}."));
            // A wire keeps the type it was created with.
            if (existing?.Wire is not null && endpoint.Wire is not null && existing.Wire.Type != endpoint.Wire.Type)
                throw new ApiErrorException(ApiError.Conflict(
                    $"'{endpoint.Id}' is a {existing.Wire.Type} wire; a wire keeps its type (add a new one instead)."));
            if (existing is null)
            {
                CheckNewEndpointId(config, endpoint.Id, null);
                endpoint.PinHash = null;
                if (endpoint.Kind == EndpointKind.Player)
                    endpoint.Player = new PlayerConfig();
                config.Endpoints.Add(endpoint);
            }
            else
            {
                existing.Name = endpoint.Name;
                existing.Profile = endpoint.Profile;
                existing.DuckUnderTalk = endpoint.DuckUnderTalk;
                existing.MasterGain = endpoint.MasterGain;
                existing.DuckingAmount = endpoint.DuckingAmount;
                existing.Priority = endpoint.Priority;
                existing.InputGainDb = endpoint.InputGainDb;
                existing.GateThresholdDb = endpoint.GateThresholdDb;
                existing.SpeechThresholdOffsetDb = endpoint.SpeechThresholdOffsetDb;
                existing.Agc = endpoint.Agc;
                existing.AgcTargetDb = endpoint.AgcTargetDb;
                existing.Color = endpoint.Color;
                existing.ReleaseTone = endpoint.ReleaseTone;
                existing.Wire = endpoint.Wire;
                if (existing.Kind == EndpointKind.Player)
                    existing.Player = EditedRecordings(existing, endpoint);
            }

            // Removes every play key, on any endpoint, that targets this endpoint and whose clip
            // no longer resolves.
            foreach (var other in config.Endpoints)
                other.Keys?.RemoveAll(k => k is { Mode: KeyMode.Play } && KeyLabels.PlayClip(k, config) is null
                    && k.Target?.Id == endpoint.Id);

            var clips = config.FindEndpoint(endpoint.Id)?.Player?.Clips.Select(c => c.Id).ToHashSet() ?? new();
            config.FixedRoutes.RemoveAll(r => r.SourceId == endpoint.Id
                && r.Clip is not null && !clips.Contains(r.Clip));
        }, KindName(endpoint) + " '" + endpoint.Id + "' saved");

    private static string KindName(EndpointConfig endpoint) => endpoint.Kind.ToString();

    /// <summary>
    /// Changes an endpoint id and rewrites each reference to it in key targets, group members and
    /// fixed routes. Passing the rename to Mutate moves the runtime state, such as latches, mute,
    /// on-air, PIN counters and active talks, to the new id.
    /// </summary>
    public ApiError? RenameEndpoint(string oldId, string newId)
    {
        if (newId == oldId) return null;
        return Mutate(config =>
        {
            var endpoint = config.FindEndpoint(oldId) ?? throw UnknownRole(oldId);
            CheckNewEndpointId(config, newId, endpoint);
            endpoint.Id = newId;

            Func<KeyTarget?, KeyTarget?> renamed = t =>
                t is not null && t.Kind == TargetKind.Endpoint && t.Id == oldId ? t with { Id = newId } : t;
            foreach (var k in config.Endpoints.SelectMany(e => e.Keys))
            {
                k.Target = renamed(k.Target);
                k.AdditionalTargets = k.AdditionalTargets.Select(renamed).ToList()!;
            }
            foreach (var m in config.Groups.SelectMany(g => g.Members).Where(m => m.EndpointId == oldId))
                m.EndpointId = newId;
            foreach (var r in config.FixedRoutes)
            {
                if (r.SourceId == oldId) r.SourceId = newId;
                if (r.ListenerId == oldId) r.ListenerId = newId;
            }
        }, $"Role '{oldId}' renamed to '{newId}'", (oldId, newId));
    }

    /// <summary>
    /// Ids are compared ignoring case. `except` skips the endpoint being renamed, so changing only
    /// the case of its own id, such as "Cam1" to "cam1", passes.
    /// </summary>
    private static void CheckNewEndpointId(ZalvoTroConfig config, string id, EndpointConfig? except)
    {
        // Mutate turns this exception into an error that carries the id rule text.
        if (!ConfigValidator.IsValidEndpointId(id))
            throw new InvalidOperationException(ConfigValidator.EndpointIdRule);
        if (config.Endpoints.Any(e => !ReferenceEquals(e, except) && string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)))
            throw new ApiErrorException(ApiError.Conflict($"Role id '{id}' is already in use."));
    }

    private static ApiErrorException UnknownRole(string id)
        => new(ApiError.NotFound($"Unknown role '{id}'."));

    /// <summary>
    /// Removes the endpoint, its fixed routes and group memberships, and every key target naming
    /// it. Keys left without a target are deleted by RemoveTarget.
    /// </summary>
    public ApiError? DeleteEndpoint(string id)
        => Mutate(config =>
        {
            if (config.FindEndpoint(id) is null) throw UnknownRole(id);
            config.Endpoints.RemoveAll(e => e.Id == id);
            config.FixedRoutes.RemoveAll(r => r.SourceId == id || r.ListenerId == id);
            foreach (var group in config.Groups)
                group.Members.RemoveAll(m => m.EndpointId == id);
            foreach (var endpoint in config.Endpoints)
                RemoveTarget(endpoint, TargetKind.Endpoint, id);
        }, "Role '" + id + "' deleted");

    /// <summary>
    /// New group ids are validated and must be unique ignoring case. An update replaces the member
    /// list as a whole.
    /// </summary>
    public ApiError? UpsertGroup(GroupConfig group, bool createOnly = false)
        => Mutate(config =>
        {
            var existing = config.FindGroup(group.Id);
            if (existing is not null && createOnly)
                throw new ApiErrorException(ApiError.Conflict($"Group id '{group.Id}' is already in use."));
            if (existing is null)
            {
                if (!ConfigValidator.IsValidGroupId(group.Id))
                    throw new InvalidOperationException(ConfigValidator.GroupIdRule);
                if (config.Groups.Any(g => string.Equals(g.Id, group.Id, StringComparison.OrdinalIgnoreCase)))
                    throw new ApiErrorException(ApiError.Conflict($"Group id '{group.Id}' is already in use."));
                config.Groups.Add(group);
            }
            else
            {
                existing.Name = group.Name;
                existing.Members = group.Members;
                existing.Color = group.Color;
            }
        }, "Group '" + group.Id + "' saved");

    /// <summary>
    /// Removes the group, its fixed routes and every key target naming it.
    /// </summary>
    public ApiError? DeleteGroup(string id)
        => Mutate(config =>
        {
            if (config.FindGroup(id) is null) throw new ApiErrorException(ApiError.NotFound($"Unknown group '{id}'."));
            config.Groups.RemoveAll(g => g.Id == id);
            config.FixedRoutes.RemoveAll(r => r.GroupId == id);
            foreach (var endpoint in config.Endpoints)
                RemoveTarget(endpoint, TargetKind.Group, id);
        }, "Group '" + id + "' deleted");

    /// <summary>
    /// An empty PIN clears it. Wires and players take no PIN, and a feed may not clear its PIN. The
    /// hash is computed outside the lock because hashing is slow. Afterwards, the failure counters
    /// for every address of this endpoint are removed.
    /// </summary>
    public ApiError? SetPin(string endpointId, string? pin)
    {
        if (!string.IsNullOrEmpty(pin) && !PinHasher.IsValidPin(pin))
            return "The PIN must be 4-12 digits.";
        lock (_lock)
        {
            if (_config.FindEndpoint(endpointId)?.Kind is EndpointKind.Wire or EndpointKind.Player)
                return "A wire or a player has no PIN: no browser takes it.";
            if (string.IsNullOrEmpty(pin) && (_config.FindEndpoint(endpointId)?.IsFeed ?? false))
                return "A feed always has a PIN: set another one instead.";
        }
        var hash = string.IsNullOrEmpty(pin) ? null : PinHasher.Hash(pin);
        var result = Mutate(config =>
        {
            var endpoint = config.FindEndpoint(endpointId) ?? throw UnknownRole(endpointId);
            endpoint.PinHash = hash;
        }, "PIN of '" + endpointId + "' " + (hash is null ? "cleared" : "set"));
        lock (_lock)
            foreach (var key in _pinFailures.Keys.Where(k => k.Endpoint == endpointId).ToList())
                _pinFailures.Remove(key);
        return result;
    }

    /// <summary>
    /// Returns the copied key list without changing the configuration; both endpoints must have
    /// panels.
    /// </summary>
    public (List<KeyConfig>? Keys, ApiError? Error) CopyKeys(string fromId, string toId)
    {
        lock (_lock)
        {
            var from = _config.FindEndpoint(fromId);
            var to = _config.FindEndpoint(toId);
            if (from is null || to is null)
                return (null, ApiError.NotFound("Unknown role '" + (from is null ? fromId : toId) + "'."));
            if (!from.HasPanel || !to.HasPanel)
                return (null, "Only roles have panels to copy.");
            return (PanelCopy.Copy(_config, fromId, toId), null);
        }
    }

    /// <summary>
    /// Replaces the whole key list; Mutate's validation decides whether it is accepted.
    /// </summary>
    public ApiError? SetKeys(string endpointId, List<KeyConfig> keys)
        => Mutate(config =>
        {
            var endpoint = config.FindEndpoint(endpointId) ?? throw UnknownRole(endpointId);
            endpoint.Keys = keys;
        }, "Keys of '" + endpointId + "' saved");

    public IReadOnlyList<PresetInfo> ListPresets() => _presets?.List() ?? Array.Empty<PresetInfo>();

    /// <summary>
    /// The configuration is written under the lock, so the preset matches one consistent state.
    /// </summary>
    public ApiError? SavePreset(string name)
    {
        if (_presets is null) return "Presets are not available.";
        if (!JsonPresetStore.IsValidName(name))
            return "Preset names may contain letters, digits, space, '_', '.', '-' (max 64), and cannot be a Windows device name (CON, NUL, COM1…).";
        lock (_lock)
        {
            try { _presets.Save(name, _config); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex, "Preset '{Name}' could not be saved.", name);
                return new ApiError(StatusCodes.Status500InternalServerError,
                    $"Preset '{name}' could not be saved: {ex.Message}");
            }
            Events.Record("config", "Preset '" + name + "' saved");
        }
        _logger.LogInformation("Preset '{Name}' saved.", name);
        return null;
    }

    /// <summary>
    /// The preset is read outside the lock, and the endpoint license is checked first. Endpoints,
    /// groups, routes and settings are then swapped in through Mutate, which validates them, rolls
    /// back on failure and moves runtime state onto the new layout.
    /// </summary>
    public ApiError? LoadPreset(string name)
    {
        if (_presets is null || !JsonPresetStore.IsValidName(name))
            return ApiError.NotFound($"Preset '{name}' not found.");
        ZalvoTroConfig? preset;
        try
        {
            preset = _presets.Load(name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(ex, "Preset '{Name}' could not be read.", name);
            return $"Preset '{name}' is damaged and cannot be loaded ({ex.Message}).";
        }
        if (preset is null) return ApiError.NotFound($"Preset '{name}' not found.");
        if (MaxEndpoints is { } max && preset.LicensedEndpoints() > max)
            return ApiError.Conflict($"Preset '{name}' has {preset.LicensedEndpoints()} roles, feeds and wires; the license of this installation allows {max}.");
        var error = Mutate(config =>
        {
            config.Endpoints = preset.Endpoints;
            config.Groups = preset.Groups;
            config.FixedRoutes = preset.FixedRoutes;
            config.Settings = preset.Settings;
        }, "Preset '" + name + "' loaded");
        if (error is null) _logger.LogInformation("Preset '{Name}' loaded.", name);
        return error;
    }

    public ApiError? DeletePreset(string name)
    {
        if (_presets is null || !JsonPresetStore.IsValidName(name))
            return ApiError.NotFound($"Preset '{name}' not found.");
        lock (_lock)
        {
            bool removed;
            try
            {
                removed = _presets.Delete(name);
                // A recording may have been kept only for this preset, so clip files are pruned
                // after the removal.
                if (removed) PruneClipsLocked();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex, "Preset '{Name}' could not be deleted.", name);
                return new ApiError(StatusCodes.Status500InternalServerError,
                    $"Preset '{name}' could not be deleted: {ex.Message}");
            }
            if (!removed) return ApiError.NotFound($"Preset '{name}' not found.");
            Events.Record("config", "Preset '" + name + "' deleted");
        }
        return null;
    }

    public ApiError? SetFixedRoutes(List<FixedRoute>? routes)
        => Mutate(config => config.FixedRoutes = routes!, $"Fixed routes saved ({routes?.Count ?? 0})");

    /// <summary>
    /// After new settings are applied, ClampGains pulls stored gains into the new range and reports
    /// how many it changed.
    /// </summary>
    public ApiError? UpdateSettings(SystemSettings settings)
    {
        var clamped = 0;
        var error = Mutate(config =>
        {
            config.Settings = settings!;
            if (settings is not null) clamped = Levels.ClampGains(config);
        }, "Settings saved");
        if (error is null && clamped > 0)
            Events.Record("config", $"{clamped} gain(s) pulled into the new gain range");
        return error;
    }

    /// <summary>
    /// Drops every target of the given kind and id from the endpoint's keys. A removed primary
    /// target is replaced by the first remaining additional one. Example: target A with additional
    /// [B, C]; removing A leaves target B with additional [C]. Keys left without any target are
    /// deleted, except reply and kill keys, which need none.
    /// </summary>
    private static void RemoveTarget(EndpointConfig endpoint, TargetKind kind, string id)
    {
        foreach (var key in endpoint.Keys)
        {
            key.AdditionalTargets.RemoveAll(t => t.Kind == kind && t.Id == id);
            if (key.Target is { Kind: var primary, Id: var pid } && primary == kind && pid == id)
            {
                key.Target = key.AdditionalTargets.FirstOrDefault();
                if (key.Target is not null) key.AdditionalTargets.RemoveAt(0);
            }
        }
        endpoint.Keys.RemoveAll(k => k.Mode is not (KeyMode.Reply or KeyMode.Kill) && k.Target is null);
    }

    /// <summary>
    /// Null means no limit on roles, feeds and wires.
    /// </summary>
    public int? MaxEndpoints { get; set; }

    private static ApiError EndpointLimit(int max)
        => ApiError.Conflict($"The license of this installation allows {max} roles, feeds and wires together.");

    /// <summary>
    /// Runs one configuration change atomically under the lock. It snapshots key identities and
    /// talk descriptions, flushes pending level saves and applies the mutation. It then validates,
    /// checks the license and saves. Any failure reloads the configuration from the repository,
    /// discarding partial in-place edits. On success it reconciles runtime state, re-routes,
    /// updates wires and players, prunes clip files and sends the new configuration to every
    /// remaining client.
    /// </summary>
    private ApiError? Mutate(Action<ZalvoTroConfig> mutation, string description, (string From, string To)? rename = null)
    {
        lock (_lock)
        {
            // With a rename, the snapshot already uses the new id in key targets, so unchanged
            // keys still match after the rename.
            var keysBefore = SnapshotKeys(rename);
            var talkBefore = _activeTalk.ToDictionary(t => t,
                t => NameOf(t.Endpoint) + " stopped talking to " + DescribeTalk(t.Endpoint, t.Key));

            // Saves pending level changes first; a rollback that reloads the repository would
            // otherwise lose them.
            SavePendingLocked();
            _lastCall.Clear();
            var oldClips = ClipFiles(_config);
            try
            {
                var liveBefore = _config.LicensedEndpoints();
                var playersBefore = _config.Endpoints.Count(e => e.Kind == EndpointKind.Player);
                mutation(_config);
                var problem = ConfigValidator.Validate(_config);
                if (problem is not null)
                {
                    _config = _repository.Load();
                    return problem;
                }
                // Only growth beyond the limit is refused. Example with max 10: 12 before and 12
                // after passes; 12 before and 13 after fails; 9 before and 11 after fails.
                if (MaxEndpoints is { } max && _config.LicensedEndpoints() > max && _config.LicensedEndpoints() > liveBefore)
                {
                    _config = _repository.Load();
                    return EndpointLimit(max);
                }
                // Without the player license, existing players can still be edited, but no player
                // can be added.
                if (!PlayersLicensed && _config.Endpoints.Count(e => e.Kind == EndpointKind.Player) > playersBefore)
                {
                    _config = _repository.Load();
                    return NoPlayers;
                }
                _repository.Save(_config);
            }
            catch (ApiErrorException ex)
            {
                _config = _repository.Load();
                return ex.Error;
            }
            catch (InvalidOperationException ex)
            {
                _config = _repository.Load();
                return ex.Message;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Configuration change failed: {Description}", description);
                _config = _repository.Load();
                return new ApiError(StatusCodes.Status500InternalServerError, "The change could not be applied: " + ex.Message);
            }

            Events.Record("config", description);

            // Runtime state keyed by endpoint id moves to the new id before FollowKeys runs, so
            // FollowKeys finds it there.
            if (rename is (var oldId, var newId))
            {
                _keys.MoveListenToggles(oldId, newId);
                if (_onAir.Remove(oldId)) _onAir.Add(newId);
                if (_muted.Remove(oldId)) _muted.Add(newId);
                foreach (var key in _pinFailures.Keys.Where(k => k.Endpoint == oldId).ToList())
                {
                    _pinFailures.Remove(key, out var failures);
                    _pinFailures[(newId, key.Address)] = failures;
                }
                _activeTalk = _activeTalk.Select(t => t.Endpoint == oldId ? (newId, t.Key) : t).ToHashSet();
            }
            // Moves latches and active talks to the new key indexes, and logs the stop of talks
            // whose key vanished.
            FollowKeys(keysBefore, talkBefore, rename);
            // Start times are dropped for talks that ended; a remapped talk gets a start time of
            // now.
            foreach (var t in _talkStarted.Keys.Where(t => !_activeTalk.Contains(t)).ToList())
                _talkStarted.Remove(t);
            foreach (var t in _activeTalk)
                _talkStarted.TryAdd(t, _timebase.Elapsed);
            _keys.PruneTo(_config);
            foreach (var endpoint in _config.Endpoints)
                _mixer.SetInputProcessing(endpoint.Id, endpoint.InputGainDb, endpoint.GateThresholdDb,
                    Levels.SpeechThresholdDb(_config.Settings, endpoint), Levels.AutoGain(_config.Settings, endpoint));
            // Cleared so that reply targets refer only to endpoints that still exist;
            // RecomputeLocked fills it again from the current direct talks.
            _replyTargets.Clear();
            // Clients whose endpoint was deleted, or is no longer a role or feed, are closed. A
            // client whose id was just renamed is told the new id instead of getting the removal
            // error.
            foreach (var (id, client) in _clients.Where(c =>
                         _config.FindEndpoint(c.Key) is not ({ Kind: EndpointKind.Role } or { Kind: EndpointKind.Feed }))
                     .ToList())
            {
                client.Push(rename is (var from, var to) && id == from
                    ? new EndpointRenamedMessage(to)
                    : new ErrorMessage("endpoint-removed", "This role no longer exists in the configuration."));
                client.Close();
            }
            _muted.RemoveWhere(id => _config.FindEndpoint(id) is null);
            // On-air state is kept only for endpoints that still have a panel.
            _onAir.RemoveWhere(id => _config.FindEndpoint(id) is not { HasPanel: true });
            RecomputeLocked();
            _wires?.Apply(WireSpec.From(_config));
            SyncPlayersLocked();
            // Pruning runs only when a clip file used before is no longer referenced.
            if (!ClipFiles(_config).IsSupersetOf(oldClips))
                PruneClipsLocked();

            // Every remaining client gets the change notice, a fresh welcome built from the new
            // configuration and its current state.
            foreach (var (id, client) in _clients)
            {
                if (_config.FindEndpoint(id) is not { } endpoint) continue;
                client.Push(new ConfigChangedMessage());
                client.Push(SignalingSession.BuildWelcome(endpoint, _config));
                if (_lastRouting.Endpoints.TryGetValue(id, out var runtime))
                    client.Push(StateFor(id, runtime));
            }

            return null;
        }
    }

    public bool EndpointExists(string endpointId)
    {
        lock (_lock) return _config.FindEndpoint(endpointId) is not null;
    }

    /// <summary>
    /// Falls back to the id when the endpoint is unknown or has an empty name.
    /// </summary>
    private string NameOf(string endpointId)
    {
        var name = _config.FindEndpoint(endpointId)?.Name;
        return string.IsNullOrEmpty(name) ? endpointId : name;
    }

    /// <summary>
    /// A reply key is described by the remembered reply target, or just "reply" when none is known.
    /// Other keys list their targets by name: group names fall back to the id, and an all target
    /// reads "ALL".
    /// </summary>
    private string DescribeTargets(string endpointId, KeyConfig key)
    {
        if (key.Mode == KeyMode.Reply)
            return _replyTargets.TryGetValue(endpointId, out var last) ? NameOf(last) + " (reply)" : "reply";
        return string.Join(", ", key.AllTargets().Select(t => t.Kind switch
        {
            TargetKind.Endpoint => NameOf(t.Id),
            TargetKind.Group => _config.FindGroup(t.Id)?.Name is { Length: > 0 } g ? g : t.Id,
            _ => "ALL"
        }));
    }

    private string DescribeTalk(string endpointId, int keyIndex)
    {
        var key = _config.FindEndpoint(endpointId)?.Keys.FirstOrDefault(k => k.Index == keyIndex);
        return key is null ? "key " + (keyIndex + 1) : DescribeTargets(endpointId, key);
    }

    /// <summary>
    /// Records each endpoint's keys as index and identity, which FollowKeys later matches against
    /// the new keys.
    /// </summary>
    private Dictionary<string, List<(int Index, KeyIdentity Identity)>> SnapshotKeys((string From, string To)? rename)
    {
        var renamed = rename is (var from, var to)
            ? new Func<KeyTarget, KeyTarget>(t =>
                t.Kind == TargetKind.Endpoint && t.Id == from ? t with { Id = to } : t)
            : null;
        return _config.Endpoints.ToDictionary(
            e => e.Id,
            e => e.Keys.Select(k => (k.Index, KeyIdentity.Of(k, renamed))).ToList());
    }

    /// <summary>
    /// For each endpoint, using its old id after a rename, KeyRemap matches old keys to new ones by
    /// identity. The key engine's state and the active talks then move to the new indexes. A talk
    /// whose key no longer matches is logged with its text from before the change. Talks on
    /// endpoints that no longer exist are removed and logged the same way.
    /// </summary>
    private void FollowKeys(
        Dictionary<string, List<(int Index, KeyIdentity Identity)>> keysBefore,
        Dictionary<(string Endpoint, int Key), string> talkBefore,
        (string From, string To)? rename)
    {
        foreach (var endpoint in _config.Endpoints)
        {
            var before = endpoint.Id == rename?.To ? rename.Value.From : endpoint.Id;
            if (!keysBefore.TryGetValue(before, out var oldKeys)) continue;

            var newKeys = endpoint.Keys.Select(k => (k.Index, KeyIdentity.Of(k, null))).ToList();
            var remap = KeyRemap.Compute(oldKeys, newKeys);

            _keys.RemapKeys(endpoint.Id, remap);

            var activeForEndpoint = _activeTalk.Where(t => t.Endpoint == endpoint.Id).ToList();
            _activeTalk.ExceptWith(activeForEndpoint);
            foreach (var entry in activeForEndpoint)
            {
                if (remap.TryGetValue(entry.Key, out var newIndex))
                    _activeTalk.Add((endpoint.Id, newIndex));
                else if (talkBefore.TryGetValue((before, entry.Key), out var line))
                    Events.Record("talk", line, endpoint.Id);
            }
        }

        foreach (var gone in _activeTalk.Where(t => _config.FindEndpoint(t.Endpoint) is null).ToList())
        {
            _activeTalk.Remove(gone);
            if (talkBefore.TryGetValue(gone, out var line)) Events.Record("talk", line, gone.Endpoint);
        }
    }

    /// <summary>
    /// Diffs the talk keys active in the new routing against `_activeTalk`. A start records its
    /// time and a "talks to" event; a stop drops the time and records a "stopped" event. Returns
    /// the endpoints with at least one stop and makes the new set current.
    /// </summary>
    private HashSet<string> LogTalkEdges(RoutingState state)
    {
        var current = new HashSet<(string Endpoint, int Key)>();
        foreach (var (endpointId, runtime) in state.Endpoints)
            foreach (var key in runtime.Keys.Where(k => k.TalkActive))
                current.Add((endpointId, key.Index));

        foreach (var (endpoint, index) in current.Except(_activeTalk))
        {
            _talkStarted[(endpoint, index)] = _timebase.Elapsed;
            var key = _config.FindEndpoint(endpoint)?.Keys.FirstOrDefault(k => k.Index == index);
            if (key is not null)
                Events.Record("talk", $"{NameOf(endpoint)} talks to {DescribeTargets(endpoint, key)}", endpoint);
        }
        foreach (var (endpoint, index) in _activeTalk.Except(current))
        {
            _talkStarted.Remove((endpoint, index));
            var key = _config.FindEndpoint(endpoint)?.Keys.FirstOrDefault(k => k.Index == index);
            var description = key is not null ? DescribeTargets(endpoint, key) : $"key {index + 1}";
            Events.Record("talk", $"{NameOf(endpoint)} stopped talking to {description}", endpoint);
        }

        // Computed before `_activeTalk` is replaced, since the diff needs the old set.
        var stopped = _activeTalk.Except(current).Select(t => t.Endpoint).ToHashSet();
        _activeTalk = current;
        return stopped;
    }

    /// <summary>
    /// Only runs when some talk stopped. ReleaseCues compares the crosspoints before and after;
    /// cues whose tone has no samples are skipped.
    /// </summary>
    private void PlayReleaseTones(RoutingState before, RoutingState after, HashSet<string> stopped)
    {
        if (stopped.Count == 0) return;
        foreach (var cue in ReleaseCues.Of(before.Crosspoints, after.Crosspoints, stopped, _config))
            if (ReleaseTones.Get(cue.Tone) is { } samples)
                _mixer.PlayCue(cue.ListenerId, samples, cue.Gain);
    }

    /// <summary>
    /// Each direct talk makes its talker the listener's reply target. If any target changed,
    /// routing is computed again so reply keys follow at once. Example: A talks straight to B, so
    /// `_replyTargets[B]` becomes A, and B's reply key now opens to A in the second pass. Then talk
    /// edges are logged, release tones are played and a per-listener table goes to the mixer with
    /// the ducking settings.
    /// </summary>
    private void RecomputeLocked()
    {
        var state = RoutingEngine.Compute(_config, _keys, _replyTargets, _muted);

        var remembered = false;
        foreach (var (talker, listener) in state.DirectTalks)
            if (!_replyTargets.TryGetValue(listener, out var previous) || previous != talker)
            {
                _replyTargets[listener] = talker;
                remembered = true;
            }
        if (remembered)
            state = RoutingEngine.Compute(_config, _keys, _replyTargets, _muted);

        var before = _lastRouting;
        _lastRouting = state;

        var stopped = LogTalkEdges(state);
        PlayReleaseTones(before, state, stopped);
        var table = state.Crosspoints
            .GroupBy(c => c.ListenerId)
            .ToDictionary(g => g.Key,
                g => g.Select(c => new RouteEntry(c.SourceId, c.Gain, c.Priority, c.DucksFeeds, c.Ducked)).ToArray());
        _mixer.SetPriorityDucking(_config.Settings.PriorityDuckingAmount);
        _mixer.SetFeedDucking(_config.Settings.FeedDuckingAmount);
        _mixer.SetRouting(new RoutingTable(table));
        PushStatesLocked();
    }

    /// <summary>
    /// Lists only roles, sorted by name ignoring case. It exposes whether a PIN is needed, not the
    /// hash.
    /// </summary>
    public object GetPublicEndpoints()
    {
        lock (_lock)
            return _config.Endpoints
                .Where(e => e.Kind is EndpointKind.Role)
                .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(e => new { e.Id, e.Name, Online = _clients.ContainsKey(e.Id), HasPin = e.PinHash is not null, e.Color })
                .ToArray();
    }

    /// <summary>
    /// The same listing as GetPublicEndpoints, for feeds.
    /// </summary>
    public object GetPublicFeeds()
    {
        lock (_lock)
            return _config.Endpoints
                .Where(e => e.Kind is EndpointKind.Feed)
                .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(e => new { e.Id, e.Name, Online = _clients.ContainsKey(e.Id), HasPin = e.PinHash is not null, e.Color })
                .ToArray();
    }

    /// <summary>
    /// Builds a snapshot for the live view. Connected counts browser clients, running wires and
    /// players. The remaining time of each playing clip is floored at 0. Each crosspoint lists the
    /// keys or fixed route that cause it, and only clients with loss, jitter or a grade other than
    /// good get a link entry.
    /// </summary>
    public object GetLiveState()
    {
        lock (_lock)
        {
            var connected = _clients.Keys.Concat(RunningWiresLocked()).Concat(_playerPorts.Keys).Distinct().OrderBy(id => id).ToArray();
            var playing = _playing.GroupBy(p => p.Key.Endpoint).ToDictionary(g => g.Key, g => g
                .Select(p => new { clip = p.Key.Clip, remainingMs = (int)Math.Max(0, (p.Value.EndsUtc - DateTime.UtcNow).TotalMilliseconds) }).ToArray());
            var muted = _muted.OrderBy(id => id).ToArray();
            var wires = _wireStatus.ToDictionary(kv => kv.Key, kv => new
            {
                state = kv.Value.State switch
                {
                    WireState.Running => "running",
                    WireState.NoDevice => "no-device",
                    WireState.Error => "error",
                    _ => "starting"
                },
                problem = kv.Value.Problem,
            });
            var crosspoints = _lastRouting.Crosspoints.Select(c =>
            {
                var causes = RoutingEngine.CausesOf(_config, _keys, _replyTargets, c.SourceId, c.ListenerId);
                var source = _config.FindSource(c.SourceId);
                // A crosspoint from a clip port has a source id longer than its player's id. The
                // text after one separator character is the clip id, so a 4-character player id
                // with a 10-character source id yields the last 5 characters.
                var fixedClip = c.SourceId.Length > (source?.Id.Length ?? 0)
                    ? c.SourceId[((source?.Id.Length ?? 0) + 1)..] : null;
                return new
                {
                    sourceId = source?.Id ?? c.SourceId,
                    sourceName = source?.Name,
                    clip = fixedClip,
                    clipName = fixedClip is null ? null
                        : source?.Player?.Clips.FirstOrDefault(x => x.Id == fixedClip)?.Name,
                    listenerId = c.ListenerId,
                    listenerName = _config.FindEndpoint(c.ListenerId)?.Name,
                    gain = Math.Round(c.Gain, 3),
                    priority = c.Priority,
                    feed = c.Feed,
                    ducked = c.Ducked,
                    fromFixedRoute = causes.FixedRoute || fixedClip is not null,
                    viaKeys = causes.TalkKeys.Concat(causes.ListenKeys).Select(KeyName).ToArray()
                };
            }).ToArray();
            var levels = _lastLevels.ToDictionary(kv => kv.Key, kv => new
            {
                input = Math.Round(kv.Value.Input.Peak, 4),
                output = Math.Round(kv.Value.Output.Peak, 4)
            });
            // The grade is the worse of the two directions. The entry is kept when the grade is
            // not good or either loss value is above 0.
            var links = _clients.Keys.Select(id => { var q = QualityOf(id);
                return new { endpointId = id, grade = LinkQuality.Worse(q.Up, q.Down)!.Value.Grade.ToString().ToLowerInvariant()
                , up = q.Up?.LossPct, upJitter = q.Up?.JitterMs, down = q.Down?.LossPct, downJitter = q.Down?.JitterMs }; })
                .Where(q => q.grade != "good" || q.up is not (null or 0) || q.down is not (null or 0)).ToDictionary(q => q.endpointId, q => new
                {
                    grade = q.grade,
                    upLossPct = q.up,
                    upJitterMs = q.upJitter,
                    downLossPct = q.down,
                    downJitterMs = q.downJitter,
                });

            var mediaPath = _mixer.GetDiagnostics();
            var wirePath = _wireDiagnostics?.Invoke();
            return new
            {
                Connected = connected,
                Playing = playing,
                Muted = muted,
                Wires = wires,
                Crosspoints = crosspoints,
                Levels = levels,
                Links = links,
                MediaPath = mediaPath,
                WirePath = wirePath,
                ConfigProblem,
                LicenseProblem,
                LicenseGraceUntil = LicenseGraceUntil?.ToString("yyyy-MM-dd HH:mm")
            };
        }
    }

    private IEnumerable<string> RunningWiresLocked()
        => _wireStatus.Where(kv => kv.Value.State == WireState.Running).Select(kv => kv.Key);

    /// <summary>
    /// Timer callback. The mixer's time since last speech is the silence measure for each endpoint.
    /// </summary>
    private void CheckSilentTalks(object? _)
    => ReleaseSilentTalks(_mixer.TimeSinceSpeech);

    /// <summary>
    /// An endpoint is online when a browser is registered for it, it is a player, or its wire is
    /// running.
    /// </summary>
    private bool IsOnlineLocked(string endpointId)
        => _clients.ContainsKey(endpointId)
        || _playerPorts.ContainsKey(endpointId)
        || _wireStatus.TryGetValue(endpointId, out var status) && status.State == WireState.Running;

    /// <summary>
    /// A status equal to the stored one changes nothing. A null status removes the wire and its
    /// levels. Example transitions: Error to Running logs "running again", nothing to Running logs
    /// "running", Running to null logs "stopped". States are pushed only when running-ness changes,
    /// since key presence counts depend on it.
    /// </summary>
    public void OnWireStatus(string endpointId, string name, WireStatus? status)
    {
        lock (_lock)
        {
            _wireStatus.TryGetValue(endpointId, out var before);
            if (before == status) return;
            if (status is null)
            {
                _wireStatus.Remove(endpointId);
                _lastLevels.TryRemove(endpointId, out _);
            }
            else _wireStatus[endpointId] = status;

            var message = (before?.State, status?.State) switch
            {
                (WireState.NoDevice or WireState.Error, WireState.Running) => $"Wire {name} is running again",
                (_, WireState.Running) => $"Wire {name} is running",
                (_, WireState.NoDevice or WireState.Error) => $"Wire {name}: {status!.Problem}",
                (WireState.Running, null) => $"Wire {name} stopped",
                _ => null
            };
            if (message is not null) Events.Record("connection", message, endpointId);
            if ((before?.State == WireState.Running) != (status?.State == WireState.Running))
                PushStatesLocked();
        }
    }

    /// <summary>
    /// The session gets the endpoint's input processing before it joins the mixer. The level
    /// callback runs outside `_lock`; it stores the levels and reaches the client through the
    /// copy-on-write snapshot.
    /// </summary>
    public void AttachMediaSession(string endpointId, IAudioPort session)
    {
        lock (_lock)
        {
            if (_config.FindEndpoint(endpointId) is { } endpoint)
                session.SetInputProcessing(endpoint.InputGainDb, endpoint.GateThresholdDb,
                    Levels.SpeechThresholdDb(_config.Settings, endpoint), Levels.AutoGain(_config.Settings, endpoint));
        }
        _mixer.AddSession(session, levels =>
        {
            _lastLevels[endpointId] = levels;
            if (_clientsSnapshot.TryGetValue(endpointId, out var client))
                client.Push(new LevelsMessage(levels.Input.Peak, levels.Input.Rms,
                    levels.Output.Peak, levels.Output.Rms,
                    levels.Quality?.Grade.ToString().ToLowerInvariant(),
                    levels.Quality?.LossPct, levels.Quality?.JitterMs));
        });
    }

    public void DetachMediaSession(IAudioPort session) => _mixer.RemoveSession(session);

    /// <summary>
    /// Applies the current wire layout at once; later changes arrive through Mutate.
    /// </summary>
    public void UseWires(IWireHost wires, Func<object>? diagnostics = null)
    {
        lock (_lock)
        {
            _wires = wires;
            _wireDiagnostics = diagnostics;
            wires.Apply(WireSpec.From(_config));
        }
    }

    private static ApiError NoPlayers => ApiError.Conflict("The license of this installation does not include players.");

    /// <summary>
    /// Player ports keyed by player endpoint id, created and removed by SyncPlayersLocked.
    /// </summary>
    private readonly Dictionary<string, PlayerPort> _playerPorts = new();
    /// <summary>
    /// Mixer sessions for clips used as fixed-route sources, keyed by ClipSource.Id.
    /// </summary>
    private readonly Dictionary<string, ClipPort> _clipPorts = new();
    private readonly Dictionary<(string Endpoint, string Clip), Playing> _playing = new();
    private ClipStore? _clips;

    /// <summary>
    /// Creates the player ports once a clip store exists.
    /// </summary>
    public void UseClips(ClipStore clips)
    {
        lock (_lock)
        {
            _clips = clips;
            SyncPlayersLocked();
        }
    }

    /// <summary>
    /// Brings ports in line with the configuration. It stops clips whose player or recording is
    /// gone, then removes and adds player ports. It also keeps one clip port per distinct
    /// fixed-route clip whose source is a player, each fed by that player's channel for the clip.
    /// </summary>
    private void SyncPlayersLocked()
    {
        var players = _config.Endpoints.Where(e => e.Kind == EndpointKind.Player).ToDictionary(e => e.Id);

        foreach (var playing in _playing.Keys.ToList())
            if (!players.TryGetValue(playing.Endpoint, out var endpoint)
                || endpoint.Player is not { } player || player.Clips.All(c => c.Id != playing.Clip))
                StopLocked(playing, null);

        foreach (var (id, port) in _playerPorts.ToList())
            if (!players.ContainsKey(id))
            {
                _playerPorts.Remove(id);
                DetachMediaSession(port);
            }
        foreach (var id in players.Keys.Where(id => !_playerPorts.ContainsKey(id)))
        {
            var port = new PlayerPort(id);
            _playerPorts[id] = port;
            AttachMediaSession(id, port);
        }

        var mapped = _config.FixedRoutes.Where(r => r.Clip is not null && _playerPorts.ContainsKey(r.SourceId))
            .Select(r => (r.SourceId, r.Clip!))
            .DistinctBy(r => ClipSource.Id(r.Item1, r.Item2), StringComparer.Ordinal)
            .ToDictionary(r => ClipSource.Id(r.Item1, r.Item2), r => r);
        foreach (var (id, port) in _clipPorts.ToList())
            if (!mapped.ContainsKey(id))
            {
                _clipPorts.Remove(id);
                DetachMediaSession(port);
            }
        foreach (var pair in mapped.Where(r => !_clipPorts.ContainsKey(r.Key)))
        {
            var (player, clip) = pair.Value;
            var port = new ClipPort(pair.Key, _playerPorts[player].Channel(clip));
            _clipPorts[pair.Key] = port;
            _mixer.AddSession(port);
        }
    }

    /// <summary>
    /// Pressing a play key while its clip plays stops it, so the key toggles. Starting needs the
    /// player license and the clip's samples. Duration is the sample count over
    /// AudioConstants.SampleRate; a clip of twice SampleRate samples lasts 2 s, and a one-shot
    /// timer clears the entry then.
    /// </summary>
    private void PlayKeyLocked(string by, KeyConfig key)
    {
        var clip = KeyLabels.PlayClip(key, _config);
        if (clip is null || key.Target is null || !_playerPorts.TryGetValue(key.Target.Id, out var player)) return;
        var endpoint = _config.FindEndpoint(key.Target.Id)!;
        var playingKey = (endpoint.Id, clip.Id);
        if (_playing.ContainsKey(playingKey))
        {
            StopLocked(playingKey, by);
            PushStatesLocked();
            return;
        }
        if (!PlayersLicensed)
        {
            NoticeLocked(by, "The license of this installation does not include players.");
            return;
        }
        var samples = _clips?.Samples(clip.File);
        if (samples is null)
        {
            Events.Record("talk", endpoint.Name + ": '" + clip.Name + "' cannot be played, its file is missing", by);
            NoticeLocked(by, "'" + clip.Name + "' cannot be played: its file is missing.");
            return;
        }
        player.Play(clip.Id, samples, clip.GainDb);
        var duration = TimeSpan.FromSeconds(samples.Length / (double)AudioConstants.SampleRate);
        var playing = new Playing { EndsUtc = DateTime.UtcNow + duration };
        playing.Timer = new Timer(_ => ClipEnded(playingKey, playing), null, duration, Timeout.InfiniteTimeSpan);
        _playing[playingKey] = playing;
        Events.Record("talk", $"{NameOf(by)} played '{clip.Name}' on {endpoint.Name}", by);
        PushStatesLocked();
    }

    private void ClipEnded((string Endpoint, string Clip) key, Playing playing)
    {
        lock (_lock)
        {
            // Ignores a timer from an earlier play of the same clip that was stopped and started
            // again.
            if (!_playing.TryGetValue(key, out var still) || still != playing) return;
            _playing.Remove(key);
            playing.Timer?.Dispose();
            PushStatesLocked();
        }
    }

    /// <summary>
    /// `by` is null for stops made by synchronization, which log no event.
    /// </summary>
    private void StopLocked((string Endpoint, string Clip) key, string? by)
    {
        if (!_playing.Remove(key, out var playing)) return;
        playing.Timer?.Dispose();
        if (_playerPorts.TryGetValue(key.Endpoint, out var port))
            port.Stop(key.Clip);
        if (by is not null)
        {
            var endpoint = _config.FindEndpoint(key.Endpoint);
            var name = endpoint?.Player?.Clips.FirstOrDefault(c => c.Id == key.Clip)?.Name ?? key.Clip;
            Events.Record("talk", $"{NameOf(by)} stopped '{name}' on {endpoint?.Name ?? key.Endpoint}", by);
        }
    }

    /// <summary>
    /// Remaining milliseconds of the clip this play key targets, or null when it is not playing.
    /// </summary>
    private int? RemainingLocked(KeyConfig key)
    {
        if (key.Target is { Id: var id } && key.Clip is { } clip
            && _playing.TryGetValue((id, clip), out var playing))
            return (int)Math.Max(0, (playing.EndsUtc - DateTime.UtcNow).TotalMilliseconds);
        return null;
    }

    private void NoticeLocked(string endpointId, string text)
    {
        if (_clients.TryGetValue(endpointId, out var client))
            client.Push(new NoticeMessage(text));
    }

    private static HashSet<string> ClipFiles(ZalvoTroConfig config)
        => config.Endpoints.SelectMany(e => e.Player?.Clips ?? new()).Select(c => c.File)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps every file referenced by the current configuration or by any preset. If any preset
    /// cannot be read, nothing is pruned.
    /// </summary>
    private void PruneClipsLocked()
    {
        if (_clips is null) return;
        var needed = ClipFiles(_config);
        try
        {
            foreach (var preset in _presets?.List() ?? Array.Empty<PresetInfo>())
            {
                var config = _presets!.Load(preset.Name);
                if (config is not null) needed.UnionWith(ClipFiles(config));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(ex, "Players: the presets could not be read; no recording is deleted.");
            return;
        }
        _clips.Prune(needed);
    }

    /// <summary>
    /// Builds the player's new clip list from the posted edits. Only the name, trimmed, and the
    /// gain are taken from an edit; the file and the measurements are kept from the stored clip. A
    /// clip left out of the edit is dropped, and an unknown id fails the whole change.
    /// </summary>
    private static PlayerConfig EditedRecordings(EndpointConfig existing, EndpointConfig posted)
    {
        var current = existing.Player?.Clips ?? new();
        var clips = new List<ClipConfig>();
        foreach (var edit in posted.Player?.Clips ?? new())
        {
            if (current.FirstOrDefault(c => c.Id == edit?.Id) is not { } kept)
                throw new ApiErrorException(ApiError.Conflict($"Player '{existing.Id}' has no recording '{edit?.Id}'; new recordings are uploaded."));
            clips.Add(new ClipConfig
            {
                Id = kept.Id, Name = (edit.Name ?? "").Trim(), File = kept.File, GainDb = edit.GainDb,
                DurationMs = kept.DurationMs, PeakDb = kept.PeakDb, LoudnessLufs = kept.LoudnessLufs,
            });
        }
        return new PlayerConfig { Clips = clips };
    }

    /// <summary>
    /// Checks the license and the player under the lock, then stores the upload outside it. The
    /// clip gets an id derived from its name that is unique among the player's ids, and is added
    /// through Mutate. If Mutate fails, pruning deletes the stored file, which no configuration now
    /// references.
    /// </summary>
    public (ClipConfig? Clip, ApiError? Error) AddClip(string playerId, string uploadPath, string fileName)
    {
        ClipStore store;
        lock (_lock)
        {
            if (!PlayersLicensed) return (null, NoPlayers);
            if (_config.FindEndpoint(playerId) is not { } player || player.Kind != EndpointKind.Player)
                return (null, ApiError.NotFound("There is no player '" + playerId + "'."));
            if (_clips is null) return (null, ApiError.Conflict("Recordings cannot be kept on this server."));
            store = _clips;
        }
        ClipConfig clip;
        try { clip = store.Add(uploadPath, fileName); }
        catch (ClipException ex) { return (null, ex.Message); }

        var error = Mutate(config =>
        {
            if (config.FindEndpoint(playerId) is not { Kind: EndpointKind.Player } player)
                throw UnknownRole(playerId);
            player.Player ??= new PlayerConfig();
            clip.Id = ClipStore.IdFor(clip.Name, player.Player.Clips.Select(c => c.Id));
            player.Player.Clips.Add(clip);
        }, $"Recording '{clip.Name}' added to player '{playerId}'");
        if (error is not null)
        {
            lock (_lock) PruneClipsLocked();
            return (null, error);
        }
        return (clip, null);
    }

    /// <summary>
    /// Null when the player, the clip or the clip store is missing.
    /// </summary>
    public string? ClipPath(string playerId, string clipId)
    {
        lock (_lock)
            return (_config.FindEndpoint(playerId)?.Player?.Clips.FirstOrDefault(c => c.Id == clipId)
                is { } clip)
                ? _clips?.PathOf(clip.File) : null;
    }

    /// <summary>
    /// Play, kill and toggle keys act only on "down". Other keys go to the key engine, which
    /// decides latching from the press timing. The down time is moved back by heldMs, clamped to
    /// 0–1000 ms; heldMs 300 records the press as 300 ms before now.
    /// </summary>
    public void OnKey(string endpointId, int keyIndex, string action, int heldMs = 0)
    {
        lock (_lock)
        {
            var endpoint = _config.FindEndpoint(endpointId);
            var key = endpoint?.Keys.FirstOrDefault(k => k.Index == keyIndex);
            if (key is null) return;

            if (key.Mode == KeyMode.Play)
            {
                if (action == "down") PlayKeyLocked(endpointId, key);
                return;
            }

            if (key.Mode == KeyMode.Kill)
            {
                if (action == "down") KillAllTalkLocked(_config.FindEndpoint(endpointId)?.Name ?? endpointId);
                return;
            }

            if (key.Mode == KeyMode.Toggle)
            {
                if (action == "down")
                {
                    _keys.ToggleListen(endpointId, keyIndex);
                    RecomputeLocked();
                }
                return;
            }

            var now = _timebase.Elapsed;
            var latch = action == "down"
                ? _keys.HandleDown(endpointId, keyIndex, now - TimeSpan.FromMilliseconds(Math.Clamp(heldMs, 0, 1000)))
                : _keys.HandleUp(endpointId, keyIndex, now, _config.Settings.LatchThresholdMs, key.LatchEnabled);
            RecomputeLocked();
        }
    }

    public RoutingState LastRouting { get { lock (_lock) return _lastRouting; } }

    public int KillAllTalk(string byName)
    {
        lock (_lock) return KillAllTalkLocked(byName);
    }

    /// <summary>
    /// Releases every talk-capable key on every endpoint and counts only those whose state changed.
    /// All clients are told who did it.
    /// </summary>
    private int KillAllTalkLocked(string byName)
    {
        var released = 0;
        foreach (var endpoint in _config.Endpoints)
            foreach (var key in endpoint.Keys.Where(KeyRights.CanTalk))
                if (_keys.Release(endpoint.Id, key.Index)) released++;
        _logger.LogInformation("All talk released by {By} ({Count} keys).", byName, released);
        Events.Record("kill", $"All talk released by {byName} ({released} key(s))");
        RecomputeLocked();
        foreach (var client in _clients.Values)
            client.Push(new NoticeMessage("All talk released by " + byName + "."));
        return released;
    }

    /// <summary>
    /// Closes one crosspoint by releasing the talk keys that open it, and both releasing and
    /// un-toggling the listen keys. A fixed route cannot be closed here and is only reported back.
    /// The call fails when nothing opens the crosspoint.
    /// </summary>
    public (string? Error, IReadOnlyList<string> Released, string? FixedRoute) KillCrosspoint(string sourceId, string listenerId, string byName)
    {
        lock (_lock)
        {
            if (_config.FindEndpoint(sourceId) is null || _config.FindEndpoint(listenerId) is null)
                return ("Unknown role.", Array.Empty<string>(), null);

            var causes = RoutingEngine.CausesOf(_config, _keys, _replyTargets, sourceId, listenerId);
            var released = new List<string>();
            foreach (var key in causes.TalkKeys)
                if (_keys.Release(key.EndpointId, key.KeyIndex))
                    released.Add(KeyName(key));
            foreach (var key in causes.ListenKeys)
            {
                var changed = _keys.Release(key.EndpointId, key.KeyIndex);
                if (_keys.IsListenToggled(key.EndpointId, key.KeyIndex))
                {
                    _keys.ToggleListen(key.EndpointId, key.KeyIndex);
                    changed = true;
                }
                if (changed) released.Add(KeyName(key));
            }
            var fixedRoute = causes.FixedRoute ? "a fixed route (Routes page)" : null;

            if (released.Count == 0 && fixedRoute is null)
                return (NameOf(sourceId) + " → " + NameOf(listenerId) + " is not open.", Array.Empty<string>(), null);

            if (released.Count > 0)
            {
                RecomputeLocked();
                var text = $"{NameOf(sourceId)} → {NameOf(listenerId)} closed by {byName}: {string.Join(", ", released)}";
                _logger.LogInformation("{Text}", text);
                Events.Record("kill", text, sourceId);
                if (causes.TalkKeys.Count > 0 && _clients.TryGetValue(sourceId, out var talker))
                    talker.Push(new NoticeMessage($"Your talk to {NameOf(listenerId)} was released by {byName}."));
                if (causes.ListenKeys.Count > 0 && _clients.TryGetValue(listenerId, out var listener))
                    listener.Push(new NoticeMessage($"Listening to {NameOf(sourceId)} was turned off by {byName}."));
            }

            return (null, released, fixedRoute);
        }
    }

    /// <summary>
    /// Formats a key as "Name's key N" with the label in brackets when it has one.
    /// </summary>
    private string KeyName(KeyRef key)
    {
        var endpoint = _config.FindEndpoint(key.EndpointId);
        var label = _config.FindEndpoint(key.EndpointId)?.Keys
            .FirstOrDefault(k => k.Index == key.KeyIndex) is { } cfg && !string.IsNullOrWhiteSpace(cfg.Label)
            ? $" ({cfg.Label})" : "";
        return $"{endpoint?.Name ?? key.EndpointId}'s key {key.KeyIndex + 1}{label}";
    }

    /// <summary>
    /// Acts only when the mute state actually changes, so repeated calls log and re-route nothing.
    /// </summary>
    public void SetMuted(string endpointId, bool muted)
    {
        lock (_lock)
            if (_config.FindEndpoint(endpointId) is not null
                && (muted ? _muted.Add(endpointId) : _muted.Remove(endpointId)))
            {
                Events.Record("mute", NameOf(endpointId) + " microphone " + (muted ? "muted" : "unmuted"), endpointId);
                RecomputeLocked();
            }
    }

    /// <summary>
    /// A null value toggles. Only endpoints with a panel can be on air, and clients are updated
    /// only on a change.
    /// </summary>
    public ApiError? SetOnAir(string endpointId, bool? onAir)
    {
        lock (_lock)
        {
            if (_config.FindEndpoint(endpointId) is not { } endpoint)
                return ApiError.NotFound("Unknown role '" + endpointId + "'.");
            if (!endpoint.HasPanel)
                return $"'{endpointId}' is a {KindName(endpoint).ToLowerInvariant()}; only a role's panel shows ON AIR.";
            var value = onAir ?? !_onAir.Contains(endpointId);
            if (value ? _onAir.Add(endpointId) : _onAir.Remove(endpointId))
            {
                Events.Record("talk", NameOf(endpointId) + " " + (value ? "is on air" : "is off air"), endpointId);
                PushStatesLocked();
            }
            return null;
        }
    }

    /// <summary>
    /// Reads and sets under one reentrant lock, so no other change can land in between.
    /// </summary>
    public void ToggleMuted(string endpointId)
    {
        lock (_lock) SetMuted(endpointId, !_muted.Contains(endpointId));
    }

    /// <summary>
    /// Holding the lock keeps other key events from landing between the press and the release.
    /// </summary>
    public void PressKey(string endpointId, int keyIndex)
    {
        lock (_lock)
        {
            OnKey(endpointId, keyIndex, "down");
            OnKey(endpointId, keyIndex, "up");
        }
    }

    /// <summary>
    /// Null when the endpoint is unknown or the last routing has no state for it.
    /// </summary>
    public object? GetControlState(string endpointId)
    {
        lock (_lock)
        {
            var endpoint = _config.FindEndpoint(endpointId);
            if (endpoint is null || !_lastRouting.Endpoints.TryGetValue(endpointId, out var state)) return null;
            return new
            {
                endpointId = endpoint.Id,
                endpointName = endpoint.Name,
                online = IsOnlineLocked(endpointId),
                muted = _muted.Contains(endpointId),
                onAir = _onAir.Contains(endpointId),
                replyTarget = state.ReplyTargetName,
                replyTally = state.ReplyTally,
                keys = endpoint.Keys.OrderBy(k => k.Index).Select(k =>
                {
                    var s = state.Keys.FirstOrDefault(s => s.Index == k.Index);
                    var presence = KeyPresenceLocked(endpointId, k);
                    var playRemaining = k.Mode == KeyMode.Play ? RemainingLocked(k) : null;
                    return new
                    {
                        index = k.Index,
                        label = KeyLabels.Display(k, _config),
                        mode = k.Mode.ToString(),
                        canTalk = KeyRights.CanTalk(k),
                        canListen = KeyRights.CanListen(k),
                        talkActive = s?.TalkActive ?? false,
                        listenActive = s?.ListenActive ?? false,
                        incomingTally = s?.IncomingTally ?? false,
                        talkerName = s?.TalkerName,
                        playing = playRemaining.HasValue,
                        playRemainingMs = playRemaining,
                        online = presence?.Online,
                        total = presence?.Total,
                        me = presence?.Me ?? false,
                        target = k.Target is null ? null : new
                        {
                            kind = k.Target.Kind.ToString(),
                            id = k.Target.Id,
                            name = k.Target.Kind switch
                            {
                                TargetKind.Endpoint => _config.FindEndpoint(k.Target.Id)?.Name,
                                TargetKind.Group => _config.FindGroup(k.Target.Id)?.Name,
                                TargetKind.All => "All",
                                _ => null
                            } ?? k.Target.Id
                        }
                    };
                }).ToArray()
            };
        }
    }

    public void PushCurrentState(string endpointId)
    {
        lock (_lock)
        {
            if (_clients.TryGetValue(endpointId, out var client)
                && _lastRouting.Endpoints.TryGetValue(endpointId, out var state))
                client.Push(StateFor(endpointId, state));
        }
    }

    /// <summary>
    /// Builds the state message and, when the endpoint has play keys, adds each one's remaining
    /// playback time.
    /// </summary>
    private StateMessage StateFor(string endpointId, EndpointRuntimeState state)
    {
        var keys = _config.FindEndpoint(endpointId)?.Keys;
        var message = SignalingSession.BuildState(state, _muted.Contains(endpointId),
            index => keys?.FirstOrDefault(k => k.Index == index) is { } k ? KeyPresenceLocked(endpointId, k) : null, _onAir.Contains(endpointId));
        if (keys is null || keys.All(k => k.Mode != KeyMode.Play)) return message;
        return message with
        {
            Keys = message.Keys.Select(d =>
                keys.FirstOrDefault(k => k.Index == d.Index) is { Mode: KeyMode.Play } key
                    ? d with { PlayRemainingMs = RemainingLocked(key) }
                    : d).ToArray()
        };
    }

    /// <summary>
    /// Counts the distinct recipients of a key and how many are online, and notes whether the
    /// endpoint itself is among them. Example: a group of A, B and C plus endpoint D, with A and D
    /// online, gives 2 of 4. Null for keys without a target, for reply, kill and play keys, for any
    /// all target and when there are no recipients.
    /// </summary>
    private (int Online, int Total, bool Me)? KeyPresenceLocked(string endpointId, KeyConfig key)
    {
        if (key.Target is null || key.Mode is KeyMode.Reply or KeyMode.Kill or KeyMode.Play) return null;
        var recipients = new HashSet<string>();
        foreach (var target in key.AllTargets())
        {
            if (target.Kind == TargetKind.All) return null;
            if (target.Kind == TargetKind.Group)
                recipients.UnionWith(_config.FindGroup(target.Id)?.Members.Select(m => m.EndpointId) ?? Array.Empty<string>());
            else
                recipients.Add(target.Id);
        }
        return recipients.Count == 0 ? null : (recipients.Count(IsOnlineLocked), recipients.Count, recipients.Contains(endpointId));
    }

    /// <summary>
    /// Pushes state to each registered client that has a routing entry, except the one named.
    /// </summary>
    private void PushStatesLocked(string? except = null)
    {
        foreach (var (id, client) in _clients)
            if (id != except && _lastRouting.Endpoints.TryGetValue(id, out var state))
                client.Push(StateFor(id, state));
    }

    private readonly HashSet<string> _muted = new();
    private readonly HashSet<string> _onAir = new();
    /// <summary>
    /// Time of the last call per endpoint and key, used for the 1 s call throttle.
    /// </summary>
    private readonly Dictionary<(string, int), DateTime> _lastCall = new();
    /// <summary>
    /// Pending one-shot save of level changes; null when nothing is waiting.
    /// </summary>
    private Timer? _pendingSave;
}
