/*
 * states a wire can be in: starting, running, no device, error
 */
namespace ZalvoTro.Server.Wires;

public enum WireState
{
    Starting,
    Running,
    NoDevice,
    Error
}
