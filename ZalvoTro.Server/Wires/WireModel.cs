using ZalvoTro.Core;

namespace ZalvoTro.Server.Wires;

/// <summary>
/// One wire as the host runs it: its input and output side, either of which may be absent.
/// </summary>
public sealed record WireSpec(string EndpointId, string Name, WirePort? Input, WirePort? Output)
{
    /// <summary>Pull the desired set out of the server configuration.</summary>
    public static IReadOnlyList<WireSpec> From(ZalvoTroConfig config) =>
        config.Endpoints
            .Where(e => e.Kind == EndpointKind.Wire && e.Wire is not null)
            .Select(e => new WireSpec(e.Id, e.Name, WirePort.Of(e.Wire!.Input), WirePort.Of(e.Wire!.Output)))
            .ToList();
}

/// <summary>One side of a wire: a device and the channels used on it.</summary>
public sealed record WirePort(string DeviceId, string DeviceName, int Channel, int Channels = 1)
{
    /// <summary>Lift a stored side into a port; a side the operator has not made has none.</summary>
    public static WirePort? Of(WireChannel? channel) =>
        channel is null ? null : new WirePort(channel.DeviceId, channel.DeviceName, channel.Channel, channel.Channels);
}

/// <summary>Where a wire stands.</summary>
public sealed record WireStatus(WireState State, string? Problem = null);
