using System.Net;

namespace ZalvoTro.Server;

/// <summary>Locks an address out for 15 minutes after repeated wrong passwords or tokens.</summary>
public sealed class FailedLoginThrottle
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);

    private readonly Dictionary<IPAddress, (int Failures, DateTime LockedUntil)> _addresses = new();

    public bool IsLocked(IPAddress address, DateTime nowUtc)
    {
        lock (_addresses) return _addresses.TryGetValue(address, out var state) && state.LockedUntil > nowUtc;
    }

    public void Fail(IPAddress address, DateTime nowUtc)
    {
        lock (_addresses)
        {
            _addresses.TryGetValue(address, out var state);
            var failures = state.Failures + 1;
            _addresses[address] = failures >= MaxFailures ? (0, nowUtc + Lockout) : (failures, default);
        }
    }

    public void Succeed(IPAddress address)
    {
        lock (_addresses) _addresses.Remove(address);
    }
}
