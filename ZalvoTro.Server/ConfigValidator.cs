/*
 * Validate runs every rule over a whole configuration and returns the message of the first rule
 * that fails, or null when none does. It first calls MissingPart so that no later step meets a
 * null list or entry. It then checks role and group ids, the settings' ranges, each fixed route,
 * group membership, each endpoint with its keys, the direction of talk and listen keys, and
 * finally shared wire output channels. The order matters: later steps look up ids with
 * FindEndpoint and rely on earlier steps having proved those ids exist, and the gain checks rely
 * on the settings' gain range having been validated first.
 */
using System.Text.RegularExpressions;
using ZalvoTro.Core;

namespace ZalvoTro.Server;

public static partial class ConfigValidator
{
    /// <summary>
    /// Both rule texts describe the same pattern, because both id checks below use ValidEndpointId.
    /// </summary>
    public const string EndpointIdRule = "Role ids may contain only letters (a-z, A-Z), digits, '-' and '_', start with a letter or digit, max 64 characters.";
    public const string GroupIdRule = "Group ids may contain only letters (a-z, A-Z), digits, '-' and '_', start with a letter or digit, max 64 characters.";

    /// <summary>
    /// Key positions are stored from 0, so valid Index values run from 0 to 31 and messages show
    /// them as 1 to 32.
    /// </summary>
    public const int MaxKeys = 32;

    // The most channels one sound card can offer.
    public const int MaxWireChannel = 64;

