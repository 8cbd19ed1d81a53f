namespace ZalvoTro.Core;

/// <summary>
/// The release-cue tones a key can make.
///
/// This is a list of names and nothing else. Making the sound is
/// done elsewhere, which picks the tone by comparing the name it
/// was handed.
///
/// Null means "whichever this build has".
/// </summary>
public static class ReleaseToneNames
{
    /// <summary>
    /// These strings are what gets compared, so changing one changes what an existing name selects.
    /// </summary>
    public const string ZalvoTro = "ZalvoTro";
    public const string Beep = "Beep";
    public const string Click = "Click";

    /// <summary>Every tone this build can make, in the order they are listed.</summary>
    public static readonly IReadOnlyList<string> All = new[] { ZalvoTro, Beep, Click };

    /// <summary>True for a name this build can make, or null.</summary>
    public static bool IsValid(string? name) => name is null || All.Contains(name);
}
