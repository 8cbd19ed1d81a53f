namespace ZalvoTro.Media.SoundCards;

public enum AudioDirection { Input, Output }

/// <summary>
/// Where a tap's capture stands. <see cref="Opening"/> is the state it is
/// created in: a line with no backend behind it yet, and a status that waits
/// for the backend to say <see cref="Running"/> or <see cref="Failed"/>.
/// </summary>
public enum TapState
{
    /// <summary>
    /// Value 0, so a default TapState reads as Opening, the same state a new tap starts in.
    /// </summary>
    Opening,
    Running,
    /// <summary>The name the tap came from is not on the device list.</summary>
    DeviceMissing,
    /// <summary>The device is there but has no channel with that number.</summary>
    ChannelMissing,
    /// <summary>The backend could not open the stream.</summary>
    Failed,
}
