namespace ZalvoTro.Media;

/// <summary>One source a listener hears, and how.</summary>
/// <param name="Priority">Mixed at unity and ducks the listener's other routes while it speaks.</param>
/// <param name="DucksFeeds">Ducks the listener's <paramref name="Ducked"/> routes while it speaks.</param>
/// <param name="Ducked">A feed: ducked while a feed-ducking route speaks.</param>
public readonly record struct RouteEntry(string SourceId, float Gain, bool Priority, bool DucksFeeds, bool Ducked);

/// <summary>Every listener's routes, by listener id. Immutable once built; swapped whole.</summary>
public sealed class RoutingTable
{
    /// <summary>
    /// A single shared instance with no routes.
    /// </summary>
    public static RoutingTable Empty { get; } = new(new Dictionary<string, RouteEntry[]>());

    private readonly IReadOnlyDictionary<string, RouteEntry[]> _routes;

    /// <summary>
    /// Keeps the dictionary it is given and hands out its arrays as they are, so neither may change
    /// once the table is built.
    /// </summary>
    public RoutingTable(IReadOnlyDictionary<string, RouteEntry[]> routes) => _routes = routes;

    /// <summary>The listener's routes; empty when it has none.</summary>
    public RouteEntry[] GetRoutes(string listenerId) =>
        _routes.TryGetValue(listenerId, out var routes) ? routes : Array.Empty<RouteEntry>();
}
