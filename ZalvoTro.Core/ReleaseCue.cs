/*
 * Turns a routing change into release cues: for each stopped talker, every crosspoint it had
 * before that is absent after yields one cue for that listener.
 */
namespace ZalvoTro.Core;

/// <summary>Terminal release for a route whose talker stopped transmitting.</summary>
public readonly record struct ReleaseCue(string ListenerId, string Tone, float Gain);

public static class ReleaseCues
{
    public static IReadOnlyList<ReleaseCue> Of(
        IReadOnlyList<Crosspoint> before,
        IReadOnlyList<Crosspoint> after,
        IEnumerable<string> stoppedTalkers,
        ZalvoTroConfig config)
    {
        var cues = new List<ReleaseCue>();
        // Source-listener pairs still routed after the change; those crosspoints get no cue.
        var open = after.Select(c => (c.SourceId, c.ListenerId)).ToHashSet();
        // Distinct keeps a talker named twice from doubling its cues.
        foreach (var talker in stoppedTalkers.Distinct())
        {
            var endpoint = config.FindEndpoint(talker);
            // Talkers with no endpoint or a tone rejected by IsValid produce no cues.
            if (endpoint is null || !ReleaseToneNames.IsValid(endpoint.ReleaseTone))
            {
                continue;
            }
            // Null is the build's default tone.
            var toneName = endpoint.ReleaseTone ?? ReleaseToneNames.ZalvoTro;

            foreach (var crosspoint in before.Where(c =>
                         c.SourceId == talker && !open.Contains((c.SourceId, c.ListenerId))))
            {
                cues.Add(new ReleaseCue(crosspoint.ListenerId, toneName, crosspoint.Gain));
            }
        }

        return cues;
    }
}
