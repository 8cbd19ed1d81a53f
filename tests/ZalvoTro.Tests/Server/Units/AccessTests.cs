/*
 * Unit tests for two access guards. ApiTokenStore keeps API tokens in a JSON file and verifies
 * presented secrets against it. FailedLoginThrottle counts failed logins per IP address and locks
 * an address out. The token test reopens the store over the same file to show that verification
 * relies only on what was persisted. The throttle tests pass explicit times, so the 15-minute
 * window can be checked at its exact edge.
 */
using System.Net;
using ZalvoTro.Server;

namespace ZalvoTro.Tests.Server.Units;

public sealed class AccessTests
{
    [Fact]
    public void ApiTokens_ShowTheSecretOnce_KeepOnlyItsHash_AndEndWhenRevoked()
    {
        var folder = Directory.CreateTempSubdirectory("zalvotro-tokens-").FullName;
        try
        {
            var path = Path.Combine(folder, "tokens.json");
            var store = new ApiTokenStore(path);
            var made = DateTimeOffset.UtcNow;
            var (token, secret) = store.Create("stream deck", made);
            var other = store.Create("other", made).Token;

            // The second check drops the first three characters and ignores case, so the secret's
            // remaining text must not appear in the file in any letter case.
            Assert.DoesNotContain(secret, File.ReadAllText(path));
            Assert.DoesNotContain(secret[3..], File.ReadAllText(path), StringComparison.OrdinalIgnoreCase);

            // A fresh store over the same file: what it knows comes from the file alone.
            var reopened = new ApiTokenStore(path);
            var used = made.AddMinutes(5);
            // Verify returns the stored token with LastUsed set to the time passed in; record
            // equality requires every other field to be unchanged.
            Assert.Equal(token with { LastUsed = used }, reopened.Verify(secret, used));
            Assert.Null(reopened.Verify(secret + "0", used));
            // Matching is exact: one extra character or an upper-cased secret both fail.
            Assert.Null(reopened.Verify(secret.ToUpperInvariant(), used));

            Assert.True(reopened.Revoke(token.Id));
            Assert.Null(reopened.Verify(secret, used));
            // A second Revoke of the same id returns false, and List then holds only the other
            // token.
            Assert.False(reopened.Revoke(token.Id));
            Assert.Equal([other.Id], reopened.List().Select(t => t.Id));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void FailedLogins_LockTheAddressFor15Minutes_AfterFive()
    {
        var throttle = new FailedLoginThrottle();
        var address = IPAddress.Parse("192.0.2.7");
        var now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        // Four failures at one instant stay below the limit; the fifth one locks the address.
        for (var i = 0; i < 4; i++) throttle.Fail(address, now);
        Assert.False(throttle.IsLocked(address, now));
        throttle.Fail(address, now);
        Assert.True(throttle.IsLocked(address, now.AddMinutes(15).AddSeconds(-1)));
        // The lock ends exactly 15 minutes after the fifth failure: one second before, the address
        // is locked, and at that instant it is free. The last line shows another address is
        // unaffected.
        Assert.False(throttle.IsLocked(address, now.AddMinutes(15)));
        Assert.False(throttle.IsLocked(IPAddress.Parse("192.0.2.8"), now));
    }

    [Fact]
    public void ASuccessfulLogin_ClearsTheFailures()
    {
        var throttle = new FailedLoginThrottle();
        var address = IPAddress.Parse("192.0.2.7");
        var now = DateTime.UtcNow;

        for (var i = 0; i < 4; i++) throttle.Fail(address, now);
        // Succeed clears the count, so the next four failures total four again rather than eight,
        // and no lock follows.
        throttle.Succeed(address);
        for (var i = 0; i < 4; i++) throttle.Fail(address, now);
        Assert.False(throttle.IsLocked(address, now));
    }
}
