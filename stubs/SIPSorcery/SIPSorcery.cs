// A stand-in for the SIPSorcery WebRTC library, which no registry here serves. It speaks plain RTP
// over one UDP socket and a small SDP offer/answer: one audio m-line with an Opus rtpmap and the
// host candidates of its socket. A peer connection is connected once both descriptions are set;
// there are no ICE checks, no DTLS and no SRTP, so a real browser cannot connect to it. It carries
// ZalvoTro's own peers (LoadClient <-> WebRtcClientSession) on one machine.
// Only the types and members ZalvoTro calls are here.

using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Sys
{
    /// <summary>The UDP ports, inclusive, the peer connections may bind. Successive connections
    /// start their search after the port last handed out.</summary>
    public sealed class PortRange
    {
        internal int Start { get; }
        internal int End { get; }
        private int _next;

        public PortRange(int start, int end)
        {
            if (start < 1 || end > IPEndPoint.MaxPort || end < start)
            {
                throw new ArgumentOutOfRangeException(nameof(start), $"Invalid port range {start}-{end}.");
            }

            Start = start;
            End = end;
            _next = start;
        }

        /// <returns>Every port of the range once, starting at the next one to hand out.</returns>
        internal IEnumerable<int> Candidates()
        {
            int count = End - Start + 1;
            int first = Volatile.Read(ref _next);
            for (int i = 0; i < count; i++)
            {
                yield return Start + (first - Start + i) % count;
            }
        }

        internal void Taken(int port) => Volatile.Write(ref _next, port == End ? Start : port + 1);
    }
}

namespace SIPSorceryMedia.Abstractions
{
    /// <summary>An audio codec as it appears in an rtpmap.</summary>
    public sealed class AudioFormat
    {
        /// <summary>The RTP payload type.</summary>
        public int ID { get; }
        internal string FormatName { get; }
        internal int ClockRate { get; }
        internal int ChannelCount { get; }

        internal AudioFormat(int id, string formatName, int clockRate, int channelCount)
        {
            ID = id;
            FormatName = formatName;
            ClockRate = clockRate;
            ChannelCount = channelCount;
        }

        internal AudioFormat WithId(int id) => new(id, FormatName, ClockRate, ChannelCount);
    }

    public static class AudioCommonlyUsedFormats
    {
        /// <summary>Opus as browsers offer it: 48 kHz, two channels in the rtpmap, payload type 111.</summary>
        public static AudioFormat OpusWebRTC { get; } = new(111, "opus", 48_000, 2);
    }
}

namespace SIPSorcery.Net
{
    public sealed class RTCConfiguration
    {
    }

    public sealed class RTCOfferOptions
    {
    }

    public sealed class RTCAnswerOptions
    {
    }

    public enum RTCPeerConnectionState
    {
        @new,
        connecting,
        connected,
        disconnected,
        failed,
        closed,
    }

    public enum RTCSdpType
    {
        offer,
        answer,
    }

    public enum SetDescriptionResultEnum
    {
        OK,
        /// <summary>The SDP has no audio m-line with an Opus payload type.</summary>
        AudioIncompatible,
        /// <summary>The description is empty or not SDP.</summary>
        Error,
    }

    public enum SDPMediaTypesEnum
    {
        audio,
    }

    public enum MediaStreamStatusEnum
    {
        SendRecv,
    }

    public sealed class RTCSessionDescriptionInit
    {
        public RTCSdpType type { get; set; }
        public string sdp { get; set; } = "";
    }

    public sealed class RTCIceCandidateInit
    {
        public string? candidate { get; set; }
        public string? sdpMid { get; set; }
        public ushort sdpMLineIndex { get; set; }
    }

    public sealed class MediaStreamTrack
    {
        internal AudioFormat Format { get; }
        internal MediaStreamStatusEnum Status { get; }

        public MediaStreamTrack(AudioFormat format, MediaStreamStatusEnum status)
        {
            Format = format;
            Status = status;
        }
    }

    /// <summary>The audio side of a peer connection.</summary>
    public sealed class AudioStream
    {
        internal MediaStreamTrack? Track { get; set; }
        internal int? RemotePayloadType { get; set; }

        /// <returns>The Opus format to send with: the payload type the remote description gave, else the local track's.</returns>
        public AudioFormat GetSendingFormat()
        {
            var local = Track?.Format ?? AudioCommonlyUsedFormats.OpusWebRTC;

            return RemotePayloadType is int id ? local.WithId(id) : local;
        }
    }

