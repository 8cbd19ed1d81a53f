using Concentus;
using Concentus.Enums;

namespace ZalvoTro.Media;

/// <summary>
/// Which Opus implementation this build runs on. Native builds report a version string
/// starting with "libopus"; the managed fallback reports its own. Probed once.
/// </summary>
public static class OpusImplementation
{
    /// <summary>True when the native libopus is in use rather than the managed implementation.</summary>
    public static bool IsNative { get; } = Probe();

    private static bool Probe()
    {
        // An encoder is the only thing used to read the version. It is disposed at once.
        using var encoder = OpusCodecFactory.CreateEncoder(AudioConstants.SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        return encoder.GetVersionString().StartsWith("libopus", StringComparison.Ordinal);
    }
}
