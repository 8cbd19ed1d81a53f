/*
 * Groups crosspoints, string-keyed endpoint states and caller-callee talk pairs into one record.
 */
namespace ZalvoTro.Core;

public record RoutingState(
    IReadOnlyList<Crosspoint> Crosspoints,
    IReadOnlyDictionary<string, EndpointRuntimeState> Endpoints,
    IReadOnlyList<(string CallerId, string CalleeId)> DirectTalks);
