using System.Net.Http.Headers;

namespace ZalvoTro.Server;

/// <summary>
/// Asks, quietly and without ever touching setup, whether this server is behind.
/// </summary>
/// <remarks>
/// <para>
/// Silent on purpose: a check that cannot reach the manifest is not a fault, so it is
/// only logged at debug level.
/// </para>
/// <para>
/// <see cref="CheckSoon"/> wakes the loop early, so a new release can be looked for
/// without waiting for the timer.
/// </para>
/// </remarks>
public sealed class UpdateCheck(ZalvoTroServerOptions options, AboutInfo about,
    ILogger<UpdateCheck> logger) : BackgroundService
{
    /// <summary>A moment after start, so the first look does not compete with startup.</summary>
    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private ZalvoTroServerOptions options = options;
    private AboutInfo about = about;
    private ILogger<UpdateCheck> logger = logger;

    private volatile ReleaseInfo? _latest;
    private DateTime? _checkedUtc;
    private string? _announced;

    private CancellationTokenSource _wake = new();

    /// <summary>What the operator pages, status documents and web client read.</summary>
    public object State()
    {
        var configured = options.UpdateUrl.Trim().Length > 0;
        // A cleared URL hides any earlier result, so a release found before the check was turned
        // off is not reported.
        var latest = configured ? _latest : null;

        return new
        {
            current = about.Version,
            // The distinction the page needs when it says nothing is known: "not looking"
            // and "has looked and found nothing" answer two different questions.
            configured,
            // Null until the first look.
            checkedUtc = configured ? _checkedUtc : null,
            latest = latest?.Version,
            released = latest?.Released,
            page = latest?.PageUrl,
            updateAvailable = latest is not null && ReleaseInfo.IsNewer(latest.Version, about.Version),
        };
    }

    /// <summary>Look now rather than at the next interval.</summary>
    public void CheckSoon() => _wake.Cancel();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // One client for the life of the loop; 15 seconds bounds each fetch.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(about.Product + "/" + about.Version);

        var wait = FirstCheck;

        while (!stoppingToken.IsCancellationRequested)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _wake.Token))
            {
                // _wake is replaced after every wake, so it is linked afresh on each pass;
                // linking it once before this loop would leave the replacement unobserved.
                try
                {
                    await Task.Delay(wait, linked.Token);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // Woken by CheckSoon(). Re-arm before checking, or an update announced while a
                    // check is in flight would go unheard.
                    _wake = new CancellationTokenSource();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }

            // Every pass after the first, including one cut short by CheckSoon(), waits the full
            // interval again.
            wait = Interval;

            // Read on every pass, so a URL set or fixed later is used at the next wake; blank or
            // relative skips the check.
            if (!Uri.TryCreate(options.UpdateUrl.Trim(), UriKind.Absolute, out var url))
                continue;

            await CheckAsync(http, url, stoppingToken);
        }
    }

    private async Task CheckAsync(HttpClient http, Uri url, CancellationToken stoppingToken)
    {
        // Timeouts arrive as TaskCanceledException; during shutdown both exception types propagate
        // and end the service.
        try
        {
            var text = await http.GetStringAsync(url, stoppingToken);
            var info = ReleaseInfo.Parse(text, url);

            // Stamped whenever the manifest was fetched, even if unusable, but not when it was
            // unreachable.
            _checkedUtc = DateTime.UtcNow;

            // An unusable manifest leaves the previous _latest in place.
            if (info is null)
            {
                logger.LogDebug("Update check: {Url} holds no usable version.", url);
                return;
            }

            _latest = info;

            // _announced logs each newer version once, not again every six hours; it changes only
            // when a different newer version appears.
            if (ReleaseInfo.IsNewer(info.Version, about.Version) && _announced != info.Version)
            {
                _announced = info.Version;
                logger.LogInformation("{Product} {Version} is available: {Page}",
                    about.Product, info.Version, info.PageUrl);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       && !stoppingToken.IsCancellationRequested)
        {
            // Nothing reached. Not a fault - some servers run with no outbound connection at all.
            logger.LogDebug("Update check: {Url} is not reachable ({Message}).", url, ex.Message);
        }
    }
}
