/*
 * Pushes numbered packets into a non-adaptive jitter buffer with a target depth of 2 and checks
 * ordering, loss handling and the counters in Stats. Each pull is read back as its kind and first
 * payload byte, which equals the sequence number, and timestamps advance by 960 per sequence
 * number.
 */
using ZalvoTro.Media;

namespace ZalvoTro.Tests.Media;

public class JitterBufferTests
{
    private static OpusPacket Packet(ushort seq) => new(seq, seq * 960u, [(byte)seq]);

    private static JitterBuffer Filled(params ushort[] order)
    {
        var buffer = new JitterBuffer(targetDepth: 2, maxDepth: 10, maxGap: 10, adaptive: false);
        foreach (var seq in order) buffer.Push(Packet(seq));
        return buffer;
    }

    private static (JitterPullKind Kind, int? Payload) Pull(JitterBuffer buffer)
    {
        var pull = buffer.Pull();
        return (pull.Kind, pull.Payload?[0]);
    }

    [Fact]
    public void Buffers_until_its_target_then_plays_packets_in_sequence_order()
    {
        var buffer = Filled(2);
        // A single packet is below the target depth of 2, so the first pull only buffers.
        Assert.Equal(JitterPullKind.Buffering, buffer.Pull().Kind);

        buffer.Push(Packet(1));
        buffer.Push(Packet(4));
        buffer.Push(Packet(3));

        Assert.Equal([(JitterPullKind.Frame, 1), (JitterPullKind.Frame, 2), (JitterPullKind.Frame, 3), (JitterPullKind.Frame, 4)],
            Enumerable.Range(0, 4).Select(_ => Pull(buffer)));
    }

    [Fact]
    public void A_lost_packet_is_concealed_or_recovered_from_the_next_packets_FEC()
    {
        var buffer = Filled(1, 2, 5, 6);

        // Packets 3 and 4 are missing. Packet 3 is concealed with no payload, packet 4 is rebuilt
        // from packet 5's payload, and packet 5 then plays normally.
        Assert.Equal([(JitterPullKind.Frame, 1), (JitterPullKind.Frame, 2), (JitterPullKind.Concealed, null),
                (JitterPullKind.FecRecovered, 5), (JitterPullKind.Frame, 5), (JitterPullKind.Frame, 6)],
            Enumerable.Range(0, 6).Select(_ => Pull(buffer)));
        Assert.Equal((1, 1), (buffer.Stats.Concealed, buffer.Stats.FecRecovered));
    }

    [Fact]
    public void Duplicates_and_packets_later_than_their_frame_are_dropped()
    {
        var buffer = Filled(1, 1, 3);
        Assert.Equal((JitterPullKind.Frame, 1), Pull(buffer));
        Assert.Equal((JitterPullKind.FecRecovered, 3), Pull(buffer));

        buffer.Push(Packet(2));

        Assert.Equal((JitterPullKind.Frame, 3), Pull(buffer));
        // There were four pushes, but Received is 2. The second copy of 1 counts as a duplicate,
        // and 2 counts as late because its slot was already filled from 3's FEC.
        Assert.Equal((1, 1, 2), (buffer.Stats.Duplicates, buffer.Stats.LateDiscarded, buffer.Stats.Received));
    }
}
