namespace ZalvoTro.Media.SoundCards;

/// <summary>
/// One OS's sound-card half. Streams are opened, never enumerated.
/// </summary>
public interface IAudioDeviceBackend : IDisposable
{
    /// <summary>Point-in-time list of endpoints currently present.</summary>
    IReadOnlyList<AudioDeviceInfo> ListDevices();

    /// <summary>
    /// Open capture on a device by its id (its OS endpoint id for an OS),
    /// forwarding captured floats (interleaved at the stream's channel count)
    /// to <paramref name="onAudio"/>.
    /// </summary>
    IAudioStream OpenCapture(string deviceId, CaptureCallback onAudio);

    /// <summary>
    /// Open rendering on a device by its id, raising <paramref name="fill"/>
    /// for the device's interleaved float buffer.
    /// </summary>
    IAudioStream OpenRender(string deviceId, RenderCallback fill);

    /// <summary>Raised when the backend's device list changes under us.</summary>
    event Action? DevicesChanged;

    /// <summary>
    /// A fact about the backend itself rather than about one device — the
    /// audio service stopped, the engine left its negotiated format. Names
    /// what is wrong and how to get out of it; empty when nothing is.
    /// </summary>
    string Problem { get; }
}

/// <summary>
/// The span holds one sample per channel for each frame, channel by channel. As a span it cannot be
/// kept past the call, so copy anything needed later.
/// </summary>
public delegate void CaptureCallback(ReadOnlySpan<float> interleaved, int channels);
/// <summary>
/// Writes go straight into the device's buffer, laid out like capture; the span cannot outlive the
/// call.
/// </summary>
public delegate void RenderCallback(Span<float> interleaved, int channels);

/// <summary>
/// An open stream: always the device's own mix format (float32). Handing it
/// to the mixer is the consuming port's business.
/// </summary>
public interface IAudioStream : IDisposable
{
    int Channels { get; }
    /// <summary>
    /// This can differ from AudioConstants.SampleRate. Matching the mixer's mono 48 kHz frames is
    /// left to the consuming port.
    /// </summary>
    int SampleRate { get; }
    /// <summary>Raised (from an audio thread) if the stream dies.</summary>
    event Action<string>? Failed;
}
