using ZalvoTro.Core;

namespace ZalvoTro.Media.SoundCards;

/// <summary>
/// One entry from a backend's device list; its Id is what OpenCapture and OpenRender take.
/// </summary>
public sealed record AudioDeviceInfo(string Id, string Name, AudioDirection Direction, int Channels, int SampleRate);

/// <summary>
/// Why a device could not be opened. Other errors are caught and reported around the edges;
/// this one carries a message that is fit to show a person as it is.
/// </summary>
public sealed class AudioDeviceException : Exception
{
    public AudioDeviceException(string message) : base(message) { }
}
