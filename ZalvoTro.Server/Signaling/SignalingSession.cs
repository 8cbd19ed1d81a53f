using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading.Channels;
using ZalvoTro.Core;
using ZalvoTro.Media;
using Microsoft.Extensions.Logging;

namespace ZalvoTro.Server.Signaling;

/// <summary>
/// One client's signaling connection over WebSocket.
/// <para>
/// Sequence: the client connects with <c>hello</c> naming its endpoint; the server registers it with the
/// engine and sends <c>welcome</c>; the client builds its RTP peer connection and sends an SDP <c>offer</c>;
/// the server builds a <see cref="WebRtcClientSession"/> and answers, after which trickled ICE candidates
/// from the client are added to it. While this runs, key/mute/call/volume messages from the client feed the
/// engine, and pushes from the engine go out.
/// </para>
/// <para>Sends are serialized with a lock — WebSocket sends are not concurrent-safe.</para>
/// </summary>
public sealed class SignalingSession
{
	/// <summary>
	/// Version announced in the welcome: the server assembly's informational version.
	/// </summary>
	public static readonly string ServerVersion =
		typeof(SignalingSession).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
			.OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "0.0.0.0";

	/// <summary>The explanation a role from the internet is told when the license has no internet use.</summary>
	public const string NoInternetUseText = "The license of this installation does not include internet use: ZalvoTro can only be used on the local network.";

	private readonly WebSocket _socket;
	private readonly ZalvoTroSystem _system;
	private readonly ILogger _logger;
	/// <summary>
	/// One send or close at a time. Close frames take the same lock, so a close never lands in the
	/// middle of a message frame.
	/// </summary>
	private readonly SemaphoreSlim _sendLock = new(1, 1);

