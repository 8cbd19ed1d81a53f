/*
 * Static factories that the Core tests pull in with using static, so each test can build
 * endpoints, keys, groups and configurations in one expression. Ep sets each endpoint's Name to
 * its id plus "-name", and other tests expect that exact name as a reply target's name or as a key
 * label.
 */
using ZalvoTro.Core;

namespace ZalvoTro.Tests.Core;

/// <summary>Tiny config builders for the Core tests.</summary>
internal static class Build
{
    public static EndpointConfig Ep(string id, params KeyConfig[] keys) => Ep(id, EndpointKind.Role, keys);

    public static EndpointConfig Ep(string id, EndpointKind kind, params KeyConfig[] keys) =>
        new() { Id = id, Name = id + "-name", Kind = kind, Keys = keys.ToList() };

    /// <summary>
    /// ListenGain defaults to 1, so a key built without gain: leaves a listener's level at full.
    /// </summary>
    public static KeyConfig Key(int index, KeyMode mode, TargetKind kind, string id, float gain = 1f) =>
        new() { Index = index, Mode = mode, Target = new KeyTarget(kind, id), ListenGain = gain };

    public static GroupConfig Group(string id, params (string Id, bool Listens)[] members) =>
        new() { Id = id, Members = members.Select(m => new GroupMember { EndpointId = m.Id, ListensByDefault = m.Listens }).ToList() };

    public static ZalvoTroConfig Config(params EndpointConfig[] endpoints) => new() { Endpoints = endpoints.ToList() };
}
