namespace ZalvoTro.Media;

/// <summary>
/// One Opus RTP packet: the payload plus the two header fields the jitter buffer orders
/// and conceals on.
/// </summary>
/// <param name="ArrivalMs">Monotonic arrival time in milliseconds.</param>
public readonly record struct OpusPacket(ushort SequenceNumber, uint Timestamp, byte[] Payload, double ArrivalMs = 0);
