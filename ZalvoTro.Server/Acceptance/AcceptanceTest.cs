using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ZalvoTro.Media;
using ZalvoTro.Media.Acceptance;
using Microsoft.Extensions.Logging;

namespace ZalvoTro.Server.Acceptance;

/// <summary>
/// Runs the acceptance test: an echo session through which the browser
/// measures its round trip, and a load test on the mixer. Reports carry the
/// machine's details, so acceptance can be read per machine.
/// </summary>
public sealed partial class AcceptanceTest
{
	/// <summary>
	/// The echo timer closes the session after this long, even if the browser never stops it.
	/// </summary>
	private static readonly TimeSpan EchoLimit = TimeSpan.FromMinutes(2);

	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
	{
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() }
	};

	/// <summary>The local session the browser measures its round trip through: its own audio, nothing else.</summary>
	private const string EchoId = "~echo";

	private readonly MixerEngine _mixer;
	private readonly ZalvoTroSystem _system;
	private readonly string _folder;
	private readonly string _version;
	private readonly Microsoft.Extensions.Logging.ILogger _logger;
	private readonly object _lock = new();

	private WebRtcClientSession? _echo;
	private Timer? _echoTimer;
	private LoadTest? _load;
	private CancellationTokenSource? _stop;
	private LatencyResult? _latency;
	private string? _lastReport;
	private string? _problem;

	public AcceptanceTest(MixerEngine mixer, ZalvoTroSystem system, string folder, string version, Microsoft.Extensions.Logging.ILogger logger)
	{
		_mixer = mixer;
		_system = system;
		_folder = folder;
		_version = version;
		_logger = logger;
	}

	/// <summary>
	/// Opens the echo session: the browser hears its own audio back, so the
	/// round trip covers the whole path. Refused while a load test runs.
	/// Only one echo at a time: each answer replaces the standing one.
	/// </summary>
	public async Task<(string? Sdp, ApiError? Error)> StartEchoAsync(string offer)
	{
		// The string converts implicitly to a 400 ApiError.
		if (string.IsNullOrWhiteSpace(offer)) return (null, "The offer carries no SDP.");
		lock (_lock)
			if (_load is not null) return (null, ApiError.Conflict("A test is running."));
		// Called outside the lock, because it takes the lock itself and then removes the old
		// session from the mixer.
		StopEcho();

		WebRtcClientSession session;
		try
		{
			session = new WebRtcClientSession(EchoId, _system.BuildMediaOptions(), _system.RtpPortRange, _logger);
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Test: the echo session could not be created.");
			return (null, ApiError.Conflict("The server could not allocate audio resources."));
		}

		// Awaited outside the lock, since a lock cannot span an await; the state is checked again
		// once the answer is in.
		var answer = await session.AcceptOfferAsync(offer);
		if (answer is null)
		{
			session.Dispose();
			return (null, "The SDP offer could not be applied.");
		}
		lock (_lock)
		{
			// A load test or another echo may have started while the offer was applied:
			// the test refuses this echo, an echo is replaced (the lock is re-entered).
			if (_load is not null)
			{
				session.Dispose();
				return (null, ApiError.Conflict("A test is running."));
			}
			StopEcho();
			_echo = session;
			// Fires once: an infinite period means the timer never repeats.
			_echoTimer = new Timer(_ => StopEcho(), null, EchoLimit, Timeout.InfiniteTimeSpan);
		}
		// Subscribed only after the session is stored, so a close from the browser finds it in
		// _echo and takes it down.
		session.Closed += StopEcho;
		_mixer.AddSession(session);
		// Routes the echo session only to itself, so the browser hears nothing but its own audio.
		_mixer.SetTestRouting(new RoutingTable(new Dictionary<string, RouteEntry[]>
		{
			[EchoId] = new[] { new RouteEntry(EchoId, 1f, false, true, false) }
		}));
		return (answer, null);
	}

	/// <summary>Takes the echo route down and removes its session.</summary>
	public void StopEcho()
	{
		WebRtcClientSession? echo;
		lock (_lock)
		{
			echo = _echo;
			_echo = null;
			_echoTimer?.Dispose();
			_echoTimer = null;
		}
		if (echo is null) return;
		// The test route is cleared before the session leaves the mixer.
		_mixer.SetTestRouting(RoutingTable.Empty);
		_mixer.RemoveSession(echo);
		echo.Dispose();
	}

	/// <summary>Starts the test as a background run and returns at once.</summary>
	public ApiError? Start(LatencySample? sample, string measuredFrom)
	{
		StopEcho();
		// Spare ports, worked example: a range of 10000-10999 with 20 sessions gives 1000 - 20 -
		// 16 = 964. A missing or inverted range gives null.
		var options = _system.BuildMediaOptions();
		// The synthetic sessions are capped at the free RTP ports, keeping
		// a margin of 16, so the test does not run out of audio ports.
		int? spare = options.RtpPortStart > 0 && options.RtpPortEnd >= options.RtpPortStart
			? Math.Max(0, options.RtpPortEnd - options.RtpPortStart + 1 - _mixer.SessionCount - 16)
			: null;

		LoadTest load;
		CancellationTokenSource stop;
		lock (_lock)
		{
			// The check and the assignment of _load happen under one lock, so two concurrent
			// starts cannot both run.
			if (_load is not null) return ApiError.Conflict("A test is running.");
			_latency = sample is null ? null : LatencyResult.From(sample, measuredFrom);
			_problem = null;
			load = _load = new LoadTest(_mixer, options, _system.RtpPortRange, spare, _logger);
			stop = _stop = new CancellationTokenSource();
		}
		var started = DateTime.Now;
		var online = _system.GetConfigSnapshot().Endpoints.Count(e => _system.IsConnected(e.Id));
		_system.Events.Record("engine", "Acceptance test started");

		// Runs unawaited. Failures go to _problem, which State reports, rather than to the caller.
		_ = Task.Run(async () =>
		{
			try
			{
				var result = await load.RunAsync(stop.Token);
				// A stopped run writes no report and leaves _lastReport as it was.
				if (result.Limit == "stopped") { _system.Events.Record("engine", "Acceptance test stopped"); return; }
				var settings = _system.GetConfigSnapshot().Settings;
				// The id is the start time as yyyyMMdd-HHmmss, the shape ReportId accepts, so List
				// and Get find the file.
				var report = new TestReport(
					started.ToString("yyyyMMdd-HHmmss"), started, DateTime.Now, _version, MachineInfo.Current(),
					new TestSettings(settings.OpusBitrate, settings.UploadBitrate, options.OpusComplexity, settings.JitterTargetDepth),
					online, _latency, result);
				Directory.CreateDirectory(_folder);
				await File.WriteAllTextAsync(Path.Combine(_folder, report.Id + ".json"), JsonSerializer.Serialize(report, JsonOptions));
				lock (_lock) _lastReport = report.Id;
				_system.Events.Record("engine", $"Acceptance test: {result.SafeEndpoints} endpoints safe");
			}
			catch (Exception exception)
			{
				_logger.LogError(exception, "Test: the load test failed.");
				lock (_lock) _problem = exception.Message;
			}
			finally
			{
				// _stop is cleared under the lock before disposal, so Stop never cancels a
				// disposed source. Clearing _load allows the next Start.
				lock (_lock) { _load = null; _stop = null; }
				stop.Dispose();
			}
		});
		return null;
	}

	public void Stop()
	{
		// Only cancels the run; the background task clears the state itself when it ends.
		lock (_lock) _stop?.Cancel();
		StopEcho();
	}

	/// <summary>
	/// Latency is reported only while a test runs.
	/// </summary>
	public object State()
	{
		lock (_lock)
			return new
			{
				running = _load is not null,
				current = _load?.Current ?? 0,
				steps = _load?.Steps ?? Array.Empty<LoadStep>(),
				latency = _load is not null ? _latency : null,
				lastReport = _lastReport,
				problem = _problem
			};
	}

	/// <summary>The shape of a report id: the start time, to the second.</summary>
	[GeneratedRegex("^\\d{8}-\\d{6}$")]
	private static partial Regex ReportId();

	/// <summary>The saved reports, newest first.</summary>
	public IReadOnlyList<object> List()
	{
		if (!Directory.Exists(_folder)) return Array.Empty<object>();
		// Files whose names do not have the id shape are ignored, and unreadable reports are
		// dropped. The ids sort as strings in time order, so descending order puts the newest
		// first.
		return Directory.EnumerateFiles(_folder, "*.json")
			.Select(Path.GetFileNameWithoutExtension).Where(id => ReportId().IsMatch(id!))
			.OrderDescending().Select(Get).OfType<TestReport>()
			.Select(r => (object)new { r.Id, r.Started, r.Version, safeEndpoints = r.Load.SafeEndpoints, oneWayMs = r.Latency?.OneWayMs }).ToList();
	}

	public TestReport? Get(string id)
	{
		// Only an id of the report shape becomes a path, so no other file is ever read.
		if (!ReportId().IsMatch(id)) return null;
		var path = Path.Combine(_folder, id + ".json");
		try { return File.Exists(path) ? JsonSerializer.Deserialize<TestReport>(File.ReadAllText(path), JsonOptions) : null; }
		catch (Exception exception) when (exception is JsonException or IOException)
		{
			_logger.LogWarning("Test: report {Id} could not be read: {Message}", id, exception.Message);
			return null;
		}
	}

	public bool Delete(string id)
	{
		var path = Path.Combine(_folder, id + ".json");
		// Returns false for a malformed id or a report that does not exist.
		if (!ReportId().IsMatch(id) || !File.Exists(path)) return false;
		File.Delete(path);
		return true;
	}
}
