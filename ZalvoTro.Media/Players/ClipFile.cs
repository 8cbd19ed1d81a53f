using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZalvoTro.Media.Players;

/// <summary>
/// An upload could not be taken on for a reason worth showing to its sender: too long, the wrong
/// format, too many. The message written is the whole reason.
/// </summary>
public sealed class ClipException : Exception
{
    public ClipException(string message) : base(message) { }
}

/// <summary>
/// Clip files: decoded from uploads and stored as 48 kHz mono WAV.
/// </summary>
public static class ClipFile
{
    /// <summary>The longest clip taken.</summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Decodes an uploaded WAV or MP3 file, told apart by its extension, to 48 kHz mono.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static float[] Decode(string path, string fileName)
    {
        string extension = Path.GetExtension(fileName).ToLowerInvariant();
        // Only the extension picks the reader. A file whose content does not match fails while
        // reading and surfaces as a ClipException.
        if (extension is not (".wav" or ".mp3"))
        {
            throw new ClipException("Only WAV and MP3 files can be uploaded.");
        }
        try
        {
            using WaveStream reader = extension == ".wav" ? new WaveFileReader(path) : new MediaFoundationReader(path);
            return Convert(reader);
        }
        catch (ClipException) { throw; }
        catch (Exception ex)
        {
            // ".mp3" becomes "MP3".
            throw new ClipException($"'{fileName}' could not be read as {extension[1..].ToUpperInvariant()} ({ex.Message}).");
        }
    }

    private static float[] Convert(WaveStream reader)
    {
        WaveFormat format = reader.WaveFormat;
        if (format.Channels is < 1 or > 2)
        {
            throw new ClipException($"The file has {format.Channels} channels; a clip is mono or stereo.");
        }
        // The header length is checked first so an obviously long file is refused before decoding.
        // The decoded length is checked again below.
        if (reader.TotalTime > MaxLength)
        {
            // 9 minutes 5 seconds reads as "9:05".
            throw new ClipException($"The file is {(int)reader.TotalTime.TotalMinutes}:{reader.TotalTime:ss} long; a clip is at most {MaxLength.TotalMinutes:0} minutes.");
        }
        ISampleProvider samples = reader.ToSampleProvider();
        if (format.Channels == 2)
        {
            // Clips are mono: a stereo file is averaged.
            samples = new StereoToMonoSampleProvider(samples) { LeftVolume = 0.5f, RightVolume = 0.5f };
        }
        if (samples.WaveFormat.SampleRate != AudioConstants.SampleRate)
        {
            samples = new WdlResamplingSampleProvider(samples, AudioConstants.SampleRate);
        }
        // A capacity hint: the expected sample count plus 4096 samples of slack, capped at
        // int.MaxValue.
        var collected = new List<float>((int)Math.Min(int.MaxValue, reader.TotalTime.TotalSeconds * AudioConstants.SampleRate + 4096));
        var buffer = new float[48_000];
        int read;
        while ((read = samples.Read(buffer.AsSpan())) > 0)
        {
            collected.AddRange(buffer.AsSpan(0, read));
            // MP3 container time is a header guess: the decoded length is the one that counts.
            if (collected.Count > MaxLength.TotalSeconds * AudioConstants.SampleRate)
            {
                throw new ClipException($"A clip is at most {MaxLength.TotalMinutes:0} minutes.");
            }
        }
        if (collected.Count == 0)
        {
            throw new ClipException("The file holds no audio.");
        }
        return collected.ToArray();
    }

    /// <summary>
    /// Replaces whatever is at <paramref name="path"/>, by way of a temporary file moved over it.
    /// </summary>
    public static void Save(string path, float[] samples)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the move stays on the same volume.
        string next = path + ".tmp";
        using (var writer = new WaveFileWriter(next, WaveFormat.CreateIeeeFloatWaveFormat(AudioConstants.SampleRate, 1)))
        {
            writer.WriteSamples(samples, 0, samples.Length);
        }
        File.Move(next, path, overwrite: true);   // atomic: a reading downlink keeps the old file open
    }

    public static float[] Load(string path)
    {
        using var reader = new WaveFileReader(path);
        // Only files in the format Save writes are taken; nothing is resampled here.
        if (reader.WaveFormat.SampleRate != AudioConstants.SampleRate || reader.WaveFormat.Channels != 1)
        {
            throw new ClipException($"'{Path.GetFileName(path)}' is not a 48 kHz mono clip.");
        }
        ISampleProvider source = reader.ToSampleProvider();
        // Sized from the header. If the reader runs out early, the tail stays zero.
        var samples = new float[reader.SampleCount];
        int at = 0;
        int read;
        while (at < samples.Length && (read = source.Read(samples.AsSpan(at))) > 0)
        {
            at += read;
        }
        return samples;
    }

    public static float PeakDb(ReadOnlySpan<float> samples)
    {
        float peak = 0;
        foreach (float sample in samples)
        {
            peak = Math.Max(peak, Math.Abs(sample));
        }
        // A peak of 0.5 gives about -6.02 dB. Silence gives negative infinity.
        return peak > 0 ? 20 * MathF.Log10(peak) : float.NegativeInfinity;
    }
}

