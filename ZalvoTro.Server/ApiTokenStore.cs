using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalvoTro.Server;

/// <summary>
/// Personal API tokens for the control API. A token is shown once, when it is made; the file
/// keeps only its SHA-256 hash.
/// </summary>
public sealed class ApiTokenStore(string path)
{
    public sealed record ApiToken(string Id, string Name, DateTimeOffset Created, DateTimeOffset? LastUsed);

    private sealed record Stored(string Id, string Name, DateTimeOffset Created, DateTimeOffset? LastUsed, string Hash);

    private readonly object _lock = new();

    public IReadOnlyList<ApiToken> List()
    {
        lock (_lock) return Load().Select(t => new ApiToken(t.Id, t.Name, t.Created, t.LastUsed)).ToList();
    }

    /// <returns>The token, and its secret, which is not kept.</returns>
    public (ApiToken Token, string Plain) Create(string name, DateTimeOffset now)
    {
        // 24 random bytes become 48 lowercase hex characters, plus "zt_", giving 51 characters in
        // all.
        var plain = "zt_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // The id is 12 hex characters of a new GUID and has no relation to the secret.
        var token = new Stored(Guid.NewGuid().ToString("N")[..12], name, now, null, HashOf(plain));
        // Load and Save run under one lock, so concurrent changes do not overwrite each other.
        lock (_lock) Save([.. Load(), token]);
        return (new ApiToken(token.Id, token.Name, token.Created, null), plain);
    }

    public bool Revoke(string id)
    {
        lock (_lock)
        {
            var tokens = Load();
            if (tokens.RemoveAll(t => t.Id == id) == 0) return false;
            Save(tokens);
            return true;
        }
    }

    /// <returns>The token the secret belongs to, now marked as used; null for none.</returns>
    public ApiToken? Verify(string presented, DateTimeOffset now)
    {
        // HashOf gives 64 uppercase hex characters on both sides, so FixedTimeEquals always
        // compares equal lengths.
        var hash = Encoding.ASCII.GetBytes(HashOf(presented));
        lock (_lock)
        {
            var tokens = Load();
            var index = tokens.FindIndex(t => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(t.Hash), hash));
            if (index < 0) return null;
            // Every successful check rewrites the file to record LastUsed.
            tokens[index] = tokens[index] with { LastUsed = now };
            Save(tokens);
            var t = tokens[index];
            return new ApiToken(t.Id, t.Name, t.Created, t.LastUsed);
        }
    }

    private static string HashOf(string plain) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plain)));

    /// <summary>
    /// A missing file, or one holding JSON null, reads as no tokens.
    /// </summary>
    private List<Stored> Load() => File.Exists(path)
        ? JsonSerializer.Deserialize<List<Stored>>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? new()
        : new();

    private void Save(List<Stored> tokens)
    {
        // GetFullPath is needed because a bare file name has an empty directory name, which
        // CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(tokens, JsonSerializerOptions.Web));
    }
}
