/*
 * Rechecks the license in the background and publishes the result on the shared system object.
 * ExecuteAsync waits one interval before each call to CheckAsync, so the first recheck comes one
 * interval after start. The License property keeps only the startup license; rechecks never change
 * it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZalvoTro.Server.Licensing;

/// <summary>
/// Checks the license again while the server runs.
/// </summary>
public sealed class LicenseRefresh : BackgroundService
{
    private LicenseCheck check;
    /// <summary>
    /// Called at every check, so each check uses the installation as it is then.
    /// </summary>
    private Func<Installation> installation;
    private TimeSpan interval;
    private ZalvoTroSystem system;
    private ILogger<LicenseRefresh> logger;

    /// <summary>The license taken at start; null when there is none.</summary>
    public License? License { get; }

    public LicenseRefresh(LicenseCheck check, Func<Installation> installation, TimeSpan interval,
        ZalvoTroSystem system, ILogger<LicenseRefresh> logger, License? license)
    {
        License = license;
        this.check = check;
        this.installation = installation;
        this.interval = interval;
        this.system = system;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Stopping during the wait ends the loop without a further check.
                break;
            }
            await CheckAsync();
        }
    }

    public async Task CheckAsync()
    {
        // No startGrace here: a recheck never begins a grace period, it only honours one already
        // started, and otherwise reports the next start as the one that runs on grace.
        var outcome = await check.RunAsync(installation(), DateTime.Now);
        // Read before it is overwritten, so a change can be told from a repeat.
        var before = system.LicenseProblem;
        system.LicenseProblem = outcome.Problem;
        // Null unless the license runs on grace.
        system.LicenseGraceUntil = outcome.License?.GraceUntil;
        if (outcome.Problem is { } problem)
        {
            // Logged only when the problem first shows or changes, not at
            // every interval.
            if (problem != before)
                logger.LogError("License: {Problem} The server keeps running, but the next start needs a valid license.", problem);
        }
        else if (before is not null)
            logger.LogInformation("License: valid again, {Name}, {Validity}.", outcome.License!.Name, outcome.License.Validity);
        else if (outcome.Warning is { } note)
            logger.LogDebug("License: {Warning}", note);
    }
}
