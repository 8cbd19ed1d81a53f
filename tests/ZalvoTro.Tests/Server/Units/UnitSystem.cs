/*
 * Supplies the unit tests' fixtures. Make builds EndpointConfig, KeyConfig, GroupConfig and
 * ZalvoTroConfig values with only the fields the tests need. UnitSystem writes a configuration to
 * a temporary config.json and builds a ZalvoTroSystem over it. Tests act on System, then read back
 * either the in-memory snapshot (Config) or a fresh load from disk (Saved), which lets them
 * compare the two.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ZalvoTro.Core;
using ZalvoTro.Media;
using ZalvoTro.Server;

namespace ZalvoTro.Tests.Server.Units;

/// <summary>Small configuration builders for the unit tests.</summary>
internal static class Make
{
    public static EndpointConfig Role(string id, params KeyConfig[] keys) =>
        new() { Id = id, Name = id + " name", Kind = EndpointKind.Role, Keys = keys.ToList() };

    public static EndpointConfig Feed(string id) => new() { Id = id, Name = id, Kind = EndpointKind.Feed };

    public static EndpointConfig Player(string id) => new() { Id = id, Name = id, Kind = EndpointKind.Player, Player = new() };

    public static EndpointConfig Send(string id, string device, int channel) => new()
    {
        Id = id, Name = id, Kind = EndpointKind.Wire,
        Wire = new() { Type = WireType.Send, Output = new() { DeviceId = device, DeviceName = device, Channel = channel } },
    };

    public static KeyConfig Talk(int index, string? target, params string[] more) => new()
    {
        Index = index, Mode = KeyMode.Talk, Target = target is null ? null : new KeyTarget(TargetKind.Endpoint, target),
        AdditionalTargets = more.Select(id => new KeyTarget(TargetKind.Endpoint, id)).ToList(),
    };

    public static GroupConfig Group(string id, params string[] members) =>
        new() { Id = id, Name = id, Members = members.Select(m => new GroupMember { EndpointId = m }).ToList() };

    public static ZalvoTroConfig Config(params EndpointConfig[] endpoints) => new() { Endpoints = endpoints.ToList() };
}

/// <summary>A ZalvoTroSystem over a configuration file in its own temp folder; the mixer is never started.</summary>
internal sealed class UnitSystem : IDisposable
{
    private readonly MixerEngine _mixer = new(NullLogger<MixerEngine>.Instance);

    public UnitSystem(ZalvoTroConfig config)
    {
        // The configuration is saved through one repository, and the system gets a second
        // repository over the same path, so it starts from what is on disk.
        new JsonConfigRepository(ConfigPath).Save(config);
        System = new ZalvoTroSystem(new JsonConfigRepository(ConfigPath), _mixer, new MediaOptions(),
            NullLogger<ZalvoTroSystem>.Instance, new JsonPresetStore(Path.Combine(Folder, "presets")));
    }

    /// <summary>
    /// The property initializer runs before the constructor body, so Folder exists when the
    /// constructor writes config.json into it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("zalvotro-units-").FullName;

    public string ConfigPath => Path.Combine(Folder, "config.json");

    public ZalvoTroSystem System { get; }

    public ZalvoTroConfig Config => System.GetConfigSnapshot();

    /// <summary>
    /// Each read loads the file again, so it shows what was last saved, not what is in memory.
    /// </summary>
    public ZalvoTroConfig Saved => new JsonConfigRepository(ConfigPath).Load();

    public void Dispose()
    {
        _mixer.Dispose();
        Directory.Delete(Folder, true);
    }
}