    // Ids are used in URIs, so keep them short, safe, and the same everywhere.
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9_-]{0,63}$")]
    private static partial Regex ValidEndpointId();

    /// <summary>
    /// Group ids share the role id pattern: 'desk-1' passes both checks, while '_desk' or a
    /// 65-character id fails both.
    /// </summary>
    public static bool IsValidEndpointId(string id) => ValidEndpointId().IsMatch(id);
    public static bool IsValidGroupId(string id) => ValidEndpointId().IsMatch(id);

    public static string? Validate(ZalvoTroConfig config)
    {
        // Every check below dereferences lists and fields without null tests, so this check must
        // run first.
        if (MissingPart(config) is { } defect)
        {
            return defect;
        }

        // This runs before the pattern test, because Regex.IsMatch throws on a null id and a blank
        // id gets its own message here.
        if (config.Endpoints.Any(e => string.IsNullOrWhiteSpace(e.Id)))
        {
            return "Every role needs a non-empty id.";
        }

        if (config.Endpoints.FirstOrDefault(e => !IsValidEndpointId(e.Id)) is { } badId)
        {
            return $"Role id '{badId.Id}': {EndpointIdRule}";
        }

        // Case is ignored, so 'Desk' and 'desk' collide even though each passes the pattern.
        if (config.Endpoints.GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
        {
            return "Role ids must be unique (ignoring case).";
        }

        if (config.Groups.Any(g => string.IsNullOrWhiteSpace(g.Id)))
        {
            return "Every group needs a non-empty id.";
        }

        if (config.Groups.FirstOrDefault(g => !IsValidGroupId(g.Id)) is { } badGroup)
        {
            return $"Group id '{badGroup.Id}': {GroupIdRule}";
        }

        if (config.Groups.GroupBy(g => g.Id, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
        {
            return "Group ids must be unique (ignoring case).";
        }

        if (config.Settings.LatchThresholdMs is < 50 or > 2000)
        {
            return "Latch threshold must be between 50 and 2000 ms.";
        }

        // The maximum may not fall below the target: a target of 4 with a max of 3 fails, and a
        // target of 4 with a max of 20 passes.
        if (config.Settings.JitterTargetDepth is < 1 or > 10 || config.Settings.JitterMaxDepth < config.Settings.JitterTargetDepth || config.Settings.JitterMaxDepth > 20)
        {
            return "Jitter buffer depths are invalid (target 1-10 frames, max from the target up to 20).";
        }

        var settings = config.Settings;
        // The gain range is settled here because the Levels checks on routes, keys and clips
        // further down take their bounds from these settings.
        if (settings.GainMinDb is < -96f or > -6f)
        {
            return $"The gain range must start between {Db(-96f)} and {Db(-6f)}.";
        }

        if (settings.GainMaxDb is < 0f or > 40f)
        {
            return $"The gain range must end between 0 dB and {Db(40f)}.";
        }

        if (config.Settings.FeedDuckingAmount is < 0 or > 1)
        {
            return "Feed ducking must be between 0 and 1 (0 dB … off).";
        }

        if (config.Settings.PriorityDuckingAmount is < 0 or > 1)
        {
            return "Priority ducking must be between 0 and 1 (0 dB … off).";
        }

        if (settings.SpeechThresholdDb is < -80f or > -10f)
        {
            return $"The speech threshold must be between {-80f} and {-10f} dBFS.";
        }

        if (settings.AgcTargetDb is < -40f or > -12f)
        {
            return $"The automatic gain target must be between {-40f} and {-12f} dBFS.";
        }

        if (settings.AgcMaxGainDb is < 0f or > 40f)
        {
            return $"The automatic gain's maximum boost must be between 0 and {40f} dB.";
        }

        if (settings.AgcMaxCutDb is < 0f or > 30f)
        {
            return $"The automatic gain's maximum cut must be between 0 and {30f} dB.";
        }

        if (settings.AgcSpeedDbPerSecond is < 0.5f or > 20f)
        {
            return $"The automatic gain's speed must be between {0.5f} and {20f} dB/s.";
        }

        if (settings.AgcActivityDb is < -70f or > -20f)
        {
            return $"The automatic gain's activity threshold must be between {-70f} and {-20f} dBFS.";
        }

        if (settings.SignalThresholdDb is < -80f or > -10f)
        {
            return $"The signal threshold must be between {-80f} and {-10f} dBFS.";
        }

        if (config.Settings.SilentTalkMinutes is < 0 or > 240)
        {
            return "Silent talk release must be between 0 (off) and 240 minutes.";
        }

        if (config.Settings.CallSeconds is < 0 or > 120)
        {
            return "Call display must be between 0 (until answered) and 120 seconds.";
        }

        // Bitrates are in bits per second, so 6000 and 510000 are the 6 and 510 kbps of the
        // message.
        if (config.Settings.OpusBitrate is < 6000 or > 510000)
        {
            return "Opus bitrate must be between 6 and 510 kbps.";
        }

        if (config.Settings.UploadBitrate is < 6000 or > 510000)
        {
            return "Upload bitrate must be between 6 and 510 kbps.";
        }

        if (config.Settings.OpusComplexity is < 0 or > 10)
        {
            return "Opus complexity must be between 0 and 10.";
        }

        foreach (var route in config.FixedRoutes)
        {
            // A player's recording route names the clip; every other route is whole-line.
            var name = route.Clip == null ? route.SourceId : ClipSource.Id(route.SourceId, route.Clip);
            // A group route is labelled with its group, and any other route with its listener.
            var label = $"Fixed route {name} -> {route.GroupId ?? route.ListenerId}";
            var source = config.FindEndpoint(route.SourceId);
            if (source is null)
            {
                return $"{label} references an unknown role.";
            }

            // When the source is not a player, the ?. chain yields null and the comparison with
            // true fails, so a clip on a non-player route is rejected. The message then tells a
            // missing clip apart from a wrong kind of source.
            if (route.Clip is { } clip && source.Player?.Clips.Any(c => c.Id == clip) != true)
            {
                return source.Kind == EndpointKind.Player
                    ? $"{label}: the player '{source.Id}' has no recording '{clip}'."
                    : $"{label}: only a player's route names a recording.";
            }

            // A group route must name a clip and leave ListenerId empty. MissingPart has already
            // ensured that ListenerId is not null.
            if (route.GroupId is { } routedGroup)
            {
                // A recording is a member of one group at a time: each of them is a
                // source, and a group is only ever a destination.
                if (route.Clip == null || route.ListenerId.Length > 0)
                {
                    return $"{label}: only a recording's route goes to a group.";
                }

                if (config.FindGroup(routedGroup) is null)
                {
                    return $"{label} references an unknown group.";
                }
            }
            else
            {
                var listener = config.FindEndpoint(route.ListenerId);
                if (listener is null)
                {
                    return $"{label} references an unknown role.";
                }

                if (route.SourceId == route.ListenerId)
                {
                    return $"{label} loops back to itself.";
                }

                // The wording follows the listener's kind, and any non-listening endpoint that is
                // neither a feed nor a player is described as a wire without an output.
                if (!listener.CanListen)
                {
                    // A feed, a player or a wire without an output only sends.
                    var what = listener.Kind switch
                    {
                        EndpointKind.Feed => "a feed",
                        EndpointKind.Player => "a player",
                        _ => "a wire without an output",
                    };
                    return $"{label}: {what} only sends, it cannot listen.";
                }
            }

            // This applies to group routes and listener routes alike, since both carry the
            // source's audio.
            if (!source.HasInput)
            {
                return $"{label}: a Send wire only listens, it sends nothing.";
            }

            if (!Levels.IsValidGain(route.Gain, settings))
            {
                return $"{label}: gain must be between off and {Db(settings.GainMaxDb)}.";
            }
        }

        // Duplicates must match in all four fields under exact string comparison, and a null clip
        // or group equals only another null. The same source and listener, once with a clip and
        // once without, are two different routes.
        if (config.FixedRoutes.GroupBy(r => (r.SourceId, r.Clip, r.ListenerId, r.GroupId)).Any(g => g.Count() > 1))
        {
            return "Each fixed route (source -> listener) may appear only once.";
        }

        foreach (var group in config.Groups)
        {
            if (!Colors.IsValid(group.Color))
            {
                return $"Group '{group.Id}': the color must be #RRGGBB or none.";
            }

            if (group.Members.FirstOrDefault(m => config.FindEndpoint(m.EndpointId) is null) is { } outsider)
            {
                return $"Group '{group.Id}' references unknown role '{outsider.EndpointId}'.";
            }

            // The lookup cannot return null here, because the check just above has already
            // rejected every unknown member.
            if (group.Members.FirstOrDefault(m => !config.FindEndpoint(m.EndpointId)!.CanListen) is { } output)
            {
                // Only a player gets its own wording; every other member that cannot listen gets
                // the feed wording.
                return config.FindEndpoint(output.EndpointId)!.Kind switch
                {
                    EndpointKind.Player => $"Group '{group.Id}': '{output.EndpointId}' is a player; it cannot be a group member (route its recordings on the Routes page).",
                    _ => $"Group '{group.Id}': '{output.EndpointId}' is a feed; it cannot be a group member (listen to it with a key).",
                };
            }

            if (group.Members.FirstOrDefault(m => !m.ListensByDefault && config.FindEndpoint(m.EndpointId)!.Kind == EndpointKind.Wire) is { } muted)
            {
                return $"Group '{group.Id}': the wire '{muted.EndpointId}' has no key to listen with, so it always hears the group.";
            }
        }

        foreach (var endpoint in config.Endpoints)
        {
            // Wire and player sections are checked before the key and level rules. As a result,
            // the output channel check at the end sees only channel counts of 1 or 2 and channels
            // within range.
            if (WireProblem(endpoint) is { } wireDefect)
            {
                return wireDefect;
            }

            if (PlayerProblem(endpoint, settings) is { } playerDefect)
            {
                return playerDefect;
            }

            if (!endpoint.HasPanel && endpoint.Keys.Count > 0)
            {
                // Only a panel has keys.
                return endpoint.Kind switch
                {
                    EndpointKind.Feed => $"Feed '{endpoint.Id}' has keys; a feed only sends audio and has no panel.",
                    EndpointKind.Player => $"Player '{endpoint.Id}' has keys; a player has no panel.",
                    _ => $"Wire '{endpoint.Id}' has keys; a wire has no panel.",
                };
            }

            // Duplicate positions are reported before out-of-range ones, so two keys that both
            // have Index 40 produce the duplicate message.
            if (endpoint.Keys.GroupBy(k => k.Index).FirstOrDefault(g => g.Count() > 1) is { } doubled)
            {
                return $"Role '{endpoint.Id}': two keys share position {doubled.Key + 1}.";
            }

            // An Index of 32 is shown as position 33, which is outside 1-32.
            if (endpoint.Keys.FirstOrDefault(k => k.Index is < 0 or >= MaxKeys) is { } stray)
            {
                return $"Role '{endpoint.Id}': key position {stray.Index + 1} is outside 1-{MaxKeys}.";
            }

            // Each key's listen gain and the endpoint's master gain use the gain range already
            // validated in the settings.
            if (endpoint.Keys.Any(k => !Levels.IsValidGain(k.ListenGain, settings)) || !Levels.IsValidGain(endpoint.MasterGain, settings))
            {
                return $"Role '{endpoint.Id}': gains must be between off and {Db(settings.GainMaxDb)}.";
            }

            if (endpoint.DuckingAmount is < 0 or > 1)
            {
                return $"Role '{endpoint.Id}': ducking must be between 0 and 1 (0 dB … off).";
            }

            if (!Levels.IsValidInputGain(endpoint.InputGainDb, settings))
            {
                return $"Role '{endpoint.Id}': input gain must be between {Db(settings.GainMinDb)} and {Db(settings.GainMaxDb)}.";
            }

            if (endpoint.GateThresholdDb is < -80f or > -10f)
            {
                return $"Role '{endpoint.Id}': gate threshold must be between -80 and -10 dBFS.";
            }

            // Besides needing a valid name, an endpoint without a panel must leave its tone null.
            if (!ReleaseToneNames.IsValid(endpoint.ReleaseTone) || (!endpoint.HasPanel && endpoint.ReleaseTone is not null))
            {
                return $"Role '{endpoint.Id}': the release tone must be none or one of {string.Join(", ", ReleaseToneNames.All)} (feeds, wires and players have none).";
            }

            if (!Colors.IsValid(endpoint.Color))
            {
                return $"Role '{endpoint.Id}': the color must be #RRGGBB or none.";
            }

            // HasInput is false for what the message calls a Send wire. Such an endpoint may
            // neither enable automatic gain nor set its own target.
            if (!endpoint.HasInput && (endpoint.Agc || endpoint.AgcTargetDb is not null))
            {
                return $"'{endpoint.Id}': a Send wire has no input for automatic gain.";
            }

            // A null target does not match the relational pattern and so passes; only a target
            // that is set gets range-checked.
            if (endpoint.AgcTargetDb is < -40f or > -12f)
            {
                return $"Role '{endpoint.Id}': the automatic gain target must be between {-40f} and {-12f} dBFS.";
            }

            // Taking the absolute value keeps the offset within -24 to +24 dB.
            if (Math.Abs(endpoint.SpeechThresholdOffsetDb) > 24f)
            {
                return $"Role '{endpoint.Id}': the speech threshold offset must be between {Db(-24f)} and {Db(24f)}.";
            }

            foreach (var key in endpoint.Keys)
            {
                // Ducking and PriorityDucking keys skip every target check in this loop.
                if (key.Mode is not (KeyMode.Ducking or KeyMode.PriorityDucking))
                {
                    if (key.Mode == KeyMode.Play)
                    {
                        // A key plays exactly one recording of one player.
                        if (key.Target is not { Kind: TargetKind.Endpoint } player
                            || key.AdditionalTargets.Count > 0
                            || config.FindEndpoint(player.Id) is not { Kind: EndpointKind.Player })
                        {
                            return $"Role '{endpoint.Id}': key {key.Index + 1} plays a recording, so its target is one player.";
                        }

                        // A non-null result from KeyLabels.PlayClip accepts the key, and continue
                        // skips the clip and target checks below, which apply to the other modes.
                        if (KeyLabels.PlayClip(key, config) is not null)
                        {
                            continue;
                        }

                        return $"Role '{endpoint.Id}': key {key.Index + 1} plays a recording the player '{player.Id}' does not have.";
                    }

                    if (key.Clip is not null)
                    {
                        return $"Role '{endpoint.Id}': key {key.Index + 1} names a recording but does not play one.";
                    }

                    // Reply and Kill keys may have no primary target; every other mode reaching
                    // this point needs one.
                    if (key.Target is null && key.Mode is not (KeyMode.Reply or KeyMode.Kill))
                    {
                        return $"Role '{endpoint.Id}': key {key.Index + 1} has no target.";
                    }

                    // A panel may also reach a device directly: the target names the device.
                    foreach (var target in key.AllTargets())
                    {
                        // DeviceInput targets are accepted without a lookup, and any kind other
                        // than Endpoint or DeviceInput is looked up as a group.
                        var known = target.Kind switch
                        {
                            TargetKind.DeviceInput => true,
                            TargetKind.Endpoint => config.FindEndpoint(target.Id) is not null,
                            _ => config.FindGroup(target.Id) is not null,
                        };
                        if (!known)
                        {
                            return $"Role '{endpoint.Id}': key {key.Index + 1} targets unknown {target.Kind} '{target.Id}'.";
                        }

                        // Self-targeting is caught only for Endpoint targets, by exact id match.
                        if (target.Kind == TargetKind.Endpoint && target.Id == endpoint.Id)
                        {
                            return $"Role '{endpoint.Id}': key {key.Index + 1} targets itself.";
                        }
                    }
                }
            }
        }

        // This second pass runs only after every key has passed the loop above, which found each
        // Endpoint target of Talk, Call and Listen keys. That is why FindEndpoint is followed by !
        // here.
        foreach (var endpoint in config.Endpoints)
        {
            foreach (var key in endpoint.Keys.Where(k => k.Mode is KeyMode.Talk or KeyMode.Call or KeyMode.Listen))
            {
                var targets = key.AllTargets().ToList();

                // A talking key needs at least one target that can listen, and a group or device
                // target always counts. A key aimed only at a feed fails, while the same key with
                // a group added passes.
                if (KeyRights.CanTalk(key) && !targets.Any(t => t.Kind is not TargetKind.Endpoint || config.FindEndpoint(t.Id)!.CanListen))
                {
                    return $"Role '{endpoint.Id}': key {key.Index + 1} talks, but its target only sends (a feed or a player); make it a Listen key.";
                }

                // In the same way, a Listen or Call key needs at least one target with an input,
                // so a key aimed only at a Send wire fails.
                if (key.Mode is KeyMode.Listen or KeyMode.Call && !targets.Any(t => t.Kind is not TargetKind.Endpoint || config.FindEndpoint(t.Id)!.HasInput))
                {
                    return $"Role '{endpoint.Id}': key {key.Index + 1} listens, but its target only hears (a Send wire); make it a Talk key.";
                }
            }
        }

        // Two wires may not share a sound-card output channel. Only an exact match
        // collides, so two channels of one device are fine.
        if (config.Endpoints
                .Where(e => e.Wire?.Output is not null)
                .SelectMany(e => Enumerable.Range(e.Wire!.Output!.Channel, Math.Clamp(e.Wire.Output.Channels, 1, 2)).Select(channel => (e, channel)))
                .GroupBy(u => (Device: u.e.Wire!.Output!.DeviceId.ToUpperInvariant(), u.channel))
                .FirstOrDefault(g => g.Count() > 1) is { } shared)
        {
            // The collision comes from expanding each output into one entry per channel it uses
            // and grouping by upper-cased device id and channel. For example, a pair starting at
            // channel 3 and a single channel 4 on the same device meet at 4. Only the first
            // colliding group is reported.
            return $"Wires {string.Join(" and ", shared.Select(u => $"'{u.e.Id}'"))} use the same output channel "
                 + $"({shared.First().e.Wire!.Output!.DeviceName} channel {shared.Key.channel}); each output channel carries one wire.";
        }

        // A null result means every rule passed.
        return null;
    }
}
