using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoTro.Server.Licensing;

/// <summary>
/// A license as zalvotro.hu signs it. The document is
/// { "license": "&lt;claims as JSON text&gt;", "signature": "&lt;base64 ECDSA P-256 SHA-256 over the claims&gt;" }
/// (plus the grace mark, <see cref="LicenseGrace"/>). The claims: name, client, machine (optional),
/// kind (rolling, date or perpetual), expires, updates (the last release date it covers, optional),
/// endpoints (optional), internet, control, player, development.
/// </summary>
public sealed record License
{
    public string Name { get; init; } = "";
    public string Client { get; init; } = "";
    public string? Machine { get; init; }
    public string Kind { get; init; } = "perpetual";
    public DateOnly Expires { get; init; } = DateOnly.MaxValue;
    public DateOnly? Updates { get; init; }
    public int? Endpoints { get; init; }
    public bool Internet { get; init; }
    public bool Control { get; init; }
    public bool Player { get; init; }
    public bool Development { get; init; }

    /// <summary>Set while an ended license runs on its days of grace.</summary>
    public DateTime? GraceUntil { get; init; }

    /// <summary>No limit at all: what runs when no license is required.</summary>
    public static License Unlimited { get; } = new()
    {
        Name = "Unlimited", Internet = true, Control = true, Player = true,
    };

    public string Validity => Development ? "development"
        : Kind == "perpetual" ? "perpetual"
        : $"{(Kind == "rolling" ? "renewed regularly, " : "")}valid until {Expires:yyyy-MM-dd}";

    /// <returns>The license, or why the document is not one.</returns>
    public static (License? License, string? Problem) Read(string json, string publicKeyPem)
    {
        string claims;
        byte[] signature;
        try
        {
            var root = JsonNode.Parse(json)!.AsObject();
            claims = root["license"]!.GetValue<string>();
            signature = Convert.FromBase64String(root["signature"]!.GetValue<string>());
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException or FormatException)
        {
            return (null, "The license file is damaged.");
        }

        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        if (!key.VerifyData(Encoding.UTF8.GetBytes(claims), signature, HashAlgorithmName.SHA256))
            return (null, "The license is not signed by zalvotro.hu.");

        try
        {
            var c = JsonNode.Parse(claims)!.AsObject();
            DateOnly? Date(string name) => c[name]?.GetValue<string>() is { } text ? DateOnly.ParseExact(text, "yyyy-MM-dd") : null;
            return (new License
            {
                Name = c["name"]?.GetValue<string>() ?? "",
                Client = c["client"]!.GetValue<string>(),
                Machine = c["machine"]?.GetValue<string>(),
                Kind = c["kind"]?.GetValue<string>() ?? "perpetual",
                Expires = Date("expires") ?? DateOnly.MaxValue,
                Updates = Date("updates"),
                Endpoints = c["endpoints"]?.GetValue<int>(),
                Internet = c["internet"]?.GetValue<bool>() ?? false,
                Control = c["control"]?.GetValue<bool>() ?? false,
                Player = c["player"]?.GetValue<bool>() ?? false,
                Development = c["development"]?.GetValue<bool>() ?? false,
            }, null);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException or FormatException)
        {
            return (null, "The license's claims cannot be read.");
        }
    }

    /// <returns>Why this license does not let the installation run today, or null when it does.</returns>
    public string? Problem(Installation installation, DateOnly today)
    {
        if (!string.Equals(Client, installation.Client, StringComparison.OrdinalIgnoreCase))
            return $"The license is for client {Client}, not for this installation's {installation.Client}.";
        if (Machine is not null && Machine != installation.Machine)
            return "The license is for another machine.";
        if (Expires < today)
            return $"The license ended on {Expires:yyyy-MM-dd}.";
        if (Updates is { } until && installation.Released > until)
            return $"This version ({installation.Version}) was released on {installation.Released:yyyy-MM-dd}, after the updates of the license ended ({until:yyyy-MM-dd}).";
        return null;
    }
}

/// <summary>What this installation tells zalvotro.hu about itself.</summary>
public sealed record Installation(string Client, string Machine, string Version, DateOnly Released)
{
    /// <summary>A stable id of this machine: a hash of the operating system's machine id.</summary>
    public static string ThisMachine()
    {
        string? id = null;
        if (OperatingSystem.IsWindows())
            id = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        else if (File.Exists("/etc/machine-id"))
            id = File.ReadAllText("/etc/machine-id").Trim();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id ?? Environment.MachineName)))[..32].ToLowerInvariant();
    }
}
