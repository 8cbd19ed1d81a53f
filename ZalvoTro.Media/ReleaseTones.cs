namespace ZalvoTro.Media;

/// <summary>
/// The synthesized tones played on a radio release. Samples are ±1 float, 48 kHz mono.
/// </summary>
public static class ReleaseTones
{
    public const string ZalvoTro = "ZalvoTro"; // The default: two falling notes.
    public const string Beep = "Beep";
    public const string Click = "Click";

    private const int Rate = 48_000;

    private static readonly Dictionary<string, float[]> Tones = new(StringComparer.Ordinal)
    {
        [ZalvoTro] = Concat(Note(1318.5, 0.055, 0.20, overtone: 0.18), Silence(0.008), Note(830.61, 0.085, 0.20, overtone: 0.18)),
        [Beep] = Note(1200, 0.09, 0.18, overtone: 0), // Pure 1200 Hz sine.
        [Click] = Note(2400, 0.025, 0.12, overtone: 0.3, decay: 160), // Fast-decay 2400 Hz tone with an overtone.
    };

    /// <summary>
    /// Returns the cached array itself. A null name yields null instead of reaching the dictionary,
    /// which rejects null keys.
    /// </summary>
    public static float[]? Get(string name) => name is not null && Tones.TryGetValue(name, out var tone) ? tone : null;

    /// <summary>One release as a mono 16-bit PCM WAV, ready for a browser.</summary>
    public static byte[]? Wav(string name)
    {
        var samples = Get(name);
        if (samples is null)
        {
            return null;
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        int dataBytes = samples.Length * 2;
        // The header is the standard 44 bytes. The RIFF size counts everything after its own 8
        // bytes, hence 36 plus the data.
        writer.Write("RIFF"u8); writer.Write(36 + dataBytes);
        writer.Write("WAVEfmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        // Byte rate is 48000 × 2 = 96000 and block align is 2, both for one 16-bit channel.
        writer.Write(Rate); writer.Write(Rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(dataBytes);
        foreach (var sample in samples)
        {
            // Clamping before the cast keeps an over-range sample from wrapping.
            writer.Write((short)Math.Round(Math.Clamp(sample, -1f, 1f) * short.MaxValue));
        }

        writer.Flush();

        return stream.ToArray();
    }

    private static float[] Note(double frequency, double seconds, double peak, double overtone, double decay = 18) // Exponential decay; a 2nd harmonic warms it.
    {
        int total = (int)(seconds * Rate), attack = Rate * 4 / 1000, release = Rate * 6 / 1000; // Edge ramps stop both switch-on and switch-off clicks.
        var samples = new float[total];
        // With overtone 0.18 the scale is 1/1.18 ≈ 0.847, so the two sines summed cannot exceed
        // peak.
        double scale = 1d / (1 + overtone); // Keeps the peak at its nominal level when the overtone is added.

        for (int i = 0; i < total; i++)
        {
            double t = (double)i / Rate, envelope = Math.Exp(-decay * t);
            if (i < attack) envelope *= (double)i / attack;
            if (i > total - release) envelope *= (double)(total - i) / release;
            double wave = Math.Sin(2 * Math.PI * frequency * t) + (overtone * Math.Sin(2 * Math.PI * 2 * frequency * t));
            samples[i] = (float)(peak * envelope * wave * scale);
        }

        return samples;
    }

    private static float[] Silence(double seconds) => new float[(int)(seconds * Rate)];

    private static float[] Concat(params float[][] parts) => [.. parts.SelectMany(p => p)];
}
