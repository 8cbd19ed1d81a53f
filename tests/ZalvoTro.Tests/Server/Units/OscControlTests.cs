/*
 * Tests OSC control. OscMessage.Parse decodes a packet, and OscControlService.Dispatch applies it
 * to a ZalvoTroSystem, returning null on success or a reason string. Packets are built by the Osc
 * helper in OSC 1.0 layout. Each test runs against a UnitSystem made from the Make helpers and
 * reads the result back through the system's state.
 */
using System.Buffers.Binary;
using System.Text;
using ZalvoTro.Server.Control;
using static ZalvoTro.Tests.Server.Units.Make;

namespace ZalvoTro.Tests.Server.Units;

public sealed class OscControlTests
{
    /// <summary>An OSC 1.0 packet: the address, the type tags, big-endian arguments, all padded to four bytes.</summary>
    private static OscMessage Osc(string address, params object[] args)
    {
        var packet = new List<byte>();
        void Text(string text)
        {
            packet.AddRange(Encoding.UTF8.GetBytes(text));
            // A string ends with at least one zero byte and is padded to a multiple of four. For
            // example, "/zalvotro/kill" is 14 bytes, so two zeros bring it to 16; a 4-byte string
            // gets four zeros.
            do packet.Add(0); while (packet.Count % 4 != 0);
        }
        Text(address);
        // The type tag string starts with a comma and has one letter per argument: 'i' for int,
        // 'f' for float, and 's' for anything else, which is then written as text.
        Text("," + string.Concat(args.Select(a => a switch { int => 'i', float => 'f', _ => 's' })));
        foreach (var arg in args)
        {
            var word = new byte[4];
            switch (arg)
            {
                case int i: BinaryPrimitives.WriteInt32BigEndian(word, i); packet.AddRange(word); break;
                case float f: BinaryPrimitives.WriteSingleBigEndian(word, f); packet.AddRange(word); break;
                default: Text((string)arg); break;
            }
        }
        // Parse returns null for a malformed packet, and the helper turns that into an exception
        // so a broken test packet fails the test.
        return OscMessage.Parse(packet.ToArray()) ?? throw new InvalidOperationException("not an OSC message");
    }

    [Fact]
    public void Kill_ReleasesLatchedTalk()
    {
        using var unit = new UnitSystem(Config(Role("a", Talk(0, "b")), Role("b")));
        // Pressing key 0 latches talk to b, and the Kill message, which has no arguments, must
        // clear it.
        unit.System.PressKey("a", 0);
        Assert.True(unit.System.LastRouting.Endpoints["a"].Keys.Single().TalkActive);

        Assert.Null(OscControlService.Dispatch(unit.System, Osc("/zalvotro/kill")));

        Assert.False(unit.System.LastRouting.Endpoints["a"].Keys.Single().TalkActive);
    }

    [Fact]
    public void Mute_FollowsItsArgument_IntOrFloat()
    {
        using var unit = new UnitSystem(Config(Role("a")));

        // 1 mutes (and does not toggle back); controllers' floats count the same.
        Assert.Null(OscControlService.Dispatch(unit.System, Osc("/zalvotro/endpoints/a/mute", 1)));
        Assert.Null(OscControlService.Dispatch(unit.System, Osc("/zalvotro/endpoints/a/mute", 1f)));
        // After two mute messages with 1, the role is still muted, so the argument sets the state
        // rather than toggling it.
        Assert.True(unit.System.IsMuted("a"));
        Assert.Null(OscControlService.Dispatch(unit.System, Osc("/zalvotro/endpoints/a/mute", 0)));
        Assert.False(unit.System.IsMuted("a"));
    }

    [Fact]
    public void AWrongAddress_GivesAReason()
    {
        using var unit = new UnitSystem(Config(Role("a")));

        Assert.Equal("Address must start with /zalvotro/.", OscControlService.Dispatch(unit.System, Osc("/other/kill")));
        Assert.Equal("Unrecognized OSC address.", OscControlService.Dispatch(unit.System, Osc("/zalvotro/endpoints/a/shout", 1)));
        Assert.Equal("Unknown role 'nobody'.", OscControlService.Dispatch(unit.System, Osc("/zalvotro/endpoints/nobody/mute", 1)));
        // The only key actions accepted are listen and call, as the message states.
        Assert.Equal("Unknown key action 'jump' (listen or call).", OscControlService.Dispatch(unit.System, Osc("/zalvotro/endpoints/a/keys/0/jump")));
        // None of the refused messages changed the mute state.
        Assert.False(unit.System.IsMuted("a"));
    }

    [Fact]
    public void APacketThatEndsInsideItsTypeTags_IsNotAMessage()
    {
        // The type tags ",s" with one terminating zero and no padding: the string argument is missing.
        Assert.Null(OscMessage.Parse("/zalvotro/presets/load\0\0,s\0"u8.ToArray()));
    }
}
