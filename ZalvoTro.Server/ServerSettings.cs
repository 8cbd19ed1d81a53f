using System.Text.Json.Nodes;

namespace ZalvoTro.Server;

/// <summary>
/// The server's own settings as the installer and Config's Server page set them: ports, the
/// public name and address, the client ID and the update manifest.
/// </summary>
public sealed record ServerSettings
{
    public int HttpPort { get; init; } = 5000;
    public int HttpsPort { get; init; } = 5001;
    public int RtpPortStart { get; init; } = 40000;
    public int RtpPortEnd { get; init; } = 40999;
    /// <summary>0: no OSC.</summary>
    public int OscPort { get; init; }
    public string PublicHostName { get; init; } = "";
    public string PublicAddress { get; init; } = "";
    public string ClientId { get; init; } = "";
    /// <summary>Null keeps the manifest the server has.</summary>
    public string? UpdateUrl { get; init; }

    public static ServerSettings From(ZalvoTroServerOptions options) => new()
    {
        HttpPort = options.HttpPort, HttpsPort = options.HttpsPort,
        RtpPortStart = options.Media.RtpPortStart, RtpPortEnd = options.Media.RtpPortEnd,
        OscPort = options.OscPort, PublicHostName = options.PublicHostName, PublicAddress = options.PublicAddress,
        ClientId = options.ClientId, UpdateUrl = options.UpdateUrl,
    };

    /// <returns>What is wrong, or null.</returns>
    public string? Validate()
    {
        if (HttpPort is < 1 or > 65535 || HttpsPort is < 1 or > 65535 || HttpPort == HttpsPort)
            return "The HTTP and HTTPS ports must be two different ports between 1 and 65535.";
        if (RtpPortStart is < 0 or > 65535 || RtpPortEnd is < 0 or > 65535 || RtpPortEnd < RtpPortStart)
            return "The audio (RTP) ports must be a range between 1 and 65535 (0 and 0: any port).";
        if (OscPort is < 0 or > 65535 || OscPort > 0 && (OscPort == HttpPort || OscPort == HttpsPort))
            return "The OSC port must be between 1 and 65535, apart from the web ports (0: no OSC).";
        if (PublicHostName.Trim().Length > 0 && Uri.CheckHostName(PublicHostName.Trim()) != UriHostNameType.Dns)
            return $"'{PublicHostName}' is not a host name.";
        if (PublicAddress.Trim().Length > 0 && Uri.CheckHostName(PublicAddress.Trim()) is not (UriHostNameType.Dns or UriHostNameType.IPv4))
            return $"'{PublicAddress}' is not an IPv4 address or a host name.";
        if (ClientId.Trim().Length > 0 && !Guid.TryParse(ClientId, out _))
            return $"\"{ClientId}\" is not a client ID (like 479bb1fc-d673-44d0-9256-43f20cb88220).";
        if (!string.IsNullOrWhiteSpace(UpdateUrl) && !(Uri.TryCreate(UpdateUrl.Trim(), UriKind.Absolute, out var url) && url.Scheme is "http" or "https"))
            return $"'{UpdateUrl}' is not an http or https address.";
        return null;
    }

    /// <summary>The settings whose saved value differs from <paramref name="running"/> and only a restart takes.</summary>
    public IEnumerable<string> RestartNeeded(ServerSettings running)
    {
        if (HttpPort != running.HttpPort) yield return "HTTP port";
        if (HttpsPort != running.HttpsPort) yield return "HTTPS port";
        if (RtpPortStart != running.RtpPortStart || RtpPortEnd != running.RtpPortEnd) yield return "audio ports";
        if (OscPort != running.OscPort) yield return "OSC port";
        if (PublicHostName != running.PublicHostName) yield return "public host name";
        if (PublicAddress != running.PublicAddress) yield return "public address";
        if (ClientId != running.ClientId) yield return "client ID";
    }

    /// <summary>The appsettings.json values, with <paramref name="updateUrl"/> where no manifest is set.</summary>
    public IEnumerable<KeyValuePair<string, JsonNode?>> ToAppSettings(string updateUrl) =>
    [
        new("ZalvoTro:HttpPort", HttpPort),
        new("ZalvoTro:HttpsPort", HttpsPort),
        new("ZalvoTro:Media:RtpPortStart", RtpPortStart),
        new("ZalvoTro:Media:RtpPortEnd", RtpPortEnd),
        new("ZalvoTro:OscPort", OscPort),
        new("ZalvoTro:PublicHostName", PublicHostName.Trim()),
        new("ZalvoTro:PublicAddress", PublicAddress.Trim()),
        new("ZalvoTro:ClientId", ClientId.Trim()),
        new("ZalvoTro:UpdateUrl", UpdateUrl?.Trim() ?? updateUrl),
    ];

    /// <summary>Letters without accents, digits and symbols: what every keyboard types the same.</summary>
    public static bool IsUsablePassword(string password) => password.All(c => c is > ' ' and <= '~');
}

/// <summary>Writes named "Section:Key" values into an appsettings.json file, keeping everything else in it.</summary>
public static class AppSettingsFile
{
    public static void Update(string path, params IEnumerable<KeyValuePair<string, JsonNode?>> values)
    {
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject existing ? existing : new JsonObject();
        foreach (var (key, value) in values)
        {
            var parts = key.Split(':');
            var node = root;
            foreach (var part in parts[..^1])
            {
                if (node[part] is not JsonObject child) node[part] = child = new JsonObject();
                node = child;
            }
            node[parts[^1]] = value?.DeepClone();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}

public static class FirewallRules
{
    /// <summary>Whether the server runs with the rights to change the firewall.</summary>
    public static bool IsElevated() => Environment.IsPrivilegedProcess;
}
