using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ZalvoTro.Core;
using Concentus;
using Concentus.Enums;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace ZalvoTro.Media;

/// <summary>
/// One browser endpoint over WebRTC: its Opus upstream is jitter-buffered, decoded and processed
/// frame by frame, and the mix is encoded back to it as Opus.
/// </summary>
public sealed class WebRtcClientSession : IAudioPort, IDisposable
{
    /// <summary>Priority of an added component-1 server-reflexive candidate; each further component is one lower.</summary>
    private const uint PublicCandidatePriority = 0x64_FF_FF_FF;
    /// <summary>
    /// Shared by every session. NowMs and the rate meters count milliseconds from it.
    /// </summary>
    private static readonly long SessionStart = Stopwatch.GetTimestamp();

    private readonly RTCPeerConnection _pc;
    private readonly ILogger _logger;
    private readonly IPAddress? _publicAddress;

    /// <summary>Opus payload bytes received and sent.</summary>
    private readonly ByteRateMeter _inRate = new();
    private readonly ByteRateMeter _outRate = new();

    public double InKbps => _inRate.Kbps(NowMs);
    public double OutKbps => _outRate.Kbps(NowMs);
    private static double NowMs => Stopwatch.GetElapsedTime(SessionStart).TotalMilliseconds;

    /// <summary>The last frame was decoded from the endpoint's stream.</summary>
    public bool InputActive { get; private set; }

    /// <summary>The last frame was audible after input processing.</summary>
    public bool Audible { get; private set; }

    /// <summary>Input gain, gate and speech thresholds, and optional automatic gain for this endpoint.</summary>
    public void SetInputProcessing(float gainDb, float? gateThresholdDb, float speechThresholdDb, AutoGainSettings? autoGain = null) => _input.Set(gainDb, gateThresholdDb, speechThresholdDb, autoGain);

    /// <summary>Time since speech was last detected on this endpoint's input.</summary>
    public TimeSpan TimeSinceSpeech => _input.TimeSinceSpeech;

    /// <summary>The processed input level, frame by frame.</summary>
    public LevelAccumulator InputLevel => _input.Level;

    public string EndpointId { get; }
    public bool IsConnected => _pc.connectionState == RTCPeerConnectionState.connected;

    /// <summary>Serializes codec use against teardown.</summary>
    private readonly object _codecLock = new();

    private readonly JitterBuffer _jitter;
    public JitterBufferStats JitterStats => _jitter.Stats;
    public int JitterDepth => _jitter.Depth;
    public int JitterTarget => _jitter.CurrentTarget;

    /// <summary>Malformed Opus payloads the decoder rejected. Browsers rarely send any; a dashboard full of zeros is the expected state.</summary>
    public long DecodeErrors { get; private set; }

    /// <summary>Fires when the peer connection closes or fails, so the hub can release this endpoint's ports and evict its subscriptions.</summary>
    public event Action? Closed;
    private readonly IOpusDecoder _decoder;
    private readonly IOpusEncoder _encoder;
    /// <summary>
    /// Frame-sized buffers reused for every frame. The codec calls that use them run under
    /// _codecLock.
    /// </summary>
    private readonly short[] _decodePcm = new short[Mixer.FrameSamples];
    private readonly short[] _encodePcm = new short[Mixer.FrameSamples];
    private readonly byte[] _encodeBuffer = new byte[AudioConstants.MaxOpusPacketSize];
    /// <summary>
    /// Carries packets from the RTP receive callback to ReadFrame. Only ReadFrame pushes into the
    /// jitter buffer.
    /// </summary>
    private readonly ConcurrentQueue<OpusPacket> _ingress = new();

    /// <summary>The Opus payload type negotiated for sending, set on each connect; -1 until then.</summary>
    private volatile int _sendPayloadType = -1;

    /// <summary>
    /// Counted in samples. It advances by one frame per packet actually sent, including the primed
    /// silence.
    /// </summary>
    private uint _outTimestamp;
    /// <summary>Upstream bitrate advertised in the answer's Opus fmtp.</summary>
    private readonly int _uploadBitrate;

    public float[] InputFrame { get; } = new float[Mixer.FrameSamples]; // The last decoded and processed input frame.
    private readonly InputProcessor _input = new();
    public LevelAccumulator OutputLevel { get; } = new();

