/*
 * Checks an endpoint's player and wire sections and returns the first problem as a message, or
 * null when the sections are coherent. PlayerProblem and WireProblem each return early for an
 * endpoint of another kind, rejecting only a stray section, and otherwise check presence,
 * forbidden fields and the range of each entry. Validate calls both for every endpoint after it
 * has checked the settings' gain range, and Db formats decibel values for the messages.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZalvoTro.Core;

namespace ZalvoTro.Server;

// The validator's checks on players and wires.
public static partial class ConfigValidator
{
    // A clip's file is a bare name.
    [GeneratedRegex(@"^[A-Za-z0-9-]{1,64}\.wav$")]
    private static partial Regex ClipFileName();

    // What a player *is* must be coherent: the recordings are kept, named and
    // reachable, and the things only a panel has are absent; a non-player carries
    // none of it.
    private static string? PlayerProblem(EndpointConfig endpoint, SystemSettings settings)
    {
        // For any other kind the only fault is carrying a Player section, so the PIN, priority and
        // ducking rule below applies to players alone.
        if (endpoint.Kind != EndpointKind.Player)
        {
            return endpoint.Player is null ? null : $"Role '{endpoint.Id}': only a player has recordings.";
        }

        // Binds clips only when both Player and its Clips list are present, so the loops below
        // never meet a null list or entry.
        if (endpoint.Player is not { Clips: { } clips } || clips.Any(c => c is null))
        {
            return $"Player '{endpoint.Id}': its recordings are missing.";
        }

        if (endpoint.PinHash is not null || endpoint.Priority || endpoint.DuckingAmount != 0)
        {
            return $"Player '{endpoint.Id}': a player has no PIN, priority or talk ducking.";
        }

        // Ids are compared ignoring case, so 'Intro' and 'intro' count as the same recording.
        if (clips.GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } doubled)
        {
            return $"Player '{endpoint.Id}': two recordings share the id '{doubled.Key}'.";
        }

        foreach (var clip in clips)
        {
            // A null id becomes empty, and the id pattern rejects that because it needs at least
            // one character.
            if (!IsValidEndpointId(clip.Id ?? ""))
            {
                return $"Player '{endpoint.Id}': the recording id '{clip.Id}' may contain only letters, digits, '-' and '_'.";
            }

            if (string.IsNullOrWhiteSpace(clip.Name) || clip.Name.Length > 120)
            {
                return $"Player '{endpoint.Id}': the recording '{clip.Id}' needs a name (at most 120 characters).";
            }

            // The file must be 1 to 64 letters, digits or hyphens ending in .wav, so 'a/b.wav' and
            // 'x.mp3' both fail.
            if (!ClipFileName().IsMatch(clip.File ?? ""))
            {
                return $"Player '{endpoint.Id}': the recording '{clip.Id}' has no file of the clips folder.";
            }

            if (!Levels.IsValidInputGain(clip.GainDb, settings))
            {
                return $"Player '{endpoint.Id}': the gain of '{clip.Name}' must be between {Db(settings.GainMinDb)} and {Db(settings.GainMaxDb)}.";
            }
        }

        return null;
    }

    // What a sound-card wire *is* must be coherent: which channels it uses depends
    // on its type, and extras a wire never has are rejected.
    private static string? WireProblem(EndpointConfig endpoint)
    {
        if (endpoint.Kind != EndpointKind.Wire)
        {
            return endpoint.Wire is null ? null : $"Role '{endpoint.Id}': only a wire has sound-card channels.";
        }

        if (endpoint.Wire is not { } wire)
        {
            return $"Wire '{endpoint.Id}': its type and channels are missing.";
        }

        if (!Enum.IsDefined(wire.Type))
        {
            return $"Wire '{endpoint.Id}': the type must be Feed, Role or Send.";
        }

        // Feed needs only an input, Send only an output, and the remaining defined type, Role,
        // needs both.
        var (needsInput, needsOutput) = wire.Type switch
        {
            WireType.Feed => (true, false),
            WireType.Send => (false, true),
            _ => (true, true),
        };

        // Presence must match the type exactly, so a Feed that has an output fails just as a Feed
        // without an input does.
        if (needsInput != (wire.Input is not null) || needsOutput != (wire.Output is not null))
        {
            return wire.Type switch
            {
                WireType.Feed => $"Wire '{endpoint.Id}': a Feed has an input and no output.",
                WireType.Send => $"Wire '{endpoint.Id}': a Send has an output and no input.",
                _ => $"Wire '{endpoint.Id}': a Role has an input and an output.",
            };
        }

        // Visits the input, then the output. After the check above, a null channel here is one
        // this type must not have.
        foreach (var (channel, direction) in new[] { (wire.Input, "input"), (wire.Output, "output") })
        {
            if (channel is null)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(channel.DeviceId) || channel.DeviceId.Length > 512 || channel.DeviceName is null || channel.DeviceName.Length > 256)
            {
                return $"Wire '{endpoint.Id}': choose the {direction} device.";
            }

            if (channel.Channels is < 1 or > 2)
            {
                return $"Wire '{endpoint.Id}': the {direction} takes one channel or a pair.";
            }

            // The range covers Channels slots starting at Channel: channel 63 as a pair ends at 64
            // and passes, while channel 64 as a pair ends at 65 and fails.
            if (channel.Channel < 1 || channel.Channel + channel.Channels - 1 > MaxWireChannel)
            {
                return $"Wire '{endpoint.Id}': the {direction} channel must be between 1 and {MaxWireChannel}.";
            }
        }

        if (endpoint.PinHash is not null || endpoint.Priority || endpoint.DuckingAmount != 0)
        {
            return $"Wire '{endpoint.Id}': a wire has no PIN, priority or talk ducking.";
        }

        return null;
    }

    /// <summary>
    /// Signs non-zero values, keeps at most one decimal and always uses '.' for the decimal point:
    /// 12 gives '+12 dB', -6.5 gives '-6.5 dB' and 0 gives '0 dB'.
    /// </summary>
    private static string Db(float db) => db.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture) + " dB";
}
