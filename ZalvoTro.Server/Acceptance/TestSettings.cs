/*
 * the audio and jitter parameters of a run, kept in each report
 */
namespace ZalvoTro.Server.Acceptance;

public sealed record TestSettings(int OpusBitrate, int UploadBitrate, int OpusComplexity, int JitterTargetDepth);
