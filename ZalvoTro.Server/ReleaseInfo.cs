using System.Text.Json.Nodes;

namespace ZalvoTro.Server;

/// <summary>
/// The latest release as the update manifest states it:
/// { "version": "1.4.0", "released": "2026-11-30", "page": "https://..." }; a relative page is
/// taken relative to the manifest.
/// </summary>
public sealed record ReleaseInfo(string Version, DateOnly? Released, string? PageUrl)
{
    /// <returns>The release, or null when the text holds no usable version.</returns>
    public static ReleaseInfo? Parse(string text, Uri url)
    {
        try
        {
            var root = JsonNode.Parse(text) as JsonObject;
            var version = root?["version"]?.GetValue<string>()?.Trim();
            if (version is null || !System.Version.TryParse(version, out _)) return null;
            var released = root!["released"]?.GetValue<string>();
            var page = root["page"]?.GetValue<string>();
            return new ReleaseInfo(version,
                DateOnly.TryParse(released, System.Globalization.CultureInfo.InvariantCulture, out var date) ? date : null,
                page is null ? null : Uri.TryCreate(url, page, out var absolute) ? absolute.ToString() : null);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Whether <paramref name="candidate"/> is a later version than <paramref name="current"/>.</summary>
    public static bool IsNewer(string candidate, string current) =>
        System.Version.TryParse(candidate, out var a) && System.Version.TryParse(current.Split('+', '-')[0], out var b) && a > b;
}

/// <summary>The configuration as Config reads it.</summary>
public static class ConfigView
{
    /// <summary>The whole configuration, each PIN hash replaced by whether there is a PIN.</summary>
    public static JsonNode ForServer(ZalvoTro.Core.ZalvoTroConfig config)
    {
        var root = System.Text.Json.JsonSerializer.SerializeToNode(config, ZalvoTro.Core.JsonConfigRepository.Options)!;
        foreach (var endpoint in root["endpoints"]!.AsArray().OfType<JsonObject>())
        {
            endpoint["hasPin"] = endpoint["pinHash"] is not null;
            endpoint.Remove("pinHash");
        }
        return root;
    }
}
