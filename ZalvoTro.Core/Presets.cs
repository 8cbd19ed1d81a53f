namespace ZalvoTro.Core;

/// <summary>A saved preset: its name and when it was saved (UTC).</summary>
public record PresetInfo(string Name, DateTime SavedAtUtc);
