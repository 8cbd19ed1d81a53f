using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoTro.Server.Licensing;

/// <summary>
/// The three days of grace that a client gets, once, after its license ends.
/// </summary>
public static class LicenseGrace
{
    /// <summary>From the first start that can use it.</summary>
    public static readonly TimeSpan Length = TimeSpan.FromDays(3);

    private const string Unused = "unused";

    private static readonly byte[] Key = Convert.FromHexString(
        "0000000000000000000000000000000000000000000000000000000000000000");

    /// <summary>
    /// Returns the document with the grace mark written in it (the start time,
    /// or "unused"). The check ties the mark to the license it is written in.
    /// </summary>
    public static string WithMark(string documentJson, DateTime? started)
    {
        var root = JsonNode.Parse(documentJson)!.AsObject();
        // Written in round-trip format, so Read with RoundtripKind gets back the same time and
        // kind.
        var state = started is { } at ? at.ToString("O", CultureInfo.InvariantCulture) : Unused;
        // The check covers the license claims and the state together. A mark moved to another
        // license, or an edited start time, no longer matches.
        root["grace"] = new JsonObject
        {
            ["state"] = state,
            ["check"] = Check(root["license"]!.GetValue<string>(), state),
        };
        return root.ToJsonString();
    }

    public static Mark Read(string documentJson)
    {
        try
        {
            var root = JsonNode.Parse(documentJson)!.AsObject();
            var state = root["grace"]?["state"]?.GetValue<string>();
            var check = root["grace"]?["check"]?.GetValue<string>();
            // A missing or mismatched check gives neither unused nor started, which callers treat
            // as used up.
            if (state is null || check is null || check != Check(root["license"]!.GetValue<string>(), state))
                return new Mark(false, null);
            if (state == Unused)
                return new Mark(true, null);
            return DateTime.TryParse(state, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                ? new Mark(false, at)
                : new Mark(false, null);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException)
        {
            // A document without a string license member ends here as well.
            return new Mark(false, null);
        }
    }

    private static string Check(string claims, string state) =>
        Convert.ToHexString(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(claims + "\n" + state))).ToLowerInvariant();

    /// <summary>
    /// A grace mark. It is either not used yet, or started at a time, or neither
    /// of these (used up, or not valid).
    /// </summary>
    public sealed record Mark(bool Unused, DateTime? Started);
}