/// <summary>
/// Integrated loudness after ITU-R BS.1770: K-weighting, then the -70 LUFS absolute and the
/// -10 LU relative gate.
/// </summary>
public static class Loudness
{
    /// <summary>400 ms blocks stepped by 100 ms</summary>
    private const int BlockSamples = 19_200;
    /// <summary>
    /// These sizes are 400 ms and 100 ms only at 48 kHz, so blocks overlap by 75%.
    /// </summary>
    private const int StepSamples = 4_800;
    private const double AbsoluteGate = -70;

    /// <summary>Integrated loudness in LUFS; -70 for a stretch with nothing above the absolute gate.</summary>
    public static float Integrated(ReadOnlySpan<float> samples)
    {
        double[] weighted = KWeighted(samples);
        var means = new List<double>();
        if (weighted.Length < BlockSamples)
        {
            // Shorter than one block: judge the part that is there, never name a loudness from nothing.
            means.Add(MeanSquare(weighted, 0, weighted.Length));
        }
        else
        {
            // Samples after the last full block are not measured.
            for (int start = 0; start + BlockSamples <= weighted.Length; start += StepSamples)
            {
                means.Add(MeanSquare(weighted, start, BlockSamples));
            }
        }
        List<double> aboveAbsolute = means.Where(z => Lufs(z) > AbsoluteGate).ToList();
        if (aboveAbsolute.Count == 0)
        {
            return (float)AbsoluteGate;
        }
        // The relative gate comes from the mean energy, not the mean LUFS. For example, blocks at
        // -20 and -40 LUFS average to about -23, giving a gate of -33, so the -40 block drops out
        // and the result is -20.
        double relativeGate = Lufs(aboveAbsolute.Average()) - 10;
        List<double> gated = aboveAbsolute.Where(z => Lufs(z) > relativeGate).ToList();
        // Rounded to 0.1 LU.
        return (float)Math.Round(Lufs(gated.Count > 0 ? gated.Average() : aboveAbsolute.Average()), 1);
    }

    /// <summary>
    /// Zero energy maps to negative infinity, which is below any gate.
    /// </summary>
    private static double Lufs(double meanSquare) => meanSquare > 0 ? -0.691 + 10 * Math.Log10(meanSquare) : double.NegativeInfinity;

    private static double MeanSquare(double[] signal, int start, int length)
    {
        double sum = 0;
        for (int i = start; i < start + length; i++)
        {
            sum += signal[i] * signal[i];
        }
        return length > 0 ? sum / length : 0;
    }

    /// <summary>
    /// The K-weighting filter at 48 kHz, sample by sample: a high shelf followed by a high pass.
    /// </summary>
    private static double[] KWeighted(ReadOnlySpan<float> samples)
    {
        var output = new double[samples.Length];
        double x1 = 0, x2 = 0, y1 = 0, y2 = 0;        // stage 1: shelf
        double u1 = 0, u2 = 0, v1 = 0, v2 = 0;        // stage 2: high pass
        for (int i = 0; i < samples.Length; i++)
        {
            double x = samples[i];
            // These coefficients hold only at 48 kHz; samples at another rate are weighted for the
            // wrong frequencies.
            double shelf = 1.53512485958697 * x - 2.69169618940638 * x1 + 1.19839281085285 * x2 + 1.69065929318241 * y1 - 0.73248077421585 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = shelf;
            double pass = shelf - 2 * u1 + u2 + 1.99004745483398 * v1 - 0.99007225036621 * v2;
            u2 = u1; u1 = shelf; v2 = v1; v1 = pass;
            output[i] = pass;
        }
        return output;
    }
}
