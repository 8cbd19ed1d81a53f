using System.Text.RegularExpressions;
using ZalvoTro.Core;

namespace ZalvoTro.Server;

// Whether the configuration is structurally sound -- its sections present --
// before the rest of the validator runs.
public static partial class ConfigValidator
{
    // Everything the validator dereferences, checked once: a configuration can
    // deliver `null` lists or null entries inside them.
    private static string? MissingPart(ZalvoTroConfig config)
    {
        // The lists are checked before anything iterates them, so the checks below can call Any on
        // them without a null guard.
        if (config.Endpoints is null || config.Groups is null || config.FixedRoutes is null || config.Settings is null)
        {
            return "The configuration is incomplete: roles, groups, fixed routes and settings are all needed.";
        }

        // A null entry is rejected here, before the loops below read its members.
        if (config.Endpoints.Any(e => e is null) || config.Groups.Any(g => g is null) || config.FixedRoutes.Any(r => r is null))
        {
            return "The configuration contains an empty entry.";
        }

        foreach (var endpoint in config.Endpoints)
        {
            if (endpoint.Name is null || endpoint.Keys is null || endpoint.Keys.Any(k => k is null))
            {
                return $"Role '{endpoint.Id}': the name, the key list or a key is missing.";
            }

            // A key needs its label and its target list, and none of its targets may lack an id.
            foreach (var key in endpoint.Keys)
            {
                // The || stops at the first failing test, so AllTargets runs only once the label
                // and AdditionalTargets are present.
                if (key.Label is null || key.AdditionalTargets is null || key.AllTargets().Any(t => t is null || t.Id is null))
                {
                    // Key indexes are shown counting from one.
                    return $"Role '{endpoint.Id}': key {key.Index + 1} has a missing label or target.";
                }
            }
        }

        foreach (var group in config.Groups)
        {
            if (group.Name is null || group.Members is null || group.Members.Any(m => m is null || m.EndpointId is null))
            {
                return $"Group '{group.Id}': the name, the member list or a member is missing.";
            }
        }

        if (config.FixedRoutes.Any(r => r.SourceId is null || r.ListenerId is null))
        {
            return "A fixed route has no source or listener.";
        }

        // Null means every part the validator reads is present.
        return null;
    }
}
