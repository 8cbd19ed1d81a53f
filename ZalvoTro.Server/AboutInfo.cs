namespace ZalvoTro.Server;

/// <summary>Who this server is, for the operator page, the log and the update check.</summary>
public sealed record AboutInfo(string Product, string Version, DateOnly Released)
{
    /// <summary>
    /// This build's version (the assembly's informational version, without its source revision)
    /// and release date (the assembly's "Released" metadata) for the installation in <paramref name="folder"/>.
    /// </summary>
    public static AboutInfo Read(string folder)
    {
        // The version is taken from SignalingSession.ServerVersion, not from this assembly; only
        // the release date comes from the assembly.
        var assembly = typeof(AboutInfo).Assembly;
        // Drops everything from the first '+': "1.4.0+abc123" gives "1.4.0", and a version without
        // '+' is kept whole.
        var version = Signaling.SignalingSession.ServerVersion.Split('+')[0];
        var released = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "Released")?.Value;
        // A missing or unparsable "Released" value becomes DateOnly.MinValue, which ToJson writes
        // as "0001-01-01".
        return new AboutInfo("ZalvoTro", version,
            DateOnly.TryParse(released, System.Globalization.CultureInfo.InvariantCulture, out var date) ? date : DateOnly.MinValue);
    }

    public System.Text.Json.Nodes.JsonObject ToJson() => new()
    {
        ["product"] = Product,
        ["version"] = Version,
        ["released"] = Released.ToString("yyyy-MM-dd"),
    };
}
