/*
 * Validates and carries out key, listen, call, ON AIR and mute requests against a ZalvoTroSystem,
 * returning null on success or an ApiError describing the refusal. KeyAction routes an action
 * string to Listen, Call or Key. The key paths share CheckKey, which checks in order that the role
 * exists, that it has the key index, and that its panel is connected. Strings returned where an
 * ApiError? is expected go through ApiError's implicit conversion from string.
 */
namespace ZalvoTro.Server.Control;

/// <summary>
/// The operations of the local control interface; OSC and the HTTP JSON
/// commands both come here, so they behave the same.
/// </summary>
public static class ControlCommands
    {
        /// <summary>
        /// Any action outside the five names is refused here, before the role is looked at.
        /// </summary>
        public static ApiError? KeyAction(ZalvoTroSystem system, string endpointId, int index, string action) => action switch
                {
                    "listen" => Listen(system, endpointId, index), "call" => Call(system, endpointId, index), "down" or "up" or "press" => Key(system, endpointId, index, action), _ => "Key action must be down, up, press, listen or call.",
                };

        /// <summary>down / up are passed on as key events; press acts like a panel press.
        /// Only up is accepted for a role whose key or panel is not checked.</summary>
        public static ApiError? Key(ZalvoTroSystem system, string endpointId, int index, string action)
        {
            if (action is not ("down" or "up" or "press"))
            {
                return "Key action must be down, up or press.";
            }

            // A release skips the key and connection checks and only needs the role to exist, so a
            // key held down when its panel dropped can still be let go.
            if (action == "up")
            {
                if (!system.EndpointExists(endpointId))
                {
                    return UnknownRole(endpointId);
                }

                system.OnKey(endpointId, index, "up", 0);
                return null;
            }

            var failure = CheckKey(system, endpointId, index);
            if (failure is not null)
            {
                return failure;
            }

            // By here the action is down or press: down is forwarded as a raw key event, while
            // press goes through PressKey.
            if (action == "down")
            {
                system.OnKey(endpointId, index, "down", 0);
            }
            else
            {
                system.PressKey(endpointId, index);
            }

            return null;
        }

        // Checked like a press, so an offline panel or an unknown key is refused.
        public static ApiError? Listen(ZalvoTroSystem system, string endpointId, int index)
        {
            // The ?? runs the toggle only when CheckKey returned null, and the toggle's own
            // result, an error or null, is returned as is.
            return CheckKey(system, endpointId, index) ?? system.OnListenToggle(endpointId, index);
        }

        public static ApiError? Call(ZalvoTroSystem system, string endpointId, int index)
        {
            return CheckKey(system, endpointId, index) ?? system.OnCall(endpointId, index);
        }

        /// <summary>
        /// Unlike Mute, there is no role check here; SetOnAir's result is returned, and toggle
        /// passes null for the new state.
        /// </summary>
        public static ApiError? OnAir(ZalvoTroSystem system, string endpointId, string mode) => mode switch
                {
                    "on" => system.SetOnAir(endpointId, true), "off" => system.SetOnAir(endpointId, false), "toggle" => system.SetOnAir(endpointId, null), _ => "ON AIR mode must be on, off or toggle.",
                };

        public static ApiError? Mute(ZalvoTroSystem system, string endpointId, string mode)
        {
            // The mode is checked before the role, so a bad mode is reported even for an unknown
            // role.
            if (mode is not ("on" or "off" or "toggle"))
            {
                return "Mute mode must be on, off or toggle.";
            }

            if (!system.EndpointExists(endpointId))
            {
                return UnknownRole(endpointId);
            }

            switch (mode)
            {
                case "on":
                    system.SetMuted(endpointId, true);
                    break;
                case "off":
                    system.SetMuted(endpointId, false);
                    break;
                default:
                    system.ToggleMuted(endpointId);
                    break;
            }

            return null;
        }

        private static ApiError? CheckKey(ZalvoTroSystem system, string endpointId, int index)
        {
            if (!system.EndpointExists(endpointId))
            {
                return UnknownRole(endpointId);
            }

            if (!system.HasKey(endpointId, index))
            {
                // The message gives both the one-based key number and the index: index 0 reads as
                // key 1 (index 0).
                return ApiError.NotFound($"Role '{endpointId}' has no key {index + 1} (index {index}).");
            }

            if (!system.IsConnected(endpointId))
            {
                return ApiError.Conflict("Role '" + endpointId + "' is offline: its panel is not connected.");
            }

            return null;
        }

        private static ApiError UnknownRole(string endpointId) => ApiError.NotFound("Unknown role '" + endpointId + "'.");
    }
