using System.Net;
using System.Net.Sockets;

namespace ZalvoTro.Server;

/// <summary>
/// The station's public IPv4 address as configured (ZalvoTro:PublicAddress): an address, or a
/// host name that is resolved and kept for a few minutes.
/// </summary>
public sealed class PublicAddress(string configured)
{
    private static readonly TimeSpan Keep = TimeSpan.FromMinutes(5);

    private readonly string _configured = configured.Trim();
    private IPAddress? _address;
    private DateTime _resolved = DateTime.MinValue;

    public bool IsConfigured => _configured.Length > 0;

    /// <summary>Why there is no address, once resolving failed.</summary>
    public string? Problem { get; private set; }

    /// <summary>The configured host name, or null when an address (or nothing) is configured.</summary>
    public static string? ConfiguredHostName(string configured) =>
        configured.Trim() is { Length: > 0 } name && !IPAddress.TryParse(name, out _) ? name : null;

    public IPAddress? Get(DateTime now)
    {
        if (!IsConfigured) return null;
        lock (this)
        {
            if (now - _resolved < Keep) return _address;
            _resolved = now;
            if (IPAddress.TryParse(_configured, out var address))
                _address = address.AddressFamily == AddressFamily.InterNetwork ? address : null;
            else
            {
                try { _address = Dns.GetHostAddresses(_configured, AddressFamily.InterNetwork).FirstOrDefault(); }
                catch (SocketException ex) { _address = null; Problem = $"'{_configured}' could not be resolved ({ex.Message})."; return null; }
            }
            Problem = _address is null ? $"'{_configured}' is not a public IPv4 address." : null;
            return _address;
        }
    }
}
