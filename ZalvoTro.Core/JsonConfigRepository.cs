using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoTro.Core;

/// <summary>
/// The configuration in one JSON file. A missing file is an empty configuration; a damaged one
/// is reported in <see cref="LoadProblem"/>, the server runs on the defaults, and the file is
/// left as it is until a change is saved over it.
/// </summary>
public sealed class JsonConfigRepository : IConfigRepository
{
    /// <summary>camelCase, enums by name: the same shape as the HTTP API.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    public JsonConfigRepository(string path) => _path = path;

    /// <summary>Why the file could not be read at the last load, or null.</summary>
    public string? LoadProblem { get; private set; }

    public ZalvoTroConfig Load()
    {
        // Cleared first, so a problem from an earlier load does not outlive a good one.
        LoadProblem = null;
        if (!File.Exists(_path)) return new ZalvoTroConfig();
        try
        {
            // A file holding only JSON null deserializes to null, and it is treated as damaged,
            // like malformed JSON.
            return JsonSerializer.Deserialize<ZalvoTroConfig>(File.ReadAllText(_path), Options)
                ?? throw new JsonException("the file holds no configuration");
        }
        catch (JsonException ex)
        {
            // Only JSON errors are caught here; an unreadable file or denied access still reaches
            // the caller.
            LoadProblem = $"The configuration file {_path} is damaged ({ex.Message}); running on the defaults until a change is saved.";
            return new ZalvoTroConfig();
        }
    }

    public void Save(ZalvoTroConfig config) => Write(_path, config);

    /// <summary>Writes through a temporary file, so a crash never leaves half a file.</summary>
    internal static void Write(string path, ZalvoTroConfig config)
    {
        // The full path comes first because a bare file name has no directory part to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(config, Options));
        // The rename replaces the old file in one step. A .tmp left by a crash is overwritten by
        // the next write.
        File.Move(temporary, path, overwrite: true);
    }
}
