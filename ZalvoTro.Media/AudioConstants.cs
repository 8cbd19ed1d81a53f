/*
 * Fixed audio timing for the media code: 48 kHz samples in 20 ms frames.
 */
namespace ZalvoTro.Media;

public static class AudioConstants
{
    public const int SampleRate = 48000;
    public const int FrameDurationMs = 20;
    /// <summary>
    /// 48000 × 20 / 1000 = 960 samples per frame.
    /// </summary>
    public const int SamplesPerFrame = SampleRate * FrameDurationMs / 1000;
    public const int MaxOpusPacketSize = 1275;
}
