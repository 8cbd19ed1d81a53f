/*
 * Builds small configurations, holds keys down on a KeyEngine and checks the crosspoints that
 * RoutingEngine.Compute derives from keys, groups, fixed routes, reply targets and muted sources.
 * Heard sorts the (source, listener, gain) triples, so the asserts don't depend on output order.
 */
using ZalvoTro.Core;
using static ZalvoTro.Tests.Core.Build;

namespace ZalvoTro.Tests.Core;

public class RoutingEngineTests
{
    private static readonly Dictionary<string, string> NoReplies = new();
    private readonly KeyEngine _keys = new();

    /// <summary>
    /// A down with no matching up leaves the key held, so its talk stays open for every later
    /// Compute in the test.
    /// </summary>
    private void Press(string endpointId, int keyIndex = 0) => _keys.HandleDown(endpointId, keyIndex, TimeSpan.Zero);

    private static (string, string, float)[] Heard(RoutingState state) =>
        state.Crosspoints.Select(c => (c.SourceId, c.ListenerId, c.Gain)).Order().ToArray();

    private RoutingState Compute(ZalvoTroConfig config, IReadOnlyDictionary<string, string>? replies = null,
        IReadOnlySet<string>? muted = null) => RoutingEngine.Compute(config, _keys, replies ?? NoReplies, muted);

    [Fact]
    public void TalkToEndpoint_IsHeardByThatEndpointAtItsListenGainTimesMaster()
    {
        var b = Ep("B", Key(0, KeyMode.Listen, TargetKind.Endpoint, "A", gain: 0.5f));
        b.MasterGain = 0.8f;
        var config = Config(Ep("A", Key(0, KeyMode.Talk, TargetKind.Endpoint, "B")), b, Ep("C"));

        Assert.Empty(Compute(config).Crosspoints);
        Press("A");
        var state = Compute(config);
        // B's listen gain for A (0.5) times B's master gain (0.8) gives 0.4. C hears nothing
        // because only B was targeted.
        Assert.Equal([("A", "B", 0.4f)], Heard(state));
        Assert.Equal([("A", "B")], state.DirectTalks);
    }

    [Fact]
    public void TalkToGroup_IsHeardByMembersListeningByDefault()
    {
        var config = Config(Ep("A", Key(0, KeyMode.Talk, TargetKind.Group, "G")), Ep("B"), Ep("C"), Ep("D"));
        config.Groups.Add(Group("G", ("A", true), ("B", true), ("C", false)));
        Press("A");

        var state = Compute(config);
        // A is the talker and doesn't hear itself, C is a member that doesn't listen by default,
        // and D is not a member, so only B hears. Talk to a group adds no DirectTalks entry.
        Assert.Equal([("A", "B", 1f)], Heard(state));
        Assert.Empty(state.DirectTalks);
    }

    [Fact]
    public void TalkToAll_IsHeardByEveryoneElseWhoCanListen()
    {
        var config = Config(Ep("A", Key(0, KeyMode.Talk, TargetKind.All, "")),
            Ep("B", Key(0, KeyMode.Listen, TargetKind.Endpoint, "A", gain: 0.5f)), Ep("C"), Ep("F", EndpointKind.Feed));
        Press("A");

        // B's listen key on A is never pressed, yet it sets B's level to 0.5. C hears at 1, and
        // the Feed endpoint F is left out as a listener.
        Assert.Equal([("A", "B", 0.5f), ("A", "C", 1f)], Heard(Compute(config)));
    }

    [Fact]
    public void GroupListenToggle_FlipsListensByDefault()
    {
        var config = Config(Ep("A", Key(0, KeyMode.Talk, TargetKind.Group, "G")),
            Ep("B", Key(0, KeyMode.Listen, TargetKind.Group, "G")),
            Ep("C", Key(0, KeyMode.Listen, TargetKind.Group, "G")));
        config.Groups.Add(Group("G", ("A", true), ("B", true), ("C", false)));
        Press("A");
        Assert.Equal([("A", "B", 1f)], Heard(Compute(config)));

        _keys.ToggleListen("B", 0);
        _keys.ToggleListen("C", 0);
        // Each toggle flips that member's default, so B stops hearing and C starts.
        Assert.Equal([("A", "C", 1f)], Heard(Compute(config)));
    }

    [Fact]
    public void EndpointListenToggle_HearsTheSourceWithoutItTalking()
    {
        var config = Config(Ep("A"), Ep("B", Key(0, KeyMode.Listen, TargetKind.Endpoint, "A")));
        Assert.Empty(Compute(config).Crosspoints);

        _keys.ToggleListen("B", 0);
        // A has no key held, so the listen toggle alone opens A→B.
        Assert.Equal([("A", "B", 1f)], Heard(Compute(config)));
    }

    [Fact]
    public void FixedRoutes_OpenWithoutKeys_ToAnEndpointAndAClipToAGroup()
    {
        var config = Config(Ep("F", EndpointKind.Feed), Ep("P", EndpointKind.Player), Ep("B"), Ep("C"));
        config.Groups.Add(Group("G", ("B", true), ("C", false)));
        config.FixedRoutes.Add(new FixedRoute { SourceId = "F", ListenerId = "C", Gain = 0.5f });
        config.FixedRoutes.Add(new FixedRoute { SourceId = "P", GroupId = "G", Clip = "jingle", Gain = 0.25f });

        var state = Compute(config);
        // F reaches C directly at 0.5. The clip source is named from the player and the clip, and
        // of group G only B, which listens by default, hears it.
        Assert.Equal([("F", "C", 0.5f), (ClipSource.Id("P", "jingle"), "B", 0.25f)], Heard(state));
        // "P/jingle" is that same clip source id, and its crosspoint carries the Feed flag.
        Assert.True(state.Crosspoints.Single(c => c.SourceId == "P/jingle").Feed);
    }

    [Fact]
    public void MutedSource_IsNotHeard()
    {
        var config = Config(Ep("A", Key(0, KeyMode.Talk, TargetKind.Endpoint, "B")), Ep("B"),
            Ep("C", Key(0, KeyMode.Talk, TargetKind.Endpoint, "B")));
        Press("A");
        Press("C");

        // A's talk to B is dropped because A is muted, while C's talk to B remains.
        Assert.Equal([("C", "B", 1f)], Heard(Compute(config, muted: new HashSet<string> { "A" })));
    }

    [Fact]
    public void ReplyKey_TalksToTheReplyTarget_AndNowhereWithoutOne()
    {
        var config = Config(Ep("A"), Ep("B", new KeyConfig { Index = 0, Mode = KeyMode.Reply }), Ep("C"));
        Press("B");
        // B has no reply target yet, so its held reply key opens nothing.
        Assert.Empty(Compute(config).Crosspoints);

        var state = Compute(config, new Dictionary<string, string> { ["B"] = "C" });
        Assert.Equal([("B", "C", 1f)], Heard(state));
        // The reply target's display name is C's name as built by Ep.
        Assert.Equal("C-name", state.Endpoints["B"].ReplyTargetName);
    }
}
