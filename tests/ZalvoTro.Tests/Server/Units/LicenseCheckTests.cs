/*
 * Tests LicenseCheck.RunAsync with a fetch delegate that returns a canned Answer, so no network is
 * used. Documents are signed with an ECDSA P-256 key made for each test, and the check holds that
 * key's public PEM, so a document signed by any other key fails. A successful check writes
 * license.json in the test's folder, and later checks over the same path read it. That is how the
 * tests exercise offline use, grace after expiry, and a refusal overriding a stored licence.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalvoTro.Server.Licensing;
using Answer = ZalvoTro.Server.Licensing.LicenseCheck.Answer;

namespace ZalvoTro.Tests.Server.Units;

/// <summary>Against a key pair of the test's own; the product's key signs nothing here.</summary>
public sealed class LicenseCheckTests : IDisposable
{
    private const string Client = "479bb1fc-d673-44d0-9256-43f20cb88220";
    /// <summary>
    /// The check compares the document's client and machine claims with this installation.
    /// </summary>
    private static readonly Installation This = new(Client, "machine-1", "1.2.0", new DateOnly(2030, 1, 1));
    /// <summary>
    /// Day falls five days before the default document expiry, inside its validity.
    /// </summary>
    private static readonly DateTime Day = new(2030, 1, 5, 9, 0, 0);

    private readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _folder = Directory.CreateTempSubdirectory("zalvotro-license-").FullName;

    private string LicensePath => Path.Combine(_folder, "license.json");

    public void Dispose()
    {
        _signer.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Builds the form the check reads. The claims are serialised to a JSON string and signed over
    /// their UTF-8 bytes with SHA-256. Both become string fields, "license" and "signature", of an
    /// outer object. The claims stay a string, so the signed bytes reach the check unchanged.
    /// </summary>
    private static string Document(ECDsa key, string client = Client, string kind = "rolling", string expires = "2030-01-10")
    {
        var claims = JsonSerializer.Serialize(new
        {
            name = "Studio A", client, machine = "machine-1", kind, expires, endpoints = 12,
            internet = true, control = true, player = false, development = false,
        });
        var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(claims), HashAlgorithmName.SHA256));
        return JsonSerializer.Serialize(new { license = claims, signature });
    }

    /// <summary>
    /// Each call builds a new LicenseCheck over the same license path; the delegate ignores its
    /// argument and returns the given answer.
    /// </summary>
    private LicenseCheck Check(Answer answer) =>
        new(LicensePath, _ => Task.FromResult(answer), _signer.ExportSubjectPublicKeyInfoPem());

    [Fact]
    public async Task AValidLicenseFetched_IsTaken_AndStored()
    {
        var taken = await Check(Answer.Of(Document(_signer))).RunAsync(This, Day);

        Assert.Null(taken.Problem);
        Assert.Equal(("Studio A", 12, true, false, new DateOnly(2030, 1, 10)),
            (taken.License!.Name, taken.License.Endpoints, taken.License.Control, taken.License.Player, taken.License.Expires));

        // Stored: while zalvotro.hu cannot be reached, the one on the machine runs.
        var kept = await Check(Answer.NotReached("offline")).RunAsync(This, Day.AddDays(2));
        // Two days later and offline, the stored licence comes back unchanged, with a warning
        // rather than a problem.
        Assert.Equal(taken.License, kept.License);
        Assert.NotNull(kept.Warning);
    }

    [Fact]
    public async Task AFetchedLicense_ForAnotherClient_OrWronglySigned_IsRefused_AndNotStored()
    {
        var otherClient = await Check(Answer.Of(Document(_signer, client: Guid.NewGuid().ToString()))).RunAsync(This, Day);
        Assert.Null(otherClient.License);
        Assert.StartsWith("The license is for client", otherClient.Problem);

        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = await Check(Answer.Of(Document(stranger))).RunAsync(This, Day);
        Assert.Null(forged.License);
        Assert.Equal("The license is not signed by zalvotro.hu.", forged.Problem);

        // Neither refused document was written to license.json.
        Assert.False(File.Exists(LicensePath));
    }

    [Fact]
    public async Task AnExpiredRollingLicense_ThatCannotBeRenewed_GetsItsGraceOnce()
    {
        await Check(Answer.Of(Document(_signer))).RunAsync(This, Day);
        var offline = Check(Answer.NotReached("offline"));
        // ended falls two days after the stored licence's expiry.
        var ended = new DateTime(2030, 1, 12, 9, 0, 0);

        // Only a start begins the grace.
        var refresh = await offline.RunAsync(This, ended);
        // Without startGrace the check gives no licence, and its message says the next start would
        // run on three days of grace.
        Assert.Null(refresh.License);
        Assert.Contains("The next start runs on its 3 days of grace", refresh.Problem);

        var start = await offline.RunAsync(This, ended, startGrace: true);
        // Grace runs three days from the time the start asked for it, and a later check keeps that
        // same end rather than restarting it.
        Assert.Equal(ended.AddDays(3), start.License?.GraceUntil);
        Assert.Equal(ended.AddDays(3), (await offline.RunAsync(This, ended.AddDays(2))).License?.GraceUntil);

        foreach (var again in new[] { false, true })
        {
            // One minute past the grace end, there is no licence whether or not this run is a
            // start, so grace is granted only once.
            var over = await offline.RunAsync(This, ended.AddDays(3).AddMinutes(1), startGrace: again);
            Assert.Null(over.License);
            Assert.Contains("Its 3 days of grace ended", over.Problem);
        }
    }

    [Fact]
    public async Task ARefusal_EndsTheLicense_EvenWithAValidStoredOne()
    {
        // A perpetual licence far from expiry is stored first.
        await Check(Answer.Of(Document(_signer, kind: "perpetual", expires: "2099-12-31"))).RunAsync(This, Day);

        // The refusal ends the licence despite the valid stored one, and the reason the server
        // gave is quoted in the problem.
        var refused = await Check(Answer.Refused("subscription cancelled")).RunAsync(This, Day);

        Assert.Null(refused.License);
        Assert.Equal("zalvotro.hu gives no license: subscription cancelled", refused.Problem);
    }
}
