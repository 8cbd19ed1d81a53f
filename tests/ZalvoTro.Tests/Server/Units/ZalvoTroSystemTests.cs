/*
 * Tests ZalvoTroSystem's configuration changes and PIN login against a UnitSystem. A change that
 * fails validation leaves both memory and the saved file as they were. A rename is carried into
 * every reference to the endpoint. Wrong PINs lock out one client address at a time.
 */
using ZalvoTro.Core;
using ZalvoTro.Server;
using static ZalvoTro.Tests.Server.Units.Make;

namespace ZalvoTro.Tests.Server.Units;

public sealed class ZalvoTroSystemTests
{
    [Fact]
    public void AChangeThatFailsValidation_IsRolledBack_InMemoryAndOnDisk()
    {
        using var unit = new UnitSystem(Config(Role("a", Talk(0, "b")), Role("b")));
        var file = File.ReadAllText(unit.ConfigPath);

        // SetKeys returns null on success or an error carrying a message; here the key's target
        // does not exist.
        var error = unit.System.SetKeys("a", [Talk(0, "nobody")]);

        // The key with Index 0 is reported as key 1.
        Assert.Equal("Role 'a': key 1 targets unknown Endpoint 'nobody'.", error?.Message);
        Assert.Equal("b", unit.Config.FindEndpoint("a")!.Keys.Single().Target!.Id);
        // The saved file's text is identical to its text before the failed change.
        Assert.Equal(file, File.ReadAllText(unit.ConfigPath));
    }

    [Fact]
    public void RenameEndpoint_FollowsKeyTargets_GroupMembers_AndFixedRoutes()
    {
        var config = Config(Role("a", Talk(0, "b"), Talk(1, "c", "b")), Role("b"), Role("c"));
        config.Groups.Add(Group("g", "a", "b"));
        config.FixedRoutes.AddRange([new FixedRoute { SourceId = "b", ListenerId = "c" }, new FixedRoute { SourceId = "c", ListenerId = "b" }]);
        using var unit = new UnitSystem(config);

        // "C" clashes with "c" when case is ignored, so that rename returns an error with status
        // 409; the rename to "bee" succeeds and returns null.
        Assert.Equal(409, unit.System.RenameEndpoint("b", "C")?.Status);
        Assert.Null(unit.System.RenameEndpoint("b", "bee"));

        // Both the live snapshot and the file reloaded from disk must show the rename.
        foreach (var renamed in new[] { unit.Config, unit.Saved })
        {
            Assert.Equal(["a", "bee", "c"], renamed.Endpoints.Select(e => e.Id));
            var keys = renamed.FindEndpoint("a")!.Keys;
            Assert.Equal("bee", keys[0].Target!.Id);
            // Additional targets are renamed too: key 1 targeted c and b, and now targets c and
            // bee.
            Assert.Equal(["c", "bee"], keys[1].AllTargets().Select(t => t.Id));
            Assert.Equal(["a", "bee"], renamed.Groups[0].Members.Select(m => m.EndpointId));
            Assert.Equal(["bee>c", "c>bee"], renamed.FixedRoutes.Select(r => r.SourceId + ">" + r.ListenerId));
        }
    }

    [Fact]
    public void WrongPins_LockTheAddressOut_ButNotAnother()
    {
        using var unit = new UnitSystem(Config(Role("a")));
        Assert.Null(unit.System.SetPin("a", "2468"));
        RegisterResult Register(string pin, string address) =>
            unit.System.RegisterClient("a", _ => { }, () => { }, out _, pin, clientAddress: address);

        Assert.Equal(RegisterResult.PinInvalid, Register("1111", "10.0.0.1"));
        // PinAttempts returns attempts left and seconds of lockout; one wrong PIN leaves 4 of 5.
        Assert.Equal((4, 0), unit.System.PinAttempts("a", "10.0.0.1"));
        // Four more wrong PINs make five in all, which locks the address.
        for (var i = 0; i < 4; i++) Assert.Equal(RegisterResult.PinInvalid, Register("1111", "10.0.0.1"));

        // Locked now, even for the right PIN; the wait is reported.
        Assert.Equal(RegisterResult.PinLocked, Register("2468", "10.0.0.1"));
        var (remaining, seconds) = unit.System.PinAttempts("a", "10.0.0.1");
        Assert.Equal(0, remaining);
        // The lockout lasts about a minute; the range allows for time passing between the lock and
        // this check.
        Assert.InRange(seconds, 55, 60);

        // Another address keeps its own count: a wrong PIN there is reported as invalid, not
        // locked. The right PIN then succeeds and leaves the full five attempts.
        Assert.Equal(RegisterResult.PinInvalid, Register("1111", "10.0.0.2"));
        Assert.Equal(RegisterResult.Ok, Register("2468", "10.0.0.2"));
        Assert.Equal((5, 0), unit.System.PinAttempts("a", "10.0.0.2"));
    }
}
