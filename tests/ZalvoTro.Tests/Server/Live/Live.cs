/*
 * Test helpers for driving a running server end to end. Start writes a fixed endpoint and group
 * configuration into the factory's data folder before the host is built. Signal wraps a /signal
 * WebSocket whose background reader parses each message as JSON and queues it on a channel, which
 * Next and the other readers filter. Peer is an RTP peer that offers Opus audio, decodes what it
 * receives and tracks the loudest sample. A test usually starts the server, says hello through a
 * Signal, exchanges offer and answer over that same Signal with Peer.Connect, then feeds the Peer
 * packets from Tone; Osc and FreeUdpPort serve the OSC and UDP settings.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Concentus;
using Concentus.Enums;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using ZalvoTro.Server;
using ZalvoTro.Server.Licensing;

namespace ZalvoTro.Tests.Server.Live;

/// <summary>The live jobs' test bench: a server with a small crew, its /signal clients, their audio, OSC.</summary>
internal static class Live
{
    /// <summary>
    /// The plain PIN that tests send; only its hash goes into the configuration.
    /// </summary>
    public const string Pin = "4321";
    /// <summary>
    /// Hashed once and written into both PIN-protected endpoints, dave and cam, so a hello carrying
    /// Pin matches either of them.
    /// </summary>
    private static readonly string PinHash = PinHasher.Hash(Pin);

    /// <summary>alice, bob and carol (priority) in the group crew; dave and the feed cam have the PIN; desk is a wire, jingles a player.</summary>
    public static ServerFactory Start(License? license = null, int silentTalkMinutes = 0, params (string, string)[] settings)
    {
        // A null license falls back to Unlimited here, so Start always runs the server behind the
        // test licence replacement.
        var server = new ServerFactory(settings) { License = license ?? License.Unlimited };
        // The $$ raw string keeps single braces as literal JSON, and only {{PinHash}} and
        // {{silentTalkMinutes}} are interpolated.
        var config = $$"""
        { "endpoints": [
            { "id": "alice", "name": "Alice", "kind": "Role", "releaseTone": "Beep", "keys": [
              { "index": 0, "label": "Crew", "mode": "Talk", "target": { "kind": "Group", "id": "crew" } },
              { "index": 1, "label": "Bob", "mode": "Listen", "target": { "kind": "Endpoint", "id": "bob" } },
              { "index": 2, "label": "Call Bob", "mode": "Call", "target": { "kind": "Endpoint", "id": "bob" } } ] },
            { "id": "bob", "name": "Bob", "kind": "Role", "keys": [
              { "index": 0, "label": "Crew", "mode": "TalkListen", "target": { "kind": "Group", "id": "crew" } },
              { "index": 1, "label": "Alice", "mode": "Talk", "target": { "kind": "Endpoint", "id": "alice" } } ] },
            { "id": "carol", "name": "Carol", "kind": "Role", "priority": true, "keys": [
              { "index": 0, "label": "Crew", "mode": "Talk", "target": { "kind": "Group", "id": "crew" } } ] },
            { "id": "dave", "name": "Dave", "kind": "Role", "pinHash": "{{PinHash}}" },
            { "id": "cam", "name": "Cam", "kind": "Feed", "pinHash": "{{PinHash}}" },
            { "id": "desk", "name": "Desk", "kind": "Wire", "wire": { "type": "Send", "output": { "deviceId": "none", "deviceName": "None" } } },
            { "id": "jingles", "name": "Jingles", "kind": "Player", "player": { "clips": [] } } ],
          "groups": [ { "id": "crew", "name": "Crew", "members": [ { "endpointId": "alice" }, { "endpointId": "bob" }, { "endpointId": "carol" } ] } ],
          "settings": { "silentTalkMinutes": {{silentTalkMinutes}} } }
        """;
        // This is the same path ServerFactory passes as ConfigPath; the factory builds its host
        // lazily on first use, so the file is in place before the server reads it.
        var path = Path.Combine(server.DataFolder, "config", "zalvotro-config.json");
        // The factory's temp data folder is new and has no config subfolder yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, config);
        return server;
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port, which is read back before the probe
    /// is disposed; the port is free at that moment but not held.
    /// </summary>
    public static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Asserts a success status first, with the code and body in the failure message, and only then
    /// parses the body as JSON.
    /// </summary>
    public static async Task<JsonNode> Json(this HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>Polls until the condition holds (at most 5 s).</summary>
    public static async Task Eventually(Func<bool> condition, string what)
    {
        // The condition is checked before each 20 ms wait, so one that already holds returns at
        // once; the assertion fails on the first false check after 5 s, with "Never: " plus the
        // description.
        for (var until = DateTime.UtcNow.AddSeconds(5); !condition(); await Task.Delay(20))
            Assert.True(DateTime.UtcNow < until, "Never: " + what);
    }

    /// <summary>An OSC 1.0 message with int and string arguments.</summary>
    public static byte[] Osc(string address, params object[] args)
    {
        var bytes = new List<byte>();
        // OSC strings end in at least one zero byte and are padded to a 4-byte boundary, and
        // do-while guarantees that terminator: "/a" gets 2 zeros to make 4 bytes, while "/abc"
        // gets 4 zeros to make 8.
        void Text(string s) { bytes.AddRange(Encoding.UTF8.GetBytes(s)); do bytes.Add(0); while (bytes.Count % 4 != 0); }
        Text(address);
        // The type tag string has one letter per argument: Osc("/x", 1, "a") gives ",is".
        Text("," + string.Concat(args.Select(a => a is int ? "i" : "s")));
        // Ints go out as 4-byte big-endian values; any other argument is cast to string, so a
        // value of another type throws InvalidCastException.
        foreach (var arg in args)
            if (arg is int i) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, i); bytes.AddRange(b); }
            else Text((string)arg);
        return bytes.ToArray();
    }

    /// <summary>A tone as 20 ms Opus packets, as LoadTest.TonePackets makes them.</summary>
    public static byte[][] Tone(double amplitude, int frequency = 440, int frames = 50)
    {
        // 48 kHz mono VOIP matches the decoder that Peer creates.
        using var encoder = OpusCodecFactory.CreateEncoder(48_000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        // 960 samples is one 20 ms frame at 48 kHz, so the default 50 frames make one second.
        var pcm = new short[960];
        // 1275 bytes is the largest Opus frame, so any encoded frame fits.
        var packet = new byte[1275];
        return Enumerable.Range(0, frames).Select(frame =>
        {
            // The sample index frame * 960 + i continues across frames, so the sine keeps its
            // phase and has no click between packets; an amplitude of 0.1 peaks near 3277.
            for (var i = 0; i < pcm.Length; i++)
                pcm[i] = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * frequency * (frame * pcm.Length + i) / 48_000));
            // The range slice copies the encoded bytes into a new array, which is why the one
            // packet buffer can be reused for every frame.
            return packet[..encoder.Encode(pcm, pcm.Length, packet, packet.Length)];
        }).ToArray();
    }
}

/// <summary>A panel's /signal connection: JSON messages out, every message in.</summary>
internal sealed class Signal : IAsyncDisposable
{
    private readonly WebSocket _socket;
    /// <summary>
    /// Unbounded, so the reader never blocks; messages pile up until Next, State or LoudestOutput
    /// consume them.
    /// </summary>
    private readonly Channel<JsonNode> _messages = Channel.CreateUnbounded<JsonNode>();

    /// <summary>
    /// Starts a background receive loop for the life of the socket; the socket is owned here and
    /// disposed in DisposeAsync.
    /// </summary>
    private Signal(WebSocket socket)
    {
        _socket = socket;
        _ = Task.Run(async () =>
        {
            // Messages longer than 64 KiB arrive in several receives and are joined in the
            // MemoryStream until EndOfMessage.
            var buffer = new byte[65536];
            // Any exception, including a JSON parse failure or the abort from Drop, completes the
            // channel, so waiting readers fail instead of hanging.
            try
            {
                while (true)
                {
                    var text = new MemoryStream();
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                        // A close frame completes the channel, so a pending ReadAsync throws
                        // ChannelClosedException rather than waiting out Next's timeout.
                        if (received.MessageType == WebSocketMessageType.Close) { _messages.Writer.TryComplete(); return; }
                        text.Write(buffer, 0, received.Count);
                    } while (!received.EndOfMessage);
                    _messages.Writer.TryWrite(JsonNode.Parse(text.ToArray())!);
                }
            }
            catch (Exception) { _messages.Writer.TryComplete(); }
        });
    }

    public static async Task<Signal> Open(ServerFactory server, string path = "/signal", string? origin = null)
    {
        // TestServer's in-memory WebSocket client, so no real network port is involved.
        var client = server.Server.CreateWebSocketClient();
        // Sets the Origin header only when a test wants to exercise the server's origin handling.
        if (origin is not null) client.ConfigureRequest = request => request.Headers.Origin = origin;
        // The base address is http, so the scheme is switched to ws on the same host and path.
        var uri = new UriBuilder(new Uri(server.Server.BaseAddress, path)) { Scheme = "ws" }.Uri;
        return new Signal(await client.ConnectAsync(uri, CancellationToken.None));
    }

    /// <summary>Connects and says hello; the welcome, or the error that refused it.</summary>
    public static async Task<(Signal Signal, JsonNode Answer)> Hello(ServerFactory server, string role, string? pin = null, string? resume = null)
    {
        // The Signal is returned even when the hello is refused, so the caller still owns and
        // disposes it.
        var signal = await Open(server);
        return (signal, await signal.Hello(role, pin, resume));
    }

    public async Task<JsonNode> Hello(string role, string? pin = null, string? resume = null)
    {
        await Send(new { type = "hello", endpointId = role, pin, resume });
        // Waits for whichever of welcome or error comes first; state pushes and other messages
        // before it are consumed and lost.
        return await Next(m => (string?)m["type"] is "welcome" or "error");
    }

    /// <summary>
    /// The Web options give camelCase property names, and pin and resume are sent as JSON null when
    /// not given.
    /// </summary>
    public Task Send(object message) => _socket.SendAsync(
        JsonSerializer.SerializeToUtf8Bytes(message, JsonSerializerOptions.Web), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next message of this type (and match), skipping the others.</summary>
    public Task<JsonNode> Next(string type, Func<JsonNode, bool>? match = null) =>
        Next(m => (string?)m["type"] == type && (match?.Invoke(m) ?? true));

    /// <summary>
    /// Every message read is removed from the channel, matching or not, so a later call cannot see
    /// messages skipped here; after 10 s without a match ReadAsync throws
    /// OperationCanceledException.
    /// </summary>
    public async Task<JsonNode> Next(Func<JsonNode, bool> match)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var message = await _messages.Reader.ReadAsync(timeout.Token);
            if (match(message)) return message;
        }
    }

    /// <summary>The next state push whose key shows this.</summary>
    public Task<JsonNode> State(int key, Func<JsonNode, bool> match) =>
        Next("state", m => m["keys"]!.AsArray().Any(k => (int)k!["index"]! == key && match(k)));

    /// <summary>The loudest output level pushed during this window.</summary>
    public async Task<double> LoudestOutput(TimeSpan window)
    {
        // Reads every message until the window ends, discarding all but levels; with no levels
        // message it returns 0.
        var loudest = 0.0;
        using var end = new CancellationTokenSource(window);
        try
        {
            while (true)
                if (await _messages.Reader.ReadAsync(end.Token) is { } m && (string?)m["type"] == "levels")
                    loudest = Math.Max(loudest, (double)m["outputPeak"]!);
        }
        catch (OperationCanceledException) { }
        return loudest;
    }

    /// <summary>The connection drops: no close handshake.</summary>
    public void Drop() => _socket.Abort();

    public async ValueTask DisposeAsync()
    {
        // A graceful close is tried only while the socket can still take one, and for at most 2 s;
        // after Drop the socket is Aborted and goes straight to Dispose.
        if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, new CancellationTokenSource(2000).Token); }
            catch (Exception) { }
        _socket.Dispose();
    }
}

/// <summary>The panel's audio: an RTP peer of the stand-in, offered through /signal as LoadClient offers it.</summary>
internal sealed class Peer : IDisposable
{
    private readonly RTCPeerConnection _pc = new();
    private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(48_000, 1);
    /// <summary>
    /// One decoded 20 ms frame, reused for every packet.
    /// </summary>
    private readonly short[] _pcm = new short[960];
    private CancellationTokenSource? _sending;
    /// <summary>
    /// The RTP timestamp for sent packets, advanced by 960 clock ticks per 20 ms packet at the 48
    /// kHz Opus clock.
    /// </summary>
    private uint _timestamp;
    private long _received;
    private double _loudest;

    public Peer()
    {
        // A single send-and-receive Opus track, so the offer has one audio media line.
        _pc.addTrack(new MediaStreamTrack(AudioCommonlyUsedFormats.OpusWebRTC, MediaStreamStatusEnum.SendRecv));
        // Runs on SIPSorcery's receive path; the count is incremented atomically because tests
        // read it from another thread.
        _pc.OnRtpPacketReceived += (_, _, packet) =>
        {
            Interlocked.Increment(ref _received);
            var samples = _decoder.Decode(packet.Payload, _pcm, 960, false);
            // Samples are scaled to 0..1 of full scale: a peak of 16384 gives 0.5.
            for (var i = 0; i < samples; i++) _loudest = Math.Max(_loudest, Math.Abs(_pcm[i] / 32768.0));
        };
    }

    public long Received => Interlocked.Read(ref _received);

    /// <summary>The loudest decoded sample received since the last call.</summary>
    public double TakeLoudest() => Interlocked.Exchange(ref _loudest, 0);

    /// <summary>The offer, set as the local description.</summary>
    public async Task<string> Offer()
    {
        // The SDP from createOffer includes the local candidates; SignalingTests strips them to
        // test trickled ICE.
        var offer = _pc.createOffer(null);
        await _pc.setLocalDescription(offer);
        return offer.sdp;
    }

    /// <summary>Offers through /signal and applies the answer.</summary>
    public static async Task<Peer> Connect(Signal signal)
    {
        // The offer goes through /signal and Next("answer") waits for the server's reply on the
        // same socket.
        var peer = new Peer();
        await signal.Send(new { type = "offer", sdp = await peer.Offer() });
        peer.Answer((string)(await signal.Next("answer"))["sdp"]!);
        return peer;
    }

    /// <summary>
    /// Asserts that the answer was accepted, so a malformed SDP fails the test here.
    /// </summary>
    public void Answer(string sdp) =>
        Assert.Equal(SetDescriptionResultEnum.OK, _pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp }));

    /// <summary>Sends these packets over and over, one every 20 ms, until Quiet.</summary>
    public void Speak(byte[][] packets)
    {
        // Stops any earlier loop so only one sends at a time.
        Quiet();
        // The local copy keeps this loop bound to its own token even after a later Speak replaces
        // _sending.
        var sending = _sending = new CancellationTokenSource();
        var payloadType = _pc.AudioStream.GetSendingFormat().ID;
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
            // ContinueWith turns the cancelled wait into false, so Quiet ends the loop without an
            // exception; n % packets.Length wraps, so with 50 packets the 51st send repeats
            // packets[0].
            for (var n = 0; await timer.WaitForNextTickAsync(sending.Token).AsTask().ContinueWith(t => !t.IsCanceled); n++)
            {
                _pc.SendRtpRaw(SDPMediaTypesEnum.audio, packets[n % packets.Length], _timestamp, 0, payloadType);
                _timestamp += 960;
            }
        });
    }

    public void Quiet() => _sending?.Cancel();

    public void Dispose()
    {
        // Stops the send loop before the connection closes and the decoder is disposed.
        Quiet();
        _pc.Close("test over");
        _decoder.Dispose();
    }
}
