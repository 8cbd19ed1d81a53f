/*
 * Connects one test client over WebRTC to a node-side session in the same process. ConnectAsync
 * builds a local peer connection with a send-and-receive Opus track, hands its SDP offer to a
 * WebRtcClientSession and applies the answer it returns. It waits for the peer connection to
 * report connected, then polls until the session does too, and only then records the negotiated
 * payload type that Send needs. Received counts incoming audio RTP packets; Dispose closes both
 * ends.
 */
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace ZalvoTro.Media.Acceptance;

/// <summary>One WebRTC endpoint: a peer connection speaking the endpoint <em>protocol</em>.</summary>
public sealed class LoadClient : IDisposable
{
    public WebRtcClientSession Session { get; }
    public long Received => Interlocked.Read(ref _received);

    private readonly RTCPeerConnection _pc;
    private uint _timestamp;
    private long _received;
    /// <summary>
    /// -1 means no payload type has been negotiated yet, or the client is disposed; Send drops
    /// frames while it holds.
    /// </summary>
    private int _payloadType = -1;

    private LoadClient(WebRtcClientSession session, RTCPeerConnection pc)
    {
        Session = session;
        _pc = pc;
    }

    public static async Task<LoadClient?> ConnectAsync(
        string id, MediaOptions options, PortRange ports, ILogger logger, TimeSpan timeout, CancellationToken cancellation)
    {
        var session = new WebRtcClientSession(id, options, ports, logger);
        var pc = new RTCPeerConnection();
        pc.addTrack(new MediaStreamTrack(AudioCommonlyUsedFormats.OpusWebRTC, MediaStreamStatusEnum.SendRecv));
        var client = new LoadClient(session, pc);

        // RunContinuationsAsynchronously keeps the awaiting code off the peer connection's event
        // thread.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        pc.OnRtpPacketReceived += (_, mediaType, _) =>
        {
            if (mediaType == SDPMediaTypesEnum.audio)
                Interlocked.Increment(ref client._received);
        };
        pc.onconnectionstatechange += state =>
        {
            if (state == RTCPeerConnectionState.connected) connected.TrySetResult();
        };
        try
        {
            var offer = pc.createOffer(null);
            await pc.setLocalDescription(offer).ConfigureAwait(false);
            var answer = await session.AcceptOfferAsync(offer.sdp).ConfigureAwait(false);
            // A null answer or a rejected remote description ends the attempt with null instead of
            // an exception.
            if (answer is null ||
                pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answer }) != SetDescriptionResultEnum.OK)
            {
                client.Dispose();
                return null;
            }
            // WaitAsync throws TimeoutException once the timeout passes, and the catch below turns
            // only that exception into null.
            await connected.Task.WaitAsync(timeout, cancellation).ConfigureAwait(false);
            // The local side can report connected before the session does. This loop waits for
            // both, and only cancellation bounds it.
            while (!session.IsConnected)
                await Task.Delay(20, cancellation).ConfigureAwait(false);
            client._payloadType = pc.AudioStream.GetSendingFormat().ID;
            return client;
        }
        catch (Exception ex)
        {
            client.Dispose();
            if (ex is not TimeoutException) throw;
            return null;
        }
    }

    /// <summary>Send one 20 ms frame of real WebRTC Opus into the node.</summary>
    public void Send(byte[] payload)
    {
        if (_payloadType < 0) return;
        _pc.SendRtpRaw(SDPMediaTypesEnum.audio, payload, _timestamp, 0, _payloadType);
        // Each call moves the timestamp forward by one frame's samples, and the uint wraps around
        // on overflow.
        _timestamp += AudioConstants.SamplesPerFrame;
    }

    public void Dispose()
    {
        // Reset first so that Send stops before the connection closes.
        _payloadType = -1;
        _pc.Close("test over");
        Session.Dispose();
    }
}