	/// <summary>
	/// Messages from the server that must not be lost — everything but level meters. Bounded: when the queue
	/// fills the client is dropped; it reconnects and syncs from a fresh snapshot.
	/// </summary>
	private readonly Channel<SignalingMessage> _pushQueue = Channel.CreateBounded<SignalingMessage>(
		new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.Wait });
	/// <summary>
	/// Level meters: there is never more than one worth sending, so keep the newest and drop the rest.
	/// </summary>
	private readonly Channel<SignalingMessage> _levelsQueue = Channel.CreateBounded<SignalingMessage>(
		new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });
	private const int MaxMessageBytes = 65536; // messages are a few hundred bytes
	/// <summary>How long the close handshake may take before the connection is torn down regardless.</summary>
	private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);
	/// <summary>
	/// Set only once hello has registered the role; until then logs show "(unknown)".
	/// </summary>
	private string? _endpointId;
	private bool _registered;
	private WebRtcClientSession? _mediaSession;
	/// <summary>
	/// Kept so the media session's Closed handler and the push pump can end the whole session, not
	/// just their own part.
	/// </summary>
	private CancellationTokenSource? _sessionCts;
	/// <summary>
	/// Set when the client's close frame arrives. It makes the later unregister a plain disconnect
	/// instead of a lost connection.
	/// </summary>
	private volatile bool _closedByClient;
	/// <summary>The server asked this role to yield; the close is acknowledged but not a drop.</summary>
	private volatile bool _closeRequested;
	/// <summary>
	/// One delegate instance is handed to both RegisterClient and UnregisterClient. The system
	/// compares it to tell this session's registration from one that has since replaced it.
	/// </summary>
	private readonly Action<SignalingMessage> _push;
	private readonly string? _internetAddress;
	private readonly string? _clientAddress;
	private readonly Func<System.Net.IPAddress?> _publicAddress;

	public SignalingSession(WebSocket socket, ZalvoTroSystem system, ILogger logger, string? internetAddress = null,
		Func<System.Net.IPAddress?>? publicAddress = null, string? clientAddress = null)
	{
		_socket = socket;
		_system = system;
		_logger = logger;
		_internetAddress = internetAddress;
		_clientAddress = clientAddress;
		// A missing public-address source yields null, so callers need no null check.
		_publicAddress = publicAddress ?? (() => null);
		_push = Push;
	}

	/// <summary>
	/// Level meters keep only the newest; everything else waits its turn, and a client that cannot keep up
	/// with that is dropped.
	/// </summary>
	private void Push(SignalingMessage message)
	{
		// The levels queue holds one message and drops the oldest, so this write replaces any
		// unsent meter instead of waiting.
		if (message is LevelsMessage)
		{
			_levelsQueue.Writer.TryWrite(message);
			return;
		}
		// TryWrite fails when 256 messages are waiting or the queue is already completed.
		// TryComplete succeeds only the first time, so the warning is logged once. Completing the
		// queue makes the pump send what is queued, then close the socket.
		if (!_pushQueue.Writer.TryWrite(message) && _pushQueue.Writer.TryComplete())
			_logger.LogWarning("Endpoint {EndpointId} cannot keep up with the server's messages; closing it so it reconnects.",
				_endpointId ?? "(unknown)");
	}

	/// <summary>Pure mapping engine → welcome message. Exposed for tests.</summary>
	public static WelcomeMessage BuildWelcome(EndpointConfig endpoint, ZalvoTroConfig? config = null)
	{
		// The descriptors carry the display label, key type, and color where the configuration says so.
		var keys = endpoint.Keys.OrderBy(k => k.Index)
			.Select(k => new KeyDescriptor(
				Index: k.Index,
				Label: config is not null ? KeyLabels.Display(k, config) : k.Label,
				Mode: k.Mode.ToString(),
				TargetKind: k.Target?.Kind.ToString(),
				TargetId: k.Target?.Id,
				TargetEndpointId: null,
				LatchEnabled: k.LatchEnabled,
				ListenGain: k.ListenGain,
				CarriesAudio: RoutingEngine.CarriesAudio(k),
				KeyType: KeyTypes.Of(k, config ?? new ZalvoTroConfig()),
				KeyColor: KeyTypes.ColorOf(k, config ?? new ZalvoTroConfig()),
				CanTalk: KeyRights.CanTalk(k),
				CanListen: KeyRights.CanListen(k),
				ClipMs: config is not null ? KeyLabels.PlayClip(k, config)?.DurationMs : null))
			.ToArray();
		var s = config?.Settings;
		// Without a config, the gain range falls back to -48..24 dB and the call time to 10
		// seconds.
		return new WelcomeMessage(endpoint.Id, endpoint.Name, ServerVersion, endpoint.Kind.ToString(),
			endpoint.Profile.ToString(), endpoint.MasterGain, endpoint.DuckingAmount, keys,
			s?.GainMinDb ?? -48f, s?.GainMaxDb ?? 24f, endpoint.InputGainDb,
			s?.CallSeconds ?? 10);
	}

	/// <summary>
	/// Pure mapping engine state → wire state snapshot. <paramref name="presence"/> supplies each key's presence
	/// display (the same one the outputs show); it yields null for keys without one.
	/// </summary>
	public static StateMessage BuildState(EndpointRuntimeState state, bool muted,
		Func<int, (int Online, int Total, bool Me)?>? presence = null, bool onAir = false) => new(
		state.Keys.Select(k =>
		{
			var p = presence?.Invoke(k.Index);
			// A key without presence uses the shorter constructor, so its presence fields keep
			// their defaults.
			return p is { } v
				? new KeyStateDescriptor(k.Index, k.TalkActive, k.ListenActive, k.IncomingTally, k.TalkerName,
					Online: v.Online, Targets: v.Total, IncludesSelf: v.Me)
				: new KeyStateDescriptor(k.Index, k.TalkActive, k.ListenActive, k.IncomingTally, k.TalkerName);
		}).ToArray(),
		state.ReplyTargetName, state.ReplyTally, state.ReplyTallyFrom, muted, onAir);

	/// <summary>Runs the session until the WebSocket closes or <paramref name="cancellation"/> fires.</summary>
	public async Task RunAsync(CancellationToken cancellation)
	{
		// Linked so shutdown cancels the session, while cancelling the session itself leaves the
		// caller's token alone.
		using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		// Published before the pump starts, because the pump and the media Closed handler both
		// cancel through it.
		_sessionCts = sessionCts;
		// The pump runs alongside the receive loop from the start, so pushes queued during hello
		// go out while reading continues.
		var pushPump = PumpPushesAsync(sessionCts.Token);
		// Reads come in 16 KiB chunks; a longer message arrives as several receives and is joined
		// in messageBytes.
		var buffer = new byte[16 * 1024];
		// Reused across messages: a fresh MemoryStream is an allocation per message in a per-connection
		// hot path.
		var messageBytes = new MemoryStream();
		try
		{
			// CloseSent keeps the loop reading after the pump has sent the server's close, so the
			// client's answering close frame is still received.
			while (_socket.State is WebSocketState.Open or WebSocketState.CloseSent && !sessionCts.IsCancellationRequested)
			{
				// Resets the length but keeps the capacity, so the stream is reused for the next
				// message.
				messageBytes.SetLength(0);
				WebSocketReceiveResult received;
				do
				{
					received = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), sessionCts.Token);
					if (received.MessageType == WebSocketMessageType.Close)
					{
						_closedByClient = true;
						// Complete the close handshake (RFC 6455).
						await CloseOutputAsync(null, sessionCts.Token);
						// The return goes through the finally below, which stops the pump and
						// unregisters.
						return;
					}
					// The limit applies to the whole message across all fragments, checked before
					// writing. A message of exactly 65536 bytes passes; 65537 closes the
					// connection.
					if (messageBytes.Length + received.Count > MaxMessageBytes)
					{
						_logger.LogWarning("Endpoint {EndpointId}: message over {Limit} bytes; closing.", _endpointId ?? "(unknown)", MaxMessageBytes);
						await CloseOutputAsync("Message too big.", sessionCts.Token, WebSocketCloseStatus.MessageTooBig);
						return;
					}
					messageBytes.Write(buffer, 0, received.Count);
				}
				while (!received.EndOfMessage);

				// GetBuffer avoids a copy. The length bound matters because the buffer can be
				// larger than the message and hold bytes from earlier, longer messages.
				var json = Encoding.UTF8.GetString(messageBytes.GetBuffer(), 0, (int)messageBytes.Length);
				// Messages are handled one at a time in arrival order. The next receive waits
				// until this handler finishes.
				await HandleMessageAsync(json, sessionCts.Token);
			}
		}
		catch (OperationCanceledException)
		{
			// shutdown or client gone
		}
		catch (WebSocketException ex)
		{
			_logger.LogInformation("WebSocket closed abruptly for endpoint {EndpointId}: {Message}", _endpointId ?? "(unknown)", ex.Message);
		}
		finally
		{
			// The cancel stops the pump, including one stuck in a send to a client that is gone.
			sessionCts.Cancel();
			// The pump catches cancellation and socket errors itself, so this waits for its last
			// send to unwind before the media session and registration go.
			await pushPump.ConfigureAwait(false);
			// The media session goes before unregistering, so the mixer stops using it before the
			// role is handed back.
			ReleaseMediaSession();
			// Only a session whose hello succeeded unregisters. Passing _push makes the call do
			// nothing if a newer session has taken the role over.
			if (_registered && _endpointId is not null)
				// Hold the role for the reconnect grace only when the connection was lost, not when the client or the server closed it.
				_system.UnregisterClient(_endpointId, _push, connectionLost: !_closedByClient && !_closeRequested);
			_logger.LogInformation("Signaling session ended for endpoint {EndpointId}.", _endpointId ?? "(unknown)");
		}
	}

	private async Task HandleMessageAsync(string json, CancellationToken cancellation)
	{
		SignalingMessage message;
		try
		{
			message = SignalingJson.Deserialize(json);
		}
		catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or ArgumentException)
		{
			_logger.LogWarning("Invalid signaling message: {Message}", ex.Message);
			// A message that cannot be parsed gets an error reply; the connection stays open.
			await SendAsync(new ErrorMessage("invalid-message", "Message could not be parsed."), cancellation);
			return;
		}

		// Protocol errors are messages the client must hear, not reasons to drop it.
		try
		{
			await DispatchAsync(message, cancellation);
		}
		catch (Exception ex) when (ex is not OperationCanceledException and not WebSocketException)
		{
			_logger.LogWarning(ex, "Endpoint {EndpointId}: message {Type} failed.", _endpointId ?? "(unknown)", message?.GetType().Name);
			await SendAsync(new ErrorMessage("invalid-message", "The message could not be handled."), cancellation);
		}
	}

	private async Task DispatchAsync(SignalingMessage message, CancellationToken cancellation)
	{
		switch (message)
		{
			case HelloMessage hello:
				await HandleHelloAsync(hello, cancellation);
				break;
			case OfferMessage offer:
				await HandleOfferAsync(offer, cancellation);
				break;
			case IceMessage ice:
				// A candidate with no text, or one that arrives before an offer has made a media
				// session, is dropped without a reply.
				if (!string.IsNullOrEmpty(ice.Candidate) && _mediaSession is { } media)
					media.AddIceCandidate(ice.Candidate, ice.SdpMid, ice.SdpMLineIndex);
				break;
			// The `when` guards below send these messages, if they arrive before hello, to the
			// default branch, where they get "unexpected-message".
			case KeyMessage key when _registered && _endpointId is not null:
				// Any other action is ignored without a reply.
				if (key.Action is "down" or "up")
					_system.OnKey(_endpointId, key.Index, key.Action, key.HeldMs);
				break;
			case ListenToggleMessage listen when _registered && _endpointId is not null:
				_system.OnListenToggle(_endpointId, listen.Index);
				break;
			case MuteMessage mute when _registered && _endpointId is not null:
				_system.SetMuted(_endpointId, mute.Muted);
				break;
			case CallMessage call when _registered && _endpointId is not null:
				_system.OnCall(_endpointId, call.Index);
				break;
			case VolumeMessage volume when _registered && _endpointId is not null:
				_system.OnVolume(_endpointId, volume.KeyIndex, volume.Gain);
				break;
			case QualityMessage quality when _registered && _endpointId is not null:
				_system.OnClientQuality(_endpointId, quality.LossPct, quality.JitterMs);
				break;
			case InputGainMessage gain when _registered && _endpointId is not null:
				_system.OnInputGain(_endpointId, gain.GainDb);
				break;
			default:
				await SendAsync(new ErrorMessage("unexpected-message", "Message type not handled by the server."), cancellation);
				break;
		}
	}

	private async Task HandleHelloAsync(HelloMessage hello, CancellationToken cancellation)
	{
		// A second hello is refused, so one connection never switches roles.
		if (_registered)
		{
			await SendAsync(new ErrorMessage("already-registered", "Hello was already received."), cancellation);
			return;
		}
		if (string.IsNullOrEmpty(hello.EndpointId))
		{
			await SendAsync(new ErrorMessage("unknown-endpoint", "Hello names no role."), cancellation);
			return;
		}

		// The close callback is run by the system when another connection resumes this role, or
		// when a configuration change removes it.
		var result = _system.RegisterClient(hello.EndpointId, _push, () =>
		{
			// The server asks this role to yield: mark the close as requested and complete the queue, so the
			// pump closes the socket and the client reconnects.
			_closeRequested = true;
			// Completing the queue lets the pump send what is already queued before it closes the
			// socket.
			_pushQueue.Writer.TryComplete();
		},
			out var endpoint, hello.Pin, _internetAddress, _clientAddress, hello.Resume);
		switch (result)
		{
			case RegisterResult.UnknownEndpoint:
				_logger.LogWarning("Rejected unknown endpoint '{EndpointId}'.", hello.EndpointId);
				// Most likely the client has a stale saved id: say so in words the client's error toast shows as is.
				await SendAsync(new ErrorMessage("unknown-endpoint",
					$"Role '{hello.EndpointId}' is not configured. Create it on Config's Roles page."), cancellation);
				break;
			case RegisterResult.AlreadyConnected:
				await SendAsync(new ErrorMessage("endpoint-in-use", $"Role '{hello.EndpointId}' is already connected."), cancellation);
				break;
			case RegisterResult.PinRequired:
				await SendAsync(new ErrorMessage("pin-required", "This role is protected by a PIN."), cancellation);
				break;
			// The failed attempt has already been counted, so PinAttempts reflects it. With 5
			// allowed, the first wrong PIN leaves 4, the fourth leaves 1, and the fifth starts the
			// lockout instead.
			case RegisterResult.PinInvalid:
				// The client shows this as is — attempts left, or the lockout wait.
				var (left, lockout) = _system.PinAttempts(hello.EndpointId, _clientAddress, _internetAddress);
				await SendAsync(lockout > 0
					? new ErrorMessage("pin-invalid", $"Wrong PIN. Too many wrong PINs from this device; try again in {lockout} seconds.", 0, lockout)
					: new ErrorMessage("pin-invalid", $"Wrong PIN. {left} {(left == 1 ? "attempt" : "attempts")} left.", left), cancellation);
				break;
			case RegisterResult.PinRequiredOnInternet:
				_logger.LogWarning("Refused role '{EndpointId}' from the internet ({Address}): it has no PIN.", hello.EndpointId, _internetAddress);
				// Actionable as is: the message says what to do.
				await SendAsync(new ErrorMessage("internet-needs-pin",
					$"Role '{hello.EndpointId}' has no PIN, so it can only be used on the local network. Set a PIN for it on Config's Roles page."), cancellation);
				break;
			case RegisterResult.FeedWithoutPin:
				await SendAsync(new ErrorMessage("feed-needs-pin",
					$"Feed '{hello.EndpointId}' has no PIN yet. Set one on Config's Feeds page."), cancellation);
				break;
			case RegisterResult.WireEndpoint:
				await SendAsync(new ErrorMessage("wire-endpoint",
					$"'{hello.EndpointId}' is a wire on the server's sound card; no browser takes it."), cancellation);
				break;
			case RegisterResult.NoInternetUse:
				_logger.LogWarning("Refused role '{EndpointId}' from the internet ({Address}): the license does not include internet use.", hello.EndpointId, _internetAddress);
				await SendAsync(new ErrorMessage("no-internet-use", NoInternetUseText), cancellation);
				break;
			case RegisterResult.PlayerEndpoint:
				await SendAsync(new ErrorMessage("player-endpoint",
					$"'{hello.EndpointId}' is a player on the server; no browser takes it."), cancellation);
				break;
			// The lock can run out between the register check and this read, and PinAttempts then
			// reports 0. The minimum of 1 keeps the message from saying "0 seconds".
			case RegisterResult.PinLocked:
				// The remaining wait, at least 1 second.
				var remaining = Math.Max(1, _system.PinAttempts(hello.EndpointId, _clientAddress, _internetAddress).LockedSeconds);
				await SendAsync(new ErrorMessage("pin-locked",
					$"Too many wrong PINs from this device; try again in {remaining} seconds.", 0, remaining), cancellation);
				break;
			// Registered: RegisterResult.Ok is the only result not handled above.
			default:
				// Marked registered before the welcome goes out, so key and other messages that
				// follow are accepted.
				_endpointId = hello.EndpointId;
				_registered = true;
				_logger.LogInformation("Endpoint {EndpointId} connected{Origin} (client version {ClientVersion}).", hello.EndpointId, _internetAddress is null ? "" : $" from the internet ({_internetAddress})", hello.ClientVersion ?? "n/a");
				var config = _system.GetConfigSnapshot();
				// The endpoint is non-null whenever registration succeeded.
				await SendAsync(BuildWelcome(endpoint!, config), cancellation);
				// RegisterClient pushed state to the other clients only. This client's state is
				// queued after its welcome has been sent.
				_system.PushCurrentState(hello.EndpointId);
				break;
		}
	}

	private async Task HandleOfferAsync(OfferMessage offer, CancellationToken cancellation)
	{
		// An offer needs a registered role, because the media session is named and attached by
		// endpoint id.
		if (!_registered || _endpointId is null)
		{
			await SendAsync(new ErrorMessage("hello-required", "Send hello before the SDP offer."), cancellation);
			return;
		}
		if (string.IsNullOrEmpty(offer.Sdp))
		{
			await SendAsync(new ErrorMessage("offer-rejected", "The offer carries no SDP."), cancellation);
			return;
		}

		// A reconnect with a new offer replaces the previous session (old connection state is gone).
		ReleaseMediaSession();

		WebRtcClientSession session;
		try
		{
			// Ports come from the system's shared RTP range. The public address may be null.
			session = new WebRtcClientSession(_endpointId, _system.BuildMediaOptions(), _system.RtpPortRange, _logger, _publicAddress());
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Endpoint {EndpointId}: failed to create media session.", _endpointId);
			await SendAsync(new ErrorMessage("media-unavailable", "The server could not allocate audio resources."), cancellation);
			return;
		}
		_mediaSession = session;
		// ReferenceEquals ignores a Closed raised by a session that a newer offer or a release has
		// already replaced.
		session.Closed += () =>
		{
			if (ReferenceEquals(_mediaSession, session))
			{
				_logger.LogWarning("Endpoint {EndpointId}: audio connection lost; closing the session so the client reconnects.", _endpointId);
				// Neither close flag is set on this path, so the unregister counts as a lost
				// connection and the reconnect grace applies.
				_sessionCts?.Cancel();
			}
		};

		var answer = await session.AcceptOfferAsync(offer.Sdp);
		// A rejected offer is released at once, so no half-built session stays in _mediaSession.
		if (answer is null)
		{
			ReleaseMediaSession();
			await SendAsync(new ErrorMessage("offer-rejected", "The SDP offer could not be applied."), cancellation);
			return;
		}
		// Attached to the mixer only after the answer exists, so the mixer never gets a session
		// whose offer failed.
		_system.AttachMediaSession(_endpointId, session);
		await SendAsync(new AnswerMessage(answer), cancellation);
	}

	private void ReleaseMediaSession()
	{
		var session = _mediaSession;
		if (session is null)
			return;
		// Cleared first, so a Closed raised while the session is disposed fails the
		// ReferenceEquals check and does not end the signaling session.
		_mediaSession = null;
		// Detached before it is disposed, so the mixer stops using it before its resources go.
		_system.DetachMediaSession(session);
		session.Dispose();
	}

	private async Task PumpPushesAsync(CancellationToken cancellation)
	{
		try
		{
			var important = _pushQueue.Reader;
			Task<bool>? importantReady = null;
			Task<bool>? levelsReady = null;
			while (true)
			{
				// The `||` reads level meters only when no important message is waiting. Each
				// round sends everything that is ready before waiting again.
				while (important.TryRead(out var message) || _levelsQueue.Reader.TryRead(out message))
					await SendAsync(message, cancellation);
				// Completion finishes only after the completed queue has been read empty, so
				// nothing queued before TryComplete is lost.
				if (important.Completion.IsCompleted)
					break;
				// A pending wait is kept between rounds and only replaced once it has completed.
				if (importantReady is null)
					importantReady = important.WaitToReadAsync(cancellation).AsTask();
				// Reused across rounds, like the important wait, so no second wait is started on a
				// reader that already has one pending.
				levelsReady ??= _levelsQueue.Reader.WaitToReadAsync(cancellation).AsTask();
				var ready = await Task.WhenAny(importantReady, levelsReady);
				if (ready == importantReady)
					importantReady = null;
				else
					levelsReady = null;
				// Rethrows cancellation from the wait. A false result from a completed queue ends
				// the loop on the next Completion check.
				await ready;
			}
			// Reached only when the important queue was completed: overflow in Push or a yield
			// request from the system.
			await CloseOutputAsync("Closed by the server.", cancellation);
			// Gives the client CloseTimeout (2 s) to answer the close before the receive loop is
			// cancelled.
			_sessionCts?.CancelAfter(CloseTimeout);
		}
		catch (OperationCanceledException)
		{
		}
		catch (WebSocketException)
		{
		}
	}

	/// <summary>Sends our close frame while the socket is open or the peer's close has been received; serialized with sends.</summary>
	private async Task CloseOutputAsync(string? reason, CancellationToken cancellation, WebSocketCloseStatus status = WebSocketCloseStatus.NormalClosure)
	{
		await _sendLock.WaitAsync(cancellation);
		try
		{
			// No second close frame is sent once ours is out, nor on an aborted or closed socket.
			if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
				await _socket.CloseOutputAsync(status, reason, cancellation);
		}
		finally
		{
			_sendLock.Release();
		}
	}

	private async Task SendAsync(SignalingMessage message, CancellationToken cancellation)
	{
		// Serialized outside the lock, so the lock is held only for the socket send.
		var bytes = Encoding.UTF8.GetBytes(SignalingJson.Serialize(message));
		await _sendLock.WaitAsync(cancellation);
		try
		{
			// A message to a socket that is no longer Open is dropped without error.
			if (_socket.State == WebSocketState.Open)
				await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancellation);
		}
		finally
		{
			_sendLock.Release();
		}
	}
}
