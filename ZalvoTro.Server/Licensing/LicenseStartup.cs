using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvoTro.Media;
using Microsoft.Extensions.Logging;

namespace ZalvoTro.Server.Licensing;

/// <summary>
/// The license as the server takes it when it starts. On every start the
/// installation reports in and may take a renewed license; if nothing is
/// obtained, the stored one is used. A client ID given at the prompt is written
/// into the settings file, which is the one place that says what this machine
/// is.
/// </summary>
public static class LicenseStartup
{
    /// <summary>Gives up after this.</summary>
    public static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The license the server runs with. When it runs from a console, it asks
    /// again for a client ID. A service has no console, so it retries at the
    /// next start.
    /// </summary>
    public static License Run(ZalvoTroServerOptions options, string dataFolder, string settingsPath,
        bool required, AboutInfo about, ILogger log)
    {
        var path = Path.Combine(dataFolder, "license.json");

        // Without a license requirement the license file is left as it is: a
        // valid one on the machine still applies, otherwise there is no limit.
        if (!required)
        {
            // This path never contacts zalvotro.hu and never starts a grace. A stored license that
            // fails today's check gives way to no limit.
            var stored = File.Exists(path) ? License.Read(File.ReadAllText(path), "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkS5ti9FAgeFV+9/o6V/qM9bBfaHp\r\noDIWkHMrB1Nw38pH+Zpso4SRErCKVhTYeVDrtAJVuHH/2nBpohiR8TZ4Pw==\r\n-----END PUBLIC KEY-----").Item1 : null;
            return stored is not null && stored.Problem(This(options, about),
                DateOnly.FromDateTime(DateTime.Now)) is null
                ? stored
                : License.Unlimited;
        }

        var check = new LicenseCheck(path, installation => LicenseCheck.FetchAsync(options.LicenseUrl, installation, FetchTimeout));
        // A service, or input piped in, cannot answer the prompt, so a failed check ends the start
        // there.
        var interactive = Environment.UserInteractive && !Console.IsInputRedirected;

        while (true)
        {
            // startGrace is true, so a start that can only run on grace spends it. The
            // installation is built again each round, so a client ID just entered is used.
            var outcome = check.RunAsync(This(options, about), DateTime.Now, startGrace: true).GetAwaiter().GetResult();
            if (outcome.License is not null)
            {
                if (outcome.Warning is not null)
                    log.LogWarning("License: {Warning}", outcome.Warning);
                log.LogInformation("License: {Name}, {Validity}; updates: {Updates}; roles, feeds and wires: {Endpoints}; internet use: {Internet}; external control: {Control}; players: {Player}",
                    outcome.License.Name, outcome.License.Validity,
                    outcome.License.Updates is { } until
                        ? $"versions released to {until:yyyy-MM-dd}"
                        : "every version",
                    outcome.License.Endpoints?.ToString() ?? "no limit",
                    outcome.License.Internet ? "yes" : "no",
                    outcome.License.Control ? "yes" : "no",
                    outcome.License.Player ? "yes" : "no");
                return outcome.License;
            }

            log.LogError("License: {Problem} ZalvoTro does not start without a valid license.",
                outcome.Problem);
            if (!interactive)
                return null;

            var entered = Ask(outcome.Problem, options.ClientId);
            if (entered is null)
                return null;
            // An ID equal to the current one apart from case is not written again. An empty line
            // retries with no change.
            if (entered.Length > 0
                && !string.Equals(entered, options.ClientId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // Written to the settings file so the next start uses it too. Options is changed
                // so the next round of this loop uses it.
                AppSettingsFile.Update(settingsPath, new KeyValuePair<string, JsonNode>("ZalvoTro:ClientId", entered));
                options.ClientId = entered;
                log.LogInformation("License: client ID set to {ClientId}.", entered);
            }
            // Nothing (the license has not been renewed at zalvotro.hu yet)
            // tries again; Q closes the server.
        }
    }

    /// <summary>
    /// Asks at the console for a client ID. Null closes the server, and an
    /// empty line tries again.
    /// </summary>
    private static string Ask(string problem, string current)
    {
        var colour = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine();
        Console.WriteLine("ZalvoTro cannot start without a valid license.");
        Console.WriteLine("  " + problem);
        Console.ForegroundColor = colour;
        Console.WriteLine("The license comes from zalvotro.hu for this installation's client ID (now: "
            + (current.Trim().Length > 0 ? current.Trim() : "none") + ").");
        while (true)
        {
            Console.Write("Type the client ID and press Enter, press Enter alone to try again, or Q to close: ");
            var answer = Console.ReadLine();
            // Q closes the server; only an empty line retries.
            if (answer is null || answer.Trim().Equals("q", StringComparison.OrdinalIgnoreCase))
                return null;
            answer = answer.Trim();
            // Only something that parses as a client ID is taken.
            if (answer.Length == 0 || Guid.TryParse(answer, out _))
                return answer;
            Console.WriteLine($"  \"{answer}\" is not a client ID (like 479bb1fc-d673-44d0-9256-43f20cb88220).");
        }
    }

    public static Installation This(ZalvoTroServerOptions options, AboutInfo about) =>
        new(options.ClientId.Trim(), Installation.ThisMachine(), about.Version, about.Released);
}
