/*
 * Tests PairingGuard, which holds one pending pairing code for one client at a time. Begin returns
 * null when pairing starts and an error text when it cannot, and Check compares a code and reports
 * an Outcome. A code expires after Lifetime. MaxMisses wrong guesses end the pairing and refuse
 * every client until Lockout has passed.
 */
using Remocon.Core;

namespace Remocon.Core.Tests;

/// <summary>4桁の番号の期限と、当て推量の止め</summary>
public class PairingGuardTests
{
    /// <summary>
    /// A fixed UTC start, so each step adds seconds to a known time.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void AnotherClientCanNeitherBeginNorConfirm()
    {
        var guard = new PairingGuard();
        Assert.Null(guard.Begin("a", "1234", T0));
        Assert.Equal(RemoconPairingText.OtherClient, guard.Begin("b", "5678", T0.AddSeconds(1)));
        // Even with the right code, client b is refused while a's pairing is pending.
        Assert.Equal(PairingGuard.Outcome.OtherClient, guard.Check("b", "1234", T0.AddSeconds(2)));
        Assert.Equal(PairingGuard.Outcome.Accepted, guard.Check("a", "1234", T0.AddSeconds(3)));
    }

    [Fact]
    public void ExpiredCodeIsRefusedAndFreesTheGuard()
    {
        var guard = new PairingGuard();
        guard.Begin("a", "1234", T0);
        // At exactly Lifetime after Begin the code already counts as expired, and the guard is
        // free for another client at that same moment.
        Assert.Equal(PairingGuard.Outcome.Expired, guard.Check("a", "1234", T0 + PairingGuard.Lifetime));
        Assert.Null(guard.Begin("b", "5678", T0 + PairingGuard.Lifetime));
    }

    [Fact]
    public void FiveMissesEndPairingAndLockEveryoneOut()
    {
        var guard = new PairingGuard();
        guard.Begin("a", "1234", T0);
        // The first MaxMisses - 1 wrong codes only report Wrong; the next one ends the pairing.
        for (var i = 0; i < PairingGuard.MaxMisses - 1; i++)
            Assert.Equal(PairingGuard.Outcome.Wrong, guard.Check("a", "0000", T0.AddSeconds(i)));
        Assert.Equal(PairingGuard.Outcome.TooManyMisses, guard.Check("a", "0000", T0.AddSeconds(5)));
        Assert.Null(guard.Pending);

        Assert.Equal(RemoconPairingText.LockedOut, guard.Begin("b", "5678", T0.AddSeconds(6)));
        // The lockout runs from the last miss at 5 seconds, so Begin succeeds again at 5 seconds
        // plus Lockout.
        Assert.Null(guard.Begin("b", "5678", T0.AddSeconds(5) + RemoconPairingText.Lockout));
    }

    [Fact]
    public void ErrorTextsMatchThePhoneTexts()
    {
        Assert.Equal(RemoconPairingText.Wrong, PairingGuard.ErrorText(PairingGuard.Outcome.Wrong));
        Assert.Equal(RemoconPairingText.Expired, PairingGuard.ErrorText(PairingGuard.Outcome.Expired));
        Assert.Equal(RemoconPairingText.TooManyMisses, PairingGuard.ErrorText(PairingGuard.Outcome.TooManyMisses));
        // Accepted produces no error text.
        Assert.Null(PairingGuard.ErrorText(PairingGuard.Outcome.Accepted));
    }
}
