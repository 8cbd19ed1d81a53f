/*
 * contract for applying a complete list of wire specs in one call
 */
namespace ZalvoTro.Server.Wires;

public interface IWireHost
{
    void Apply(IReadOnlyList<WireSpec> wires);
}
