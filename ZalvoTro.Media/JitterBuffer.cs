namespace ZalvoTro.Media;

/// <summary>What one pull gave: the payload to decode (a whole frame, or the next packet for its
/// FEC), or none for concealment and while buffering.</summary>
public readonly record struct JitterPull(JitterPullKind Kind, byte[]? Payload);

/// <summary>A jitter buffer's running totals since it was made.</summary>
public sealed class JitterBufferStats
{
    /// <summary>Packets taken into the buffer (not duplicates, not late).</summary>
    public long Received { get; internal set; }
    /// <summary>Lost frames rebuilt from the following packet's in-band FEC.</summary>
    public long FecRecovered { get; internal set; }
    /// <summary>Lost frames concealed.</summary>
    public long Concealed { get; internal set; }
    /// <summary>Packets that came after their frame had been played.</summary>
    public long LateDiscarded { get; internal set; }
    /// <summary>Packets dropped because the buffer already held its maximum.</summary>
    public long DriftDropped { get; internal set; }
    public long Duplicates { get; internal set; }
    /// <summary>Times a packet too far out of sequence started the stream over.</summary>
    public long Resets { get; internal set; }
    /// <summary>Frames concealed while the next packet was still on its way, delaying the playout by one.</summary>
    public long Stretched { get; internal set; }
    /// <summary>Frames skipped because the buffer held more than its target for a whole second.</summary>
    public long Shrunk { get; internal set; }
    /// <summary>Interarrival jitter (RFC 3550), in ms.</summary>
    public double JitterMs { get; internal set; }
}

/// <summary>
/// Puts one endpoint's Opus packets back in sequence and hands out one frame per tick. It fills
/// to its target before it plays; a frame whose packet is missing while later ones are here was
/// lost, and is rebuilt from the next packet's FEC or concealed; with nothing here at all the
/// next packet is late, and the playout is stretched by a concealed frame — until it has waited
/// the maximum depth, when the stream counts as stopped and the buffer fills again. Packets
/// arriving after their frame are dropped; one more than <c>maxGap</c> away from where the
/// stream is starts it over. Mixer thread only.
/// </summary>
public sealed class JitterBuffer
{
    /// <summary>Pulls over which a surplus above the target has to last before a frame is skipped.</summary>
    private const int ShrinkWindow = 50;

    private readonly int _targetDepth, _maxDepth, _maxGap;
    private readonly bool _adaptive;
    /// <summary>
    /// Keyed by the unwrapped sequence number, so Keys[0] is always the oldest packet held.
    /// </summary>
    private readonly SortedList<long, OpusPacket> _packets = new();

    private bool _playing, _started, _hasLast;
    private long _next, _highest;
    private int _emptyPulls, _pulls, _minDepth = int.MaxValue;
    private double _lastArrivalMs;
    private uint _lastTimestamp;

    /// <param name="targetDepth">Frames held before playing, and the least target.</param>
    /// <param name="maxDepth">Most frames held, and the highest target.</param>
    /// <param name="maxGap">How far (in sequence numbers) a packet may be from the stream before it counts as a new one.</param>
    /// <param name="adaptive">Whether the target grows with the measured jitter.</param>
    public JitterBuffer(int targetDepth, int maxDepth, int maxGap, bool adaptive)
    {
        _targetDepth = targetDepth;
        _maxDepth = maxDepth;
        _maxGap = maxGap;
        _adaptive = adaptive;
    }

    public JitterBufferStats Stats { get; } = new();

    /// <summary>Packets waiting.</summary>
    public int Depth => _packets.Count;

    /// <summary>The depth aimed for: three times the jitter plus a frame, within target and maximum depth.</summary>
    public int CurrentTarget => _adaptive
        ? Math.Min(_maxDepth, Math.Max(_targetDepth, (int)Math.Ceiling(3 * Stats.JitterMs / AudioConstants.FrameDurationMs) + 1))
        : _targetDepth;