    public WebRtcClientSession(string endpointId, MediaOptions options, PortRange? portRange, ILogger logger, IPAddress? publicAddress = null)
    {
        EndpointId = endpointId;
        _logger = logger;
        _publicAddress = publicAddress;
        _uploadBitrate = options.UploadBitrate;
        _jitter = new JitterBuffer(options.JitterTargetDepth, options.JitterMaxDepth, 10, options.JitterAdaptive);
        _decoder = OpusCodecFactory.CreateDecoder(AudioConstants.SampleRate, 1);
        _encoder = OpusCodecFactory.CreateEncoder(AudioConstants.SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        _encoder.Bitrate = options.OpusBitrate;
        _encoder.Complexity = options.OpusComplexity;
        // In-band FEC lets the far end rebuild a lost frame from the next packet. With DTX off, a
        // packet goes out for every frame.
        _encoder.UseInbandFEC = true;
        _encoder.PacketLossPercent = options.ExpectedPacketLossPercent;
        _encoder.UseDTX = false;

        // Run one silent frame through each codec before any media flows.
        _encoder.Encode(_encodePcm, Mixer.FrameSamples, _encodeBuffer, _encodeBuffer.Length);
        // An empty payload takes the decoder's concealment path, the same one used for lost
        // frames.
        _decoder.Decode(ReadOnlySpan<byte>.Empty, _decodePcm, Mixer.FrameSamples, false);

        _pc = new RTCPeerConnection(null, 0, portRange);
        var track = new MediaStreamTrack(AudioCommonlyUsedFormats.OpusWebRTC, MediaStreamStatusEnum.SendRecv);
        _pc.addTrack(track);
        _pc.OnRtpPacketReceived += OnRtpPacketReceived;
        _pc.onconnectionstatechange += state =>
        {
            _logger.LogInformation("Endpoint {EndpointId}: peer connection {State}.", EndpointId, state);
            if (state == RTCPeerConnectionState.connected)
            {
                // Read again on every connect.
                int payloadType = _pc.AudioStream.GetSendingFormat().ID;
                try
                {
                    // Prime the send path with one silent frame ahead of the first mix frame.
                    Array.Clear(_encodePcm);
                    int primed;
                    lock (_codecLock)
                    {
                        // After Dispose the encoder is gone. A result of 0 means nothing is sent.
                        primed = _disposed ? 0 : _encoder.Encode(_encodePcm, Mixer.FrameSamples, _encodeBuffer, _encodeBuffer.Length);
                    }

                    if (primed > 0)
                    {
                        var silence = new byte[primed];
                        Array.Copy(_encodeBuffer, silence, primed);
                        _pc.SendRtpRaw(SDPMediaTypesEnum.audio, silence, _outTimestamp, 0, payloadType);
                        _outTimestamp += Mixer.FrameSamples;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Endpoint {EndpointId}: send priming failed: {Message}", EndpointId, ex.Message);
                }

                // Published only after priming. Until then SendFrame returns early, so no mix
                // frame can take a timestamp ahead of the primed silence.
                _sendPayloadType = payloadType;

                return;
            }

            // Dispose sets _disposed before it closes the connection, so a close that Dispose
            // causes does not raise Closed.
            if ((state is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed) && !_disposed)
            {
                Closed?.Invoke();
            }
        };
    }

    /// <returns>The configured RTP port range, or null to let the OS choose.</returns>
    public static PortRange? CreatePortRange(MediaOptions options) =>
        options.RtpPortStart <= 0 || options.RtpPortEnd < options.RtpPortStart
            ? null
            : new PortRange(options.RtpPortStart, options.RtpPortEnd);

    public async Task<string?> AcceptOfferAsync(string offerSdp)
    {
        var offer = new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offerSdp };
        var result = _pc.setRemoteDescription(offer);
        if (result != SetDescriptionResultEnum.OK)
        {
            _logger.LogWarning("Endpoint {EndpointId}: failed to set remote description: {Result}.", EndpointId, result);

            // A refused offer gets no answer; the caller receives null.
            return null;
        }

        var answer = _pc.createAnswer(null);
        await _pc.setLocalDescription(answer).ConfigureAwait(false);
        // The answer declares the upstream Opus bitrate, so the browser sends at this rate rather than its default.
        string sdp = WithOpusBitrate(answer.sdp, _uploadBitrate);
        return _publicAddress is null ? sdp : AddPublicCandidates(sdp, _publicAddress);
    }

    /// <summary>Sets maxaveragebitrate in the fmtp line of every Opus payload type in the SDP, adding
    /// an fmtp line after the rtpmap where there is none. Pure text.</summary>
    public static string WithOpusBitrate(string sdp, int bitrate)
    {
        // Accepts LF or CRLF input. The result is always joined with CRLF.
        var lines = sdp.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // The payload types are collected up front because the loop inserts lines into the list.
        foreach (var type in lines.Where(l => l.StartsWith("a=rtpmap:", StringComparison.Ordinal) && l.Contains(" opus/", StringComparison.OrdinalIgnoreCase))
                                  .Select(l => l["a=rtpmap:".Length..].Split(' ')[0]).ToList())
        {
            var fmtpPrefix = $"a=fmtp:{type} ";
            // Only the first fmtp line for a type is edited.
            int i = lines.FindIndex(l => l.StartsWith(fmtpPrefix, StringComparison.Ordinal));
            if (i >= 0)
            {
                // Keep the existing ';'-separated parameters, replacing any earlier maxaveragebitrate.
                var parameters = lines[i][fmtpPrefix.Length..].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                 .Where(p => !p.StartsWith("maxaveragebitrate=", StringComparison.OrdinalIgnoreCase))
                                 .Append($"maxaveragebitrate={bitrate}");
                // With bitrate 32000, "minptime=10; useinbandfec=1" becomes
                // "minptime=10;useinbandfec=1;maxaveragebitrate=32000".
                lines[i] = fmtpPrefix + string.Join(';', parameters);
            }
            else
            {
                int rtpmap = lines.FindIndex(l => l.StartsWith($"a=rtpmap:{type} ", StringComparison.Ordinal));
                // The type was taken from an rtpmap line, so that line exists. The new fmtp line
                // goes right after it.
                lines.Insert(rtpmap + 1, $"{fmtpPrefix}maxaveragebitrate={bitrate}");
            }
        }

        return string.Join("\r\n", lines);
    }

    /// <summary>Adds a server-reflexive candidate on the station's public address for each
    /// IPv4 UDP host candidate in the SDP, one per component and port. The port and
    /// component stay; only the address is replaced.</summary>
    public static string AddPublicCandidates(string sdp, IPAddress publicAddress)
    {
        var lines = sdp.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var added = new List<string>();
        var seen = new HashSet<string>(); // component + port: one per LAN socket
        int last = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            if (!lines[i].StartsWith("a=candidate:", StringComparison.Ordinal))
            {
                continue;
            }

            // New candidates are inserted after the last candidate line.
            last = i;
            var parts = lines[i]["a=candidate:".Length..].Split(' ');
            // Fields are foundation, component, transport, priority, address, port, "typ" and
            // type. Only UDP IPv4 host candidates not already on the public address qualify, once
            // per component and port.
            if (parts.Length >= 8 && uint.TryParse(parts[1], out var priority) && parts[2].Equals("udp", StringComparison.OrdinalIgnoreCase) &&
                parts[7] == "host" && IPAddress.TryParse(parts[4], out var host) && host.AddressFamily == AddressFamily.InterNetwork &&
                !host.Equals(publicAddress) && seen.Add($"{parts[1]}/{parts[5]}"))
            {
                // srflx, not prflx: Firefox ignores peer-reflexive candidates
                // that arrive in an SDP, leaving only the LAN candidate.
                added.Add($"a=candidate:p{parts[0]} {parts[1]} udp {PublicCandidatePriority + 1 - priority} {publicAddress} {parts[5]} typ srflx raddr {parts[4]} rport {parts[5]}");
            }
        }

        if (added.Count == 0)
        {
            // Input with nothing added is returned as given, line endings included.
            return sdp;
        }

        lines.InsertRange(last + 1, added);

        return string.Join("\r\n", lines);
    }

