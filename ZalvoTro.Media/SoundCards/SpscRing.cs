namespace ZalvoTro.Media.SoundCards;

/// <summary>
/// Mono float ring for a single producer and a single consumer.
/// </summary>
public sealed class SpscRing
{
    private readonly float[] _buffer;
    private long _written, _read;

    public SpscRing(int capacity) => _buffer = new float[capacity];

    /// <summary>Samples waiting to be read; may be out of date by the time <see cref="Write"/> or <see cref="Read"/> runs.</summary>
    public int Count => (int)(Volatile.Read(ref _written) - Volatile.Read(ref _read));

    /// <summary>Returns the number accepted; 0 when there is no room. The last part of <paramref name="samples"/> is cut, not the front.</summary>
    public int Write(ReadOnlySpan<float> samples)
    {
        long written = _written;
        int count = Math.Min(_buffer.Length - (int)(written - Volatile.Read(ref _read)), samples.Length);
        int at = (int)(written % _buffer.Length);
        // Capacity 8, at 6, count 5: two samples go to slots 6–7, three to slots 0–2.
        int first = Math.Min(count, _buffer.Length - at);
        samples[..first].CopyTo(_buffer.AsSpan(at));
        samples[first..count].CopyTo(_buffer);
        // Published only after both copies, so the reader never sees slots before their samples
        // are stored.
        Volatile.Write(ref _written, written + count);
        return count;
    }

    /// <summary>Returns the number read; the rest of <paramref name="destination"/> is left as it was.</summary>
    public int Read(Span<float> destination)
    {
        long read = _read;
        int count = Math.Min(destination.Length, (int)(Volatile.Read(ref _written) - read));
        int at = (int)(read % _buffer.Length);
        int first = Math.Min(count, _buffer.Length - at);
        _buffer.AsSpan(at, first).CopyTo(destination);
        _buffer.AsSpan(0, count - first).CopyTo(destination[first..]);
        // Advanced after copying out, so the writer cannot reuse slots still being read.
        Volatile.Write(ref _read, read + count);
        return count;
    }

    /// <summary>Drops up to <paramref name="count"/> unread samples; used to recover from an overflow.</summary>
    public void Skip(int count)
    {
        // Moves _read as Read does, so it belongs on the consumer side.
        long read = _read;
        int dropped = Math.Min(count, (int)(Volatile.Read(ref _written) - read));
        Volatile.Write(ref _read, read + dropped);
    }
}
