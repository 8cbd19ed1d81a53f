/*
 * Covers three pieces that work on key layouts. KeyRemap maps old key numbers to new ones by what
 * a key does rather than where it sits. PanelCopy copies one endpoint's keys onto another's panel.
 * ReleaseCues lists the cues due when talk crosspoints close.
 */
using ZalvoTro.Core;
using static ZalvoTro.Tests.Core.Build;

namespace ZalvoTro.Tests.Core;

/// <summary>Key layout changes: remapping state over a reorder, copying a panel.</summary>
public class PanelTests
{
    /// <summary>
    /// Pairs a key's index with its identity; the key is always aimed at an endpoint.
    /// </summary>
    private static (int, KeyIdentity) Id(int index, KeyMode mode, string target) =>
        (index, KeyIdentity.Of(Key(index, mode, TargetKind.Endpoint, target)));

    [Fact]
    public void KeyRemap_FollowsTheKeysIdentity_NotItsPosition()
    {
        // Swapped, and a removed key.
        var map = KeyRemap.Compute(
            [Id(0, KeyMode.Talk, "B"), Id(1, KeyMode.Talk, "C"), Id(2, KeyMode.Talk, "D")],
            [Id(0, KeyMode.Talk, "C"), Id(1, KeyMode.Talk, "B")]);
        // Old key 0 (B) now sits at 1 and old key 1 (C) at 0. D is gone, so old key 2 has no
        // entry.
        Assert.Equal(new Dictionary<int, int> { [0] = 1, [1] = 0 }, map);

        // Same target, other mode: not the same key.
        Assert.Empty(KeyRemap.Compute([Id(0, KeyMode.Talk, "B")], [Id(0, KeyMode.Listen, "B")]));

        // Twins: the one that stood still keeps its number first.
        map = KeyRemap.Compute(
            [Id(0, KeyMode.Talk, "B"), Id(1, KeyMode.Talk, "B")],
            [Id(0, KeyMode.Talk, "X"), Id(1, KeyMode.Talk, "B"), Id(2, KeyMode.Talk, "B")]);
        // Old key 1 (B) stays at 1, and old key 0, the other B, takes the B left over at 2. New
        // key 0 (X) matches no old key.
        Assert.Equal(new Dictionary<int, int> { [0] = 2, [1] = 1 }, map);
    }

    [Fact]
    public void PanelCopy_PointsKeysAtTheDestinationBackAtTheSource()
    {
        var x = Ep("X",
            Key(2, KeyMode.Talk, TargetKind.Group, "G"),
            Key(0, KeyMode.Talk, TargetKind.Endpoint, "Y"),
            Key(1, KeyMode.Listen, TargetKind.Endpoint, "Z"));
        x.Keys[0].Label = "Y-name";  // not aimed at Y: kept
        x.Keys[1].Label = "Y-name";  // only Y's name: cleared
        x.Keys[2].Label = "Boss";
        x.Keys[2].AdditionalTargets.Add(new KeyTarget(TargetKind.Endpoint, "Y"));
        var copy = PanelCopy.Copy(Config(x, Ep("Y"), Ep("Z")), "X", "Y");

        // The copy comes back ordered by Index, so copy[0] is X's key at index 0, the one aimed at
        // Y.
        Assert.Equal([0, 1, 2], copy.Select(k => k.Index));
        Assert.Equal(new KeyTarget(TargetKind.Endpoint, "X"), copy[0].Target);
        Assert.Equal("", copy[0].Label);
        Assert.Equal(new KeyTarget(TargetKind.Endpoint, "Z"), copy[1].Target);
        // Additional targets are redirected too: Y becomes X.
        Assert.Equal([new KeyTarget(TargetKind.Endpoint, "X")], copy[1].AdditionalTargets);
        Assert.Equal("Boss", copy[1].Label);
        Assert.Equal("Y-name", copy[2].Label);
    }

    [Fact]
    public void ReleaseCues_FollowTheClosedCrosspointsOfTalkers_WithTheirToneOrTheDefault()
    {
        var a = Ep("A");
        a.ReleaseTone = ReleaseToneNames.Beep;
        var config = Config(a, Ep("B"), Ep("C"), Ep("D"));
        Crosspoint[] before = [new("A", "B", 0.5f), new("A", "C", 1f), new("D", "B", 1f)];
        // The crosspoints that closed are A→B and D→B, while A→C stays open. Both talkers
        // therefore give a cue to B: A's uses its Beep tone at that crosspoint's 0.5 gain, and D's
        // uses the default tone at 1.
        Crosspoint[] after = [new("A", "C", 1f)];

        // D has no tone set: null is the build's default.
        Assert.Equal([new ReleaseCue("B", ReleaseToneNames.Beep, 0.5f), new ReleaseCue("B", ReleaseToneNames.ZalvoTro, 1f)],
            ReleaseCues.Of(before, after, ["A", "D"], config));
    }
}
