using System.Collections.Concurrent;

namespace ZalvoTro.Media;

/// <summary>
/// Short sounds mixed into one listener's output, each played once to its end, several at a
/// time. Queued from any thread; mixed on the mixer thread.
/// </summary>
public sealed class CuePlayer
{
    private readonly ConcurrentQueue<Cue> _queued = new();
    /// <summary>Touched only from the mixer thread.</summary>
    private readonly List<Cue> _playing = new();

    private sealed class Cue(float[] samples, float gain)
    {
        public float[] Samples { get; } = samples;
        public float Gain { get; } = gain;
        public int Position { get; set; }
    }

    public void Play(float[] samples, float gain) => _queued.Enqueue(new Cue(samples, gain));

    /// <summary>Adds the next frame of every playing cue into <paramref name="mix"/>.</summary>
    public void MixInto(float[] mix)
    {
        while (_queued.TryDequeue(out var cue)) _playing.Add(cue);
        // Walks backwards so that RemoveAt does not shift a cue that has not been mixed yet.
        for (int c = _playing.Count - 1; c >= 0; c--)
        {
            var cue = _playing[c];
            // A cue's last frame may be shorter than the mix; the rest of the mix is left as it
            // was.
            int count = Math.Min(mix.Length, cue.Samples.Length - cue.Position);
            for (int i = 0; i < count; i++) mix[i] += cue.Samples[cue.Position + i] * cue.Gain;
            cue.Position += count;
            // A cue with no samples adds nothing and is removed on its first tick.
            if (cue.Position >= cue.Samples.Length) _playing.RemoveAt(c);
        }
    }
}
