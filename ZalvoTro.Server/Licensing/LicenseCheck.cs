using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoTro.Server.Licensing;

/// <summary>
/// Decides which license to run with. A license that zalvotro.hu sends is
/// taken when it is usable for this installation, and it replaces the stored
/// one. When zalvotro.hu refuses, there is no license. When zalvotro.hu cannot
/// be reached, the one on the machine keeps running while it is valid. If only
/// the clock has ended it, there are three days of grace, once.
/// </summary>
public sealed class LicenseCheck
{
    private string path;
    private Func<Installation, Task<Answer>> fetch;
    private string publicKey;

    public LicenseCheck(string licensePath, Func<Installation, Task<Answer>> fetch, string publicKey = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkS5ti9FAgeFV+9/o6V/qM9bBfaHp\r\noDIWkHMrB1Nw38pH+Zpso4SRErCKVhTYeVDrtAJVuHH/2nBpohiR8TZ4Pw==\r\n-----END PUBLIC KEY-----")
    {
        this.path = licensePath;
        this.fetch = fetch;
        this.publicKey = publicKey;
    }

    public async Task<Outcome> RunAsync(Installation installation, DateTime now, bool startGrace = false)
    {
        var today = DateOnly.FromDateTime(now);
        // The trimmed ID is the one that is checked and sent.
        installation = installation with { Client = installation.Client.Trim() };
        if (installation.Client.Length == 0)
            return new Outcome(null,
                "This installation has no client ID, so it cannot get its license from zalvotro.hu.");
        if (!Guid.TryParse(installation.Client, out _))
            return new Outcome(null,
                $"\"{installation.Client}\" is not a client ID (like 479bb1fc-d673-44d0-9256-43f20cb88220).");

        // The stored license is read before the fetch, because Take overwrites the file when it
        // accepts a new one. This earlier reading is what a rejected offer falls back to.
        var (stored, storedProblem, ended) = Stored(installation, today);
        var answer = await fetch(installation);
        if (answer.DocumentJson is { } json)
        {
            var (offered, problem) = Take(json, installation, today);
            if (offered is not null)
                return new Outcome(offered, null);

            // The license zalvotro.hu sent could not be accepted after all; the
            // one on the machine keeps running.
            return stored is not null
                ? new Outcome(stored, null, $"zalvotro.hu sent a license that is not usable ({problem}); the stored one stays.")
                : new Outcome(null, problem);
        }
        // A refusal ends it even when the stored license is still valid. Only an unreachable
        // server lets the stored one run.
        if (answer.Refusal is { } refusal)
            return new Outcome(null, $"zalvotro.hu gives no license: {refusal}");

        if (stored is not null)
            return new Outcome(stored, null,
                $"The license could not be renewed ({answer.Unreachable}); the stored one is valid until {stored.Expires:yyyy-MM-dd}.");

        var unreachable = $"zalvotro.hu could not be reached for one: {answer.Unreachable}";
        return ended is not null
            ? Grace(ended, storedProblem, unreachable, now, startGrace)
            : new Outcome(null, $"{storedProblem} {unreachable}");
    }

    /// <summary>
    /// A license that has ended and that zalvotro.hu does not give gets three
    /// days, once, from the start that begins them. The mark is kept in the
    /// license file itself.
    /// </summary>
    private Outcome Grace(License ended, string problem, string unreachable, DateTime now, bool startGrace)
    {
        var mark = LicenseGrace.Read(File.ReadAllText(path));
        var length = $"{LicenseGrace.Length.TotalDays:0} days of grace";
        // Without startGrace an unused mark is only reported, never written, so checking does not
        // spend the grace.
        if (mark.Unused)
        {
            if (!startGrace)
                return new Outcome(null, $"{problem} {unreachable}. The next start runs on its {length}.");
            File.WriteAllText(path, LicenseGrace.WithMark(File.ReadAllText(path), now));
            mark = mark with { Started = now };
        }
        // A mark that is missing or fails its check counts the same as one used up.
        if (mark.Started is not { } begun)
            return new Outcome(null, $"{problem} Its {length} were used. {unreachable}");
        // A clock set back before the recorded start gets no grace, so turning the clock back
        // cannot stretch the three days.
        if (now < begun)
            return new Outcome(null,
                $"{problem} The clock is earlier than the start of its grace ({begun:yyyy-MM-dd HH:mm}). {unreachable}");
        // A grace started Monday 10:00 ends Thursday 10:00, and at 10:00 itself it has already
        // ended.
        var ends = begun + LicenseGrace.Length;
        if (now >= ends)
            return new Outcome(null, $"{problem} Its {length} ended at {ends:yyyy-MM-dd HH:mm}. {unreachable}");
        return new Outcome(ended with { GraceUntil = ends }, null,
            $"{problem} {unreachable}. It runs on its grace until {ends:yyyy-MM-dd HH:mm}.");
    }

    /// <summary>
    /// Returns the license on disk. When only the clock makes it invalid (a
    /// rolling or dated license that has expired), it is also returned as the
    /// one that a grace period can run on.
    /// </summary>
    private (License Valid, string Problem, License Renewable) Stored(Installation installation, DateOnly today)
    {
        if (!File.Exists(path))
            return (null, "There is no license on this machine yet.", null);
        var (stored, why) = License.Read(File.ReadAllText(path), publicKey);
        if (stored is null)
            return (null, why, null);

        var problem = stored.Problem(installation, today);
        if (problem is null)
            return (stored, null, null);

        // Grace is offered only when the date alone ends the license. It must be rolling or dated,
        // be past its expiry, and have no problem on its own expiry day. A license for another
        // client or machine gets none.
        var expired = stored.Expires < today
            && stored.Kind is "rolling" or "date"
            && stored.Problem(installation, stored.Expires) is null;
        return (null, problem, expired ? stored : null);
    }

    /// <summary>Writes a license only after the signature is checked.</summary>
    private (License Accepted, string Problem) Take(string json, Installation installation, DateOnly today)
    {
        var (license, reason) = License.Read(json, publicKey);
        // The signature and format are checked first. Problem runs only on a document that was
        // read.
        reason ??= license!.Problem(installation, today);
        if (reason is not null)
            return (null, reason);

        // A license that was not accepted clears nothing; one that is clears
        // the spent grace, and the next outage gets a new one.
        var temporary = path + ".tmp";
        // Written beside the file and then moved over it, so a failed write leaves the old license
        // in place. The new copy starts with an unused grace mark.
        File.WriteAllText(temporary, LicenseGrace.WithMark(json, null));
        File.Move(temporary, path, overwrite: true);
        return (license, null);
    }

    public static HttpRequestMessage Request(string url, Installation installation) =>
        new(HttpMethod.Post, url)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new
                {
                    client   = installation.Client,
                    machine  = installation.Machine,
                    host     = Environment.MachineName,
                    version  = installation.Version,
                    released = installation.Released.ToString("yyyy-MM-dd"),
                }),
                Encoding.UTF8, "application/json"),
        };

    public static async Task<Answer> FetchAsync(string url, Installation installation, TimeSpan timeout)
    {
        try
        {
            using var client = new HttpClient { Timeout = timeout };
            using var request = Request(url, installation);
            using var response = await client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            // A body that is not JSON, or not an object, throws here and is caught below as not
            // reached.
            var root = JsonNode.Parse(body)?.AsObject();
            var status = root?["status"]?.GetValue<string>();
            if (status == "License")
            {
                var license = root!["license"];
                // A License status without a license member is still passed on as a document, so
                // Take judges it instead of it counting as unreachable.
                return Answer.Of(license is null ? "{}" : license.ToJsonString());
            }

            // The HTTP status code is not looked at. Any JSON object with a status or a title is a
            // refusal, whatever the code.
            if (root is not null && (status is not null || root["title"] is not null))
            {
                var title = root["title"]?.GetValue<string>();
                var detail = root["detail"]?.GetValue<string>();
                var why = title is null ? "no license" : detail is null ? title : $"{title} - {detail}";
                return Answer.Refused(why);
            }

            // 200 from something that is not the license server (a catch-all,
            // a proxy page): that is down for us, not a refusal.
            return Answer.NotReached($"{url} did not answer with a license server");
        }
        catch (Exception e)
        {
            // Any way of not getting a license, a timeout included, is "could
            // not be reached", never an unhandled failure.
            return Answer.NotReached($"{e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// The reply from zalvotro.hu. It is exactly one of these: a license
    /// document, a refusal from zalvotro.hu, or no answer at all. The
    /// difference matters. A client must not go dark only because zalvotro.hu
    /// cannot be reached, but when zalvotro.hu has no license for it, that is
    /// the end of it.
    /// </summary>
    public sealed record Answer(string DocumentJson, string Refusal, string Unreachable)
    {
        public static Answer Of(string json) => new(json, null, null);

        public static Answer Refused(string why) => new(null, why, null);

        public static Answer NotReached(string why) => new(null, null, why);
    }

    public sealed record Outcome(License License, string Problem, string Warning = null);
}