    public sealed class RTPHeader
    {
        public ushort SequenceNumber { get; }
        public uint Timestamp { get; }

        internal RTPHeader(ushort sequenceNumber, uint timestamp)
        {
            SequenceNumber = sequenceNumber;
            Timestamp = timestamp;
        }
    }

    public sealed class RTPPacket
    {
        public RTPHeader Header { get; }
        public byte[] Payload { get; }

        internal RTPPacket(RTPHeader header, byte[] payload)
        {
            Header = header;
            Payload = payload;
        }

        /// <returns>The packet in a datagram, or null when it is not RTP version 2 (RTCP included).</returns>
        internal static RTPPacket? Parse(ReadOnlySpan<byte> data)
        {
            if (data.Length < 12 || data[0] >> 6 != 2 || (data[1] & 0x7F) is >= 64 and <= 95)
            {
                return null;
            }

            int offset = 12 + 4 * (data[0] & 0x0F); // CSRCs
            if ((data[0] & 0x10) != 0) // header extension: 4 bytes, then its length in 32-bit words
            {
                if (data.Length < offset + 4)
                {
                    return null;
                }

                offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 2)..]);
            }

            int end = data.Length;
            if ((data[0] & 0x20) != 0) // padding: its count is the last byte
            {
                end -= data[^1];
            }

            if (offset > end)
            {
                return null;
            }

            var header = new RTPHeader(BinaryPrimitives.ReadUInt16BigEndian(data[2..]), BinaryPrimitives.ReadUInt32BigEndian(data[4..]));

            return new RTPPacket(header, data[offset..end].ToArray());
        }
    }

    /// <summary>One audio peer over one UDP socket. See the top of this file for what it leaves out.</summary>
    public sealed class RTCPeerConnection
    {
        private readonly Socket _socket;
        private readonly int _port;
        private readonly object _gate = new();
        private readonly uint _ssrc = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
        private readonly long _sessionId = Random.Shared.NextInt64(1, long.MaxValue);
        private int _sdpVersion;
        private int _sequence = Random.Shared.Next(ushort.MaxValue + 1);
        private volatile IPEndPoint? _remote;
        private volatile RTCPeerConnectionState _state = RTCPeerConnectionState.@new;
        private bool _localSet;
        private bool _remoteSet;
        private int? _offeredPayloadType;

        public RTCPeerConnectionState connectionState => _state;
        public AudioStream AudioStream { get; } = new();

        /// <summary>Every RTP packet received, raised on the receive loop.</summary>
        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
        /// <summary>Raised on the thread that caused the change: the description that completed the pair, or Close.</summary>
        public event Action<RTCPeerConnectionState>? onconnectionstatechange;

        /// <param name="configuration">Ignored: there are no ICE servers to use.</param>
        /// <param name="bindPort">A port to bind, or 0 for the range or the OS to choose.</param>
        /// <param name="portRange">The ports to try in turn when bindPort is 0.</param>
        public RTCPeerConnection(RTCConfiguration? configuration = null, int bindPort = 0, PortRange? portRange = null)
        {
            _socket = bindPort != 0 || portRange is null ? Bind(bindPort) : Bind(portRange);
            _port = ((IPEndPoint)_socket.LocalEndPoint!).Port;
            _ = Task.Run(ReceiveLoop);
        }

        private static Socket Bind(int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, port));

                return socket;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        private static Socket Bind(PortRange range)
        {
            foreach (int port in range.Candidates())
            {
                try
                {
                    var socket = Bind(port);
                    range.Taken(port);

                    return socket;
                }
                catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AddressAlreadyInUse or SocketError.AccessDenied)
                {
                }
            }

            throw new InvalidOperationException($"No free UDP port in {range.Start}-{range.End}.");
        }

        public void addTrack(MediaStreamTrack track) => AudioStream.Track = track;

        public RTCSessionDescriptionInit createOffer(RTCOfferOptions? options)
        {
            var format = AudioStream.Track?.Format ?? AudioCommonlyUsedFormats.OpusWebRTC;

            return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = BuildSdp(format) };
        }

        /// <summary>Answers the remote offer with its own Opus payload type.</summary>
        public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options)
        {
            int payloadType = _offeredPayloadType ?? throw new InvalidOperationException("No remote offer to answer.");
            var format = (AudioStream.Track?.Format ?? AudioCommonlyUsedFormats.OpusWebRTC).WithId(payloadType);

            return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = BuildSdp(format) };
        }

        public Task setLocalDescription(RTCSessionDescriptionInit description)
        {
            lock (_gate)
            {
                _localSet = true;
            }

            ConnectIfReady();

            return Task.CompletedTask;
        }

        public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
        {
            if (string.IsNullOrWhiteSpace(description.sdp) || !description.sdp.TrimStart().StartsWith("v=", StringComparison.Ordinal))
            {
                return SetDescriptionResultEnum.Error;
            }

            if (!RemoteSdp.TryParse(description.sdp, out var remote))
            {
                return SetDescriptionResultEnum.AudioIncompatible;
            }

            lock (_gate)
            {
                AudioStream.RemotePayloadType = remote.PayloadType;
                if (description.type == RTCSdpType.offer)
                {
                    _offeredPayloadType = remote.PayloadType;
                }

                if (remote.EndPoint is not null)
                {
                    _remote = remote.EndPoint;
                }

                _remoteSet = true;
            }

            ConnectIfReady();

            return SetDescriptionResultEnum.OK;
        }

        /// <summary>Takes a trickled candidate as the remote endpoint while none is known yet.</summary>
        public void addIceCandidate(RTCIceCandidateInit candidate)
        {
            if (_remote is null && RemoteSdp.ParseCandidate(candidate.candidate ?? "") is { } endPoint)
            {
                _remote = endPoint;
            }
        }

        /// <summary>Sends one RTP packet to the remote endpoint, if one is known. UDP errors are dropped.</summary>
        public void SendRtpRaw(SDPMediaTypesEnum mediaType, byte[] payload, uint timestamp, int markerBit, int payloadType)
        {
            var remote = _remote;
            if (remote is null || _state == RTCPeerConnectionState.closed)
            {
                return;
            }

            var packet = new byte[12 + payload.Length];
            packet[0] = 0x80; // version 2, no padding, extension or CSRCs
            packet[1] = (byte)((markerBit != 0 ? 0x80 : 0) | (payloadType & 0x7F));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)Interlocked.Increment(ref _sequence));
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
            payload.CopyTo(packet, 12);
            try
            {
                _socket.SendTo(packet, remote);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
            }
        }

        /// <summary>Closes the socket; the state becomes closed, raised once.</summary>
        public void Close(string reason)
        {
            lock (_gate)
            {
                if (_state == RTCPeerConnectionState.closed)
                {
                    return;
                }

                _state = RTCPeerConnectionState.closed;
            }

            _socket.Close();
            onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
        }

        private void ConnectIfReady()
        {
            lock (_gate)
            {
                if (!_localSet || !_remoteSet || _state is RTCPeerConnectionState.connected or RTCPeerConnectionState.closed)
                {
                    return;
                }

                _state = RTCPeerConnectionState.connected;
            }

            onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[65_536];
            EndPoint any = new IPEndPoint(IPAddress.Any, 0);
            while (_state != RTCPeerConnectionState.closed)
            {
                SocketReceiveFromResult received;
                try
                {
                    received = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    continue; // closed, or an ICMP error for an earlier send (Windows)
                }

                var packet = RTPPacket.Parse(buffer.AsSpan(0, received.ReceivedBytes));
                if (packet is null || received.RemoteEndPoint is not IPEndPoint from)
                {
                    continue;
                }

                if (!from.Equals(_remote))
                {
                    _remote = from; // symmetric RTP: answer to where the peer sends from
                }

                try
                {
                    OnRtpPacketReceived?.Invoke(from, SDPMediaTypesEnum.audio, packet);
                }
                catch
                {
                    // A failing handler must not stop the receive loop.
                }
            }
        }

        private string BuildSdp(AudioFormat format)
        {
            var addresses = LocalAddresses();
            int pt = format.ID;
            var sdp = new StringBuilder();
            sdp.Append("v=0\r\n");
            sdp.Append(CultureInfo.InvariantCulture, $"o=- {_sessionId} {Interlocked.Increment(ref _sdpVersion)} IN IP4 {addresses[0]}\r\n");
            sdp.Append("s=-\r\n");
            sdp.Append("t=0 0\r\n");
            sdp.Append(CultureInfo.InvariantCulture, $"m=audio {_port} RTP/AVP {pt}\r\n");
            sdp.Append(CultureInfo.InvariantCulture, $"c=IN IP4 {addresses[0]}\r\n");
            sdp.Append(CultureInfo.InvariantCulture, $"a=rtpmap:{pt} {format.FormatName}/{format.ClockRate}/{format.ChannelCount}\r\n");
            sdp.Append(CultureInfo.InvariantCulture, $"a=fmtp:{pt} minptime=10;useinbandfec=1\r\n");
            sdp.Append("a=sendrecv\r\n");
            sdp.Append("a=mid:0\r\n");
            for (int i = 0; i < addresses.Count; i++)
            {
                // Host type preference 126, falling local preference, component 1.
                uint priority = (126u << 24) | ((uint)(65_535 - i) << 8) | 255u;
                sdp.Append(CultureInfo.InvariantCulture, $"a=candidate:{i + 1} 1 udp {priority} {addresses[i]} {_port} typ host\r\n");
            }

            return sdp.ToString();
        }

        /// <returns>The IPv4 addresses of the interfaces that are up, then 127.0.0.1.</returns>
        private static List<IPAddress> LocalAddresses()
        {
            var addresses = new List<IPAddress>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        var address = unicast.Address;
                        if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address) && !addresses.Contains(address))
                        {
                            addresses.Add(address);
                        }
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }

            addresses.Add(IPAddress.Loopback);

            return addresses;
        }
    }

    /// <summary>What a remote SDP says about audio: its first Opus payload type and where to send.</summary>
    internal sealed class RemoteSdp
    {
        public int PayloadType { get; private init; }
        public IPEndPoint? EndPoint { get; private init; }

        /// <returns>False when there is no audio m-line (with a port) offering Opus.</returns>
        public static bool TryParse(string sdp, out RemoteSdp remote)
        {
            remote = new RemoteSdp();
            var lines = sdp.Split('\n').Select(l => l.Trim()).ToList();
            int start = lines.FindIndex(l => l.StartsWith("m=audio ", StringComparison.Ordinal));
            if (start < 0)
            {
                return false;
            }

            int end = lines.FindIndex(start + 1, l => l.StartsWith("m=", StringComparison.Ordinal));
            var section = lines.GetRange(start, (end < 0 ? lines.Count : end) - start);
            var media = section[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (media.Length < 4 || !int.TryParse(media[1], out int port) || port == 0)
            {
                return false;
            }

            var opus = section
                .Where(l => l.StartsWith("a=rtpmap:", StringComparison.Ordinal))
                .Select(l => l["a=rtpmap:".Length..].Split(' ', 2))
                .Where(p => p.Length == 2 && p[1].StartsWith("opus/", StringComparison.OrdinalIgnoreCase))
                .Select(p => p[0])
                .ToHashSet();
            string? payloadType = media.Skip(3).FirstOrDefault(opus.Contains);
            if (payloadType is null)
            {
                return false;
            }

            // The first usable candidate anywhere, else the media-level (or session-level) c= address and the m= port.
            var endPoint = lines.Where(l => l.StartsWith("a=candidate:", StringComparison.Ordinal)).Select(ParseCandidate).FirstOrDefault(e => e is not null);
            if (endPoint is null)
            {
                string? connection = section.FirstOrDefault(l => l.StartsWith("c=IN IP4 ", StringComparison.Ordinal))
                                     ?? lines.Take(start).FirstOrDefault(l => l.StartsWith("c=IN IP4 ", StringComparison.Ordinal));
                if (connection is not null && IPAddress.TryParse(connection["c=IN IP4 ".Length..].Split('/')[0], out var address) && Usable(address, port))
                {
                    endPoint = new IPEndPoint(address, port);
                }
            }

            remote = new RemoteSdp { PayloadType = int.Parse(payloadType, CultureInfo.InvariantCulture), EndPoint = endPoint };

            return true;
        }

        /// <returns>The endpoint of a component-1 IPv4 UDP candidate ("a=candidate:" or "candidate:"), else null.</returns>
        public static IPEndPoint? ParseCandidate(string line)
        {
            line = line.Trim();
            if (line.StartsWith("a=", StringComparison.Ordinal))
            {
                line = line[2..];
            }

            if (!line.StartsWith("candidate:", StringComparison.Ordinal))
            {
                return null;
            }

            var parts = line["candidate:".Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 8 || parts[1] != "1" || !parts[2].Equals("udp", StringComparison.OrdinalIgnoreCase) ||
                !IPAddress.TryParse(parts[4], out var address) || !int.TryParse(parts[5], out int port) || !Usable(address, port))
            {
                return null;
            }

            return new IPEndPoint(address, port);
        }

        private static bool Usable(IPAddress address, int port) =>
            address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.Broadcast) &&
            port is > 0 and <= IPEndPoint.MaxPort;
    }
}
