/*
 * Checks ConfigValidator.Validate, which takes a whole ZalvoTroConfig and returns null when it is
 * acceptable or a message naming the problem. Configurations are built with the Make helpers. The
 * cases cover id characters and case-insensitive uniqueness for roles and groups, which endpoint
 * kinds may join a group, keys that need a target, and output channels shared by two wires.
 * Several expected messages are compared in full, so changing the validator's wording breaks these
 * tests.
 */
using ZalvoTro.Core;
using ZalvoTro.Server;
using static ZalvoTro.Tests.Server.Units.Make;

namespace ZalvoTro.Tests.Server.Units;

public sealed class ConfigValidatorTests
{
    [Fact]
    public void Ids_AreSafeCharacters_AndUniqueIgnoringCase()
    {
        Assert.Null(ConfigValidator.Validate(Config(Role("Stage_1-a"), Role("b"))));
        // A space, a leading hyphen, a slash and 65 characters are each refused; the accepted
        // "Stage_1-a" shows that letters, digits, underscores and an inner hyphen pass.
        foreach (var bad in new[] { "a b", "-lead", "x/y", new string('a', 65) })
            Assert.Equal($"Role id '{bad}': {ConfigValidator.EndpointIdRule}", ConfigValidator.Validate(Config(Role(bad))));
        Assert.Equal("Role ids must be unique (ignoring case).", ConfigValidator.Validate(Config(Role("Cam"), Role("cAM"))));

        var badGroup = Config(Role("a"));
        badGroup.Groups.Add(Group("g.1"));
        // Group ids have their own rule text, GroupIdRule, and a dot is refused here.
        Assert.Equal($"Group id 'g.1': {ConfigValidator.GroupIdRule}", ConfigValidator.Validate(badGroup));
        var twoGroups = Config(Role("a"));
        twoGroups.Groups.AddRange([Group("Crew"), Group("CREW")]);
        Assert.Equal("Group ids must be unique (ignoring case).", ConfigValidator.Validate(twoGroups));
    }

    [Fact]
    public void AGroupMember_MustBeAbleToListen()
    {
        var config = Config(Role("a"), Feed("f"), Player("p"), Send("out", "card", 1));
        // A role and a send wire are both accepted as members, so the wire "out" counts as able to
        // listen.
        config.Groups.Add(Group("g", "a", "out"));
        Assert.Null(ConfigValidator.Validate(config));

        config.Groups[0].Members.Add(new GroupMember { EndpointId = "f" });
        // Contains is used rather than Equal, so only the quoted part of the message is fixed.
        Assert.Contains("'f' is a feed; it cannot be a group member", ConfigValidator.Validate(config));
        config.Groups[0].Members[^1].EndpointId = "p";
        Assert.Contains("'p' is a player; it cannot be a group member", ConfigValidator.Validate(config));
    }

    [Fact]
    public void AKeyWithoutATarget_IsRefused()
    {
        // The key with Index 2 is reported as "key 3": messages number keys from one.
        Assert.Equal("Role 'a': key 3 has no target.",
            ConfigValidator.Validate(Config(Role("a", Talk(0, "b"), Talk(2, null)), Role("b"))));
    }

    [Fact]
    public void ReplyAndKillKeys_NeedNoTarget()
    {
        // A Reply key talks to whoever spoke last, a Kill key releases all talk: neither has a
        // target (DeleteEndpoint keeps them when their targets go), so a panel may have them.
        var config = Config(Role("a", Talk(0, "b"),
            new KeyConfig { Index = 1, Mode = KeyMode.Reply },
            new KeyConfig { Index = 2, Mode = KeyMode.Kill }), Role("b"));
        Assert.Null(ConfigValidator.Validate(config));
    }

    [Fact]
    public void TwoWires_MayNotShareAnOutputChannel()
    {
        // Two channels of one device, and the same channel of two devices, are fine.
        Assert.Null(ConfigValidator.Validate(Config(Send("w1", "card", 1), Send("w2", "card", 2), Send("w3", "other", 1))));

        // Device ids compare ignoring case, so "card" and "CARD" are the same device and both
        // wires on channel 2 clash.
        var problem = ConfigValidator.Validate(Config(Send("w1", "card", 2), Send("w2", "CARD", 2)));
        Assert.Equal("Wires 'w1' and 'w2' use the same output channel (card channel 2); each output channel carries one wire.", problem);

        // A stereo pair takes its second channel too.
        var pair = Config(Send("w1", "card", 1), Send("w2", "card", 2));
        // With Channels = 2, w1 on channel 1 takes channels 1 and 2, which overlaps w2 on channel
        // 2.
        pair.Endpoints[0].Wire!.Output!.Channels = 2;
        Assert.Contains("use the same output channel (card channel 2)", ConfigValidator.Validate(pair));
    }
}
