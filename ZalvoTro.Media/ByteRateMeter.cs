namespace ZalvoTro.Media;

/// <summary>Bytes over the last two seconds, as kbit/s. Added to and read from any thread.</summary>
public sealed class ByteRateMeter
{
    private const double WindowMs = 2000;
    private readonly Queue<(double AtMs, int Bytes)> _recent = new();
    private long _bytes;

    public void Add(int bytes, double nowMs)
    {
        lock (_recent)
        {
            _recent.Enqueue((nowMs, bytes));
            _bytes += bytes;
            Trim(nowMs);
        }
    }

    public double Kbps(double nowMs)
    {
        lock (_recent)
        {
            Trim(nowMs);
            // Always divided by the full 2000 ms, so the rate reads low for the first two seconds.
            // 8000 bytes in the window give 64 000 bits / 2000 = 32 kbit/s.
            return _bytes * 8 / WindowMs; // bits per millisecond = kbit/s
        }
    }

    private void Trim(double nowMs)
    {
        // An entry exactly 2000 ms old already counts as expired.
        while (_recent.Count > 0 && _recent.Peek().AtMs <= nowMs - WindowMs)
            _bytes -= _recent.Dequeue().Bytes;
    }
}