    public void Push(OpusPacket packet)
    {
        // Unwrapped first, so duplicates and gaps are judged correctly across the 16-bit wrap.
        long seq = Extend(packet.SequenceNumber);
        if (_packets.ContainsKey(seq))
        {
            Stats.Duplicates++;
            return;
        }

        // While playing, the distance is measured from the next frame due; while buffering, from
        // both ends of what is held. Either direction counts.
        bool away = _playing
            ? seq - _next > _maxGap || _next - seq > _maxGap
            : _packets.Count > 0 && (seq - _packets.Keys[^1] > _maxGap || _packets.Keys[0] - seq > _maxGap);
        if (away)
        {
            Stats.Resets++;
            _packets.Clear();
            _playing = false;
            // Forgetting the last arrival keeps the jump itself out of the jitter estimate.
            _hasLast = false;
        }

        // Updated before the lateness check, so late packets still feed the jitter and, through
        // it, the adaptive target.
        UpdateJitter(packet);
        // Only while playing. While buffering, an older packet is simply taken and played first.
        if (_playing && seq < _next)
        {
            Stats.LateDiscarded++;
            return;
        }

        _packets.Add(seq, packet);
        Stats.Received++;
        while (_packets.Count > _maxDepth)
        {
            // Moving _next past a dropped packet keeps Pull from treating it as lost. Max keeps
            // _next from moving back.
            _next = Math.Max(_next, _packets.Keys[0] + 1);
            _packets.RemoveAt(0);
            Stats.DriftDropped++;
        }
    }

    public JitterPull Pull()
    {
        if (!_playing)
        {
            if (_packets.Count == 0 || _packets.Count < CurrentTarget) return new(JitterPullKind.Buffering, null);
            _playing = true;
            // Playback starts at the oldest packet held, not at the first one that arrived.
            _next = _packets.Keys[0];
            _emptyPulls = 0;
        }

        // On an empty buffer this sets the window minimum to 0, so the skip cannot act on an empty
        // list while the target is at least 0.
        ShrinkIfAbove();
        if (_packets.Count == 0)
        {
            // Example: with a maximum depth of 10, ten stretched frames (200 ms) play before the
            // stream counts as stopped.
            if (++_emptyPulls > _maxDepth)
            {
                _playing = false;
                return new(JitterPullKind.Buffering, null);
            }
            // _next stays put, so the same frame is due again on the next pull.
            Stats.Stretched++;
            return new(JitterPullKind.Concealed, null);
        }

        _emptyPulls = 0;
        long first = _packets.Keys[0];
        if (first == _next)
        {
            var payload = _packets.Values[0].Payload;
            _packets.RemoveAt(0);
            _next++;
            return new(JitterPullKind.Frame, payload);
        }

        // The frame's packet is missing and later ones are here: it was lost.
        _next++;
        if (first == _next)
        {
            Stats.FecRecovered++;
            return new(JitterPullKind.FecRecovered, _packets.Values[0].Payload);
        }
        // With a wider gap, one frame is concealed per pull until the held packet is due.
        Stats.Concealed++;
        return new(JitterPullKind.Concealed, null);
    }

    /// <summary>Skips one frame when the buffer did not drop to its target during the last window.</summary>
    private void ShrinkIfAbove()
    {
        _minDepth = Math.Min(_minDepth, _packets.Count);
        // 50 pulls is one second at 20 ms frames.
        if (++_pulls < ShrinkWindow) return;
        if (_minDepth > CurrentTarget)
        {
            // _next jumps past the dropped packet, so any gap in front of it is skipped rather
            // than concealed.
            _next = _packets.Keys[0] + 1;
            _packets.RemoveAt(0);
            Stats.Shrunk++;
        }
        _pulls = 0;
        _minDepth = int.MaxValue;
    }

    /// <summary>The 16-bit sequence number, unwrapped around the highest seen.</summary>
    private long Extend(ushort sequenceNumber)
    {
        if (!_started)
        {
            _started = true;
            return _highest = sequenceNumber;
        }
        // The difference is taken as a signed 16-bit step from the highest seen. Example: highest
        // 65535 and incoming 2 give +3, so 65538. An old packet can unwrap below zero.
        long seq = _highest + (short)(ushort)(sequenceNumber - (ushort)_highest);
        _highest = Math.Max(_highest, seq);
        return seq;
    }

    /// <summary>RFC 3550 interarrival jitter; packets without an arrival time are left out.</summary>
    private void UpdateJitter(OpusPacket packet)
    {
        if (packet.ArrivalMs <= 0) return;
        if (_hasLast)
        {
            // RTP timestamps count 48 kHz samples, so 960 is 20 ms. Casting the unsigned
            // difference to int keeps a step across the wrap small and signed.
            double d = packet.ArrivalMs - _lastArrivalMs - (int)(packet.Timestamp - _lastTimestamp) / 48.0;
            // The 1/16 smoothing from RFC 3550.
            Stats.JitterMs += (Math.Abs(d) - Stats.JitterMs) / 16;
        }
        _lastArrivalMs = packet.ArrivalMs;
        _lastTimestamp = packet.Timestamp;
        _hasLast = true;
    }
}
