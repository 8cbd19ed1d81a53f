/*
 * Listens for OSC messages on a UDP port and turns each one into a call on ZalvoTroSystem, mostly
 * through ControlCommands. ExecuteAsync receives packets until the host stops, parses each with
 * OscMessage.Parse and hands it to Dispatch. Dispatch matches the address segments and maps an
 * optional first integer argument to a mode or key action. A failure string is only logged. A zero
 * or negative port, or a license without control, makes the service return at once.
 */
using Microsoft.Extensions.Hosting;
using System.Net;
using System.Net.Sockets;

namespace ZalvoTro.Server.Control;

/// <summary>
/// The OSC external interface (UDP). Addresses, all under /zalvotro:
/// /kill, /endpoints/{role}/mute 0|1, /endpoints/{role}/onair 0|1,
/// /endpoints/{role}/keys/{index} 0|1, /endpoints/{role}/keys/{index}/{action}
/// with action down|up|press|listen|call, /presets/load "name".
/// A missing number argument toggles or presses. Failures are only logged
/// (OSC has no response channel).
/// </summary>
public sealed class OscControlService(ZalvoTroSystem system, ZalvoTroServerOptions options, Licensing.License license, ILogger<OscControlService> logger) : BackgroundService
    {
        private readonly ZalvoTroSystem _system = system;
        private readonly int _port = options.OscPort;
        private readonly ILogger<OscControlService> _logger = logger;
        private readonly bool _licensed = license.Control;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (_port <= 0)
            {
                return;
            }

            if (!_licensed)
            {
                _logger.LogWarning("OSC is off: the license of this installation does not include external control.");
                return;
            }

            // Binds on all IPv4 interfaces; the using disposes the socket when the loop ends.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, _port));
            _logger.LogInformation("OSC control listening on UDP port {Port}.", _port);
            while (!stoppingToken.IsCancellationRequested)
            {
                UdpReceiveResult packet;
                try
                {
                    packet = await udp.ReceiveAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException ex)
                {
                    _logger.LogDebug("OSC receive error: {Message}", ex.Message);
                    // A socket error on one receive does not end the service; the loop waits for
                    // the next packet.
                    continue;
                }

                // Exceptions from parsing or dispatch are caught per packet, so one bad message
                // cannot stop the listener.
                try
                {
                    var message = OscMessage.Parse(packet.Buffer);
                    if (message is null)
                    {
                        _logger.LogDebug("Ignored malformed OSC packet from {Remote}.", packet.RemoteEndPoint);
                        continue;
                    }

                    var failure = OscControlService.Dispatch(_system, message);
                    if (failure is not null)
                    {
                        _logger.LogInformation("OSC {Address} from {Remote}: {Error}", message.Address, packet.RemoteEndPoint, failure);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "OSC packet from {Remote} failed.", packet.RemoteEndPoint);
                }
            }
        }

        /// <summary>Null on success; otherwise the failure reason (for logging).</summary>
        public static string? Dispatch(ZalvoTroSystem system, OscMessage message)
        {
            // Slashes are trimmed at both ends before splitting, so /zalvotro/kill and
            // zalvotro/kill/ both give [zalvotro, kill].
            var segments = message.Address.Trim('/').Split('/');
            if (segments.Length < 2 || segments[0] != "zalvotro")
            {
                return "Address must start with /zalvotro/.";
            }

            // The role is a single segment; clients percent-encode it.
            switch (segments)
            {
                case ["zalvotro", "kill"]:
                    system.KillAllTalk("OSC");
                    return null;
                case ["zalvotro", "presets", "load"]:
                {
                    var name = message.StringArg(0);
                    return name is null ? "Preset load needs the preset's name as argument." : system.LoadPreset(name)?.Message;
                }
                case ["zalvotro", "endpoints", var role, "mute"]:
                    // The first integer argument picks the mode: 0 gives off, none gives toggle
                    // and any other number gives on, so /zalvotro/endpoints/Host/mute 1 mutes role
                    // Host.
                    return ControlCommands.Mute(system, Uri.UnescapeDataString(role), message.IntArg(0) switch
                    {
                        0 => "off", null => "toggle", _ => "on",
                    })?.Message;
                case ["zalvotro", "endpoints", var role, "onair"]:
                    return ControlCommands.OnAir(system, Uri.UnescapeDataString(role), message.IntArg(0) switch
                    {
                        0 => "off", null => "toggle", _ => "on",
                    })?.Message;
                // Matches keys/{index} with an optional action segment; longer addresses and a
                // non-numeric index fall through to default, and the index is passed on
                // zero-based.
                case ["zalvotro", "endpoints", var role, "keys", var indexSegment, ..] when segments.Length <= 6 && int.TryParse(indexSegment, out var index):
                {
                    // With no action segment the argument decides: keys/2 with 0 becomes up on
                    // index 2, 1 becomes down, and no argument becomes press.
                    var action = segments.Length == 6 ? segments[5] : message.IntArg(0) switch
                            {
                                    0 => "up", null => "press", _ => "down",
                            };
                    // A 0 argument on listen or call is dropped without error, so a controller
                    // sending 1 on press and 0 on release acts once.
                    if (action is "listen" or "call" && message.IntArg(0) == 0)
                    {
                        return null;
                    }

                    if (action is not ("listen" or "call" or "down" or "up" or "press"))
                    {
                        return "Unknown key action '" + action + "' (listen or call).";
                    }

                    // The role is percent-decoded only after matching, so a role containing a
                    // slash arrives as %2F and still counts as one segment.
                    return ControlCommands.KeyAction(system, Uri.UnescapeDataString(role), index, action)?.Message;
                    }
                default:
                    return "Unrecognized OSC address.";
            }
        }
    }