    /// <summary>Adds a candidate the far end trickles in after the answer.</summary>
    public void AddIceCandidate(string candidate, string sdpMid, ushort sdpMLineIndex) => _pc.addIceCandidate(new RTCIceCandidateInit { candidate = candidate, sdpMid = sdpMid, sdpMLineIndex = sdpMLineIndex });

    /// <summary>Stops receiving, closes the peer connection and releases the codecs.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, because the connection-state handler and both codec paths check it.
        _disposed = true;
        _pc.OnRtpPacketReceived -= OnRtpPacketReceived; // No new decoder users can be scheduled ahead of close.
        _pc.Close("session disposed");
        // Waits for any encode or decode in progress before the codecs are released.
        lock (_codecLock)
        {
            _decoder?.Dispose();
            _encoder?.Dispose();
        }
    }

    private volatile bool _disposed;

    private void OnRtpPacketReceived(IPEndPoint remoteEndPoint, SDPMediaTypesEnum mediaType, RTPPacket packet)
    {
        if (mediaType != SDPMediaTypesEnum.audio)
        {
            return;
        }

        double arrival = NowMs;
        _inRate.Add(packet.Payload.Length, arrival);
        // Only queued here. Decoding happens in whoever calls ReadFrame.
        _ingress.Enqueue(new OpusPacket(packet.Header.SequenceNumber, packet.Header.Timestamp, packet.Payload, arrival + 1));
    }

    public void ReadFrame()
    {
        // Everything received so far goes into the jitter buffer before exactly one frame is
        // pulled.
        while (_ingress.TryDequeue(out var packet))
        {
            _jitter.Push(packet);
        }

        var pull = _jitter.Pull();
        if (pull.Kind == JitterPullKind.Buffering)
        {
            // InputFrame keeps its previous content, so readers should go by InputActive.
            InputActive = false;
            Audible = false;

            return;
        }

        int decoded;
        try
        {
            lock (_codecLock)
            {
                if (_disposed)
                {
                    InputActive = false;
                    Audible = false;

                    return;
                }

                // FecRecovered rebuilds the lost frame from the in-band FEC in this payload. Any
                // other kind decodes an empty payload, which conceals the loss.
                decoded = pull.Kind switch
                {
                    JitterPullKind.Frame        => _decoder.Decode(pull.Payload, _decodePcm, Mixer.FrameSamples, false),
                    JitterPullKind.FecRecovered => _decoder.Decode(pull.Payload, _decodePcm, Mixer.FrameSamples, true),
                    _                           => _decoder.Decode(ReadOnlySpan<byte>.Empty, _decodePcm, Mixer.FrameSamples, false),
                };
            }
        }
        catch (Exception ex)
        {
            DecodeErrors++;
            _logger.LogDebug("Endpoint {EndpointId}: Opus decode failed: {Message}", EndpointId, ex.Message);
            // A rejected payload counts as no input for this frame only.
            InputActive = false;
            Audible = false;

            return;
        }
        for (int i = 0; i < decoded; i++)
        {
            InputFrame[i] = _decodePcm[i] * (1f / 32768f); // 16-bit PCM to ±1 float.
        }
        // Zero whatever a short decode left unfilled, so the frame never carries stale samples.
        if (decoded < Mixer.FrameSamples)
        {
            Array.Clear(InputFrame, decoded, Mixer.FrameSamples - decoded);
        }

        Audible = _input.Process(InputFrame); // HPF + gain + gate + meter, one shared contract, see InputProcessor.
        InputActive = true;
    }

    /// <summary>Sends one 20 ms mix frame as browser-compatible Opus. Fire-and-forget — UDP drops are fine.</summary>
    public void SendFrame(ReadOnlySpan<float> mix)
    {
        // Nothing is sent before the first connect publishes a payload type.
        if (_disposed || !IsConnected || _sendPayloadType < 0)
        {
            return;
        }

        // Metered before encoding, so the level follows the mix even when no packet goes out.
        OutputLevel.Add(mix);
        int written;
        for (int i = 0; i < mix.Length; i++)
        {
            // Scaled by 32767 and clamped, so 1.5 becomes 32767 and -1.0 becomes -32767.
            _encodePcm[i] = (short)Math.Clamp(mix[i] * 32767f, short.MinValue, short.MaxValue);
        }
        lock (_codecLock)
        {
            if (_disposed)
            {
                return;
            }
            written = _encoder.Encode(_encodePcm, Mixer.FrameSamples, _encodeBuffer, _encodeBuffer.Length);
        }
        if (written <= 0)
        {
            return;
        }
        // Copied because the next frame overwrites _encodeBuffer.
        var packet = new byte[written];
        Array.Copy(_encodeBuffer, packet, written);
        _pc.SendRtpRaw(SDPMediaTypesEnum.audio, packet, _outTimestamp, 0, _sendPayloadType);
        _outTimestamp += Mixer.FrameSamples;
        _outRate.Add(written, NowMs);
    }
}
