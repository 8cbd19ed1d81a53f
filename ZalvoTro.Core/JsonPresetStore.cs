using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoTro.Core;

/// <summary>Presets as JSON files in one folder, one configuration each, named by the preset.</summary>
public sealed partial class JsonPresetStore : IPresetStore
{
    private readonly string _folder;

    public JsonPresetStore(string folder) => _folder = folder;

    /// <summary>
    /// The name becomes a file name, so only these characters are allowed, and none of them is a
    /// path separator.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9 _.-]{1,64}$")]
    private static partial Regex NameCharacters();

    /// <summary>
    /// Windows reserves these names even with an extension, e.g. "con.json"; COM\d covers COM0 to
    /// COM9.
    /// </summary>
    [GeneratedRegex(@"^(CON|PRN|AUX|NUL|COM\d|LPT\d)(\..*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex DeviceName();

    /// <summary>Letters, digits, space, '_', '.', '-', at most 64, and no Windows device name.</summary>
    public static bool IsValidName(string? name) =>
        name is not null && NameCharacters().IsMatch(name) && !DeviceName().IsMatch(name);

    /// <summary>
    /// Builds the path from the name as given; the checking is IsValidName's.
    /// </summary>
    private string PathOf(string name) => Path.Combine(_folder, name + ".json");

    public IReadOnlyList<PresetInfo> List() => !Directory.Exists(_folder)
        ? Array.Empty<PresetInfo>()
        : Directory.EnumerateFiles(_folder, "*.json")
            .Select(path => new PresetInfo(Path.GetFileNameWithoutExtension(path), File.GetLastWriteTimeUtc(path)))
            .Where(p => IsValidName(p.Name))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public void Save(string name, ZalvoTroConfig config) => JsonConfigRepository.Write(PathOf(name), config);

    /// <summary>The preset, or null when there is none of that name.</summary>
    public ZalvoTroConfig? Load(string name) => File.Exists(PathOf(name))
        ? JsonSerializer.Deserialize<ZalvoTroConfig>(File.ReadAllText(PathOf(name)), JsonConfigRepository.Options)
        : null;

    public bool Delete(string name)
    {
        // False for an unknown name, so the caller can tell it apart from a deletion.
        if (!File.Exists(PathOf(name))) return false;
        File.Delete(PathOf(name));
        return true;
    }
}
