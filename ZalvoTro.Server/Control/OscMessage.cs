using System.Buffers.Binary;
using System.Text;

namespace ZalvoTro.Server.Control;

/// <summary>
/// One OSC 1.0 message from a UDP packet: the address, the type tag string and the arguments
/// (int32 'i', float32 'f', string 's'), all big-endian and padded to four bytes.
/// </summary>
public sealed class OscMessage
{
    private readonly object[] _args;

    private OscMessage(string address, object[] args)
    {
        Address = address;
        _args = args;
    }

    public string Address { get; }

    /// <returns>The message, or null for a packet that is not one (bundles included).</returns>
    public static OscMessage? Parse(byte[] packet)
    {
        var at = 0;
        var address = ReadString(packet, ref at);
        if (address is null || !address.StartsWith('/')) return null;
        if (at >= packet.Length) return new OscMessage(address, []);
        var tags = ReadString(packet, ref at);
        if (tags is null || !tags.StartsWith(',')) return null;
        var args = new List<object>();
        foreach (var tag in tags[1..])
        {
            switch (tag)
            {
                case 'i' when at + 4 <= packet.Length:
                    args.Add(BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(at))); at += 4; break;
                case 'f' when at + 4 <= packet.Length:
                    args.Add(BinaryPrimitives.ReadSingleBigEndian(packet.AsSpan(at))); at += 4; break;
                case 's':
                    if (ReadString(packet, ref at) is not { } text) return null;
                    args.Add(text); break;
                default:
                    return null;
            }
        }
        return new OscMessage(address, args.ToArray());
    }

    public string? StringArg(int index) => index < _args.Length ? _args[index] as string : null;

    /// <summary>An int argument; a float one is rounded (controllers send 0.0 and 1.0).</summary>
    public int? IntArg(int index) => index < _args.Length
        ? _args[index] switch { int i => i, float f => (int)MathF.Round(f), _ => null }
        : null;

    private static string? ReadString(byte[] packet, ref int at)
    {
        var end = at < packet.Length ? Array.IndexOf(packet, (byte)0, at) : -1;
        if (end < 0) return null;
        var text = Encoding.UTF8.GetString(packet, at, end - at);
        at = (end + 4) & ~3;
        return text;
    }
}
