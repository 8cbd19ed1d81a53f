using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using ZalvoTro.Core;
using ZalvoTro.Media.Players;

namespace ZalvoTro.Server.Players;

/// <summary>
/// The players' recordings: a folder of 48 kHz mono WAV files written by <see cref="ClipFile"/>,
/// each named by a fresh id, so that presets can share them. A file nothing names any more is
/// pruned.
/// </summary>
public sealed partial class ClipStore(string folder)
{
    private readonly ConcurrentDictionary<string, float[]> _samples = new(StringComparer.OrdinalIgnoreCase);

    [GeneratedRegex("[^A-Za-z0-9_-]+")]
    private static partial Regex NotIdCharacters();

    /// <summary>Decodes an upload into a new file; the clip's id is the caller's to give.</summary>
    public ClipConfig Add(string uploadPath, string fileName)
    {
        var samples = ClipFile.Decode(uploadPath, fileName);
        var file = Guid.NewGuid().ToString("N") + ".wav";
        ClipFile.Save(PathOf(file), samples);
        _samples[file] = samples;
        return new ClipConfig
        {
            Name = Path.GetFileNameWithoutExtension(fileName).Trim() is { Length: > 0 } name ? name[..Math.Min(120, name.Length)] : file,
            File = file,
            DurationMs = (int)Math.Round(samples.Length / 48.0),
            PeakDb = MathF.Round(Math.Max(ClipFile.PeakDb(samples), -96f), 1),
            LoudnessLufs = Loudness.Integrated(samples),
        };
    }

    /// <summary>An id from the clip's name, unique among the player's <paramref name="taken"/> ids.</summary>
    public static string IdFor(string name, IEnumerable<string> taken)
    {
        var stem = NotIdCharacters().Replace(name, "-").Trim('-', '_').ToLowerInvariant();
        stem = stem.Length == 0 ? "clip" : stem[..Math.Min(56, stem.Length)];
        var used = taken.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var id = stem;
        for (var n = 2; used.Contains(id); n++) id = $"{stem}-{n}";
        return id;
    }

    public string PathOf(string file) => Path.Combine(folder, Path.GetFileName(file));

    /// <summary>The clip's samples, read once; null when its file is missing or unreadable.</summary>
    public float[]? Samples(string file)
    {
        if (_samples.TryGetValue(file, out var cached)) return cached;
        try { return _samples[file] = ClipFile.Load(PathOf(file)); }
        catch (Exception ex) when (ex is IOException or ClipException or FormatException) { return null; }
    }

    /// <summary>Deletes every file of the folder that <paramref name="needed"/> does not name.</summary>
    public void Prune(ISet<string> needed)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var path in Directory.EnumerateFiles(folder, "*.wav"))
        {
            var file = Path.GetFileName(path);
            if (needed.Contains(file)) continue;
            _samples.TryRemove(file, out _);
            File.Delete(path);
        }
    }
}
