/*
 * Tests RemoconRelay rules: how long to wait before reconnecting after each kind of failure, when
 * a 429 reply means the daily limit, which commands may pass through the relay, and the URI the PC
 * connects with.
 */
using Remocon.Core;

namespace Remocon.Core.Tests;

/// <summary>中継のつなぎ直しの待ちと、外から通す指示</summary>
public class RelayTests
{
    /// <summary>
    /// This time is 30 minutes before the Tokyo midnight that NextReset returns below.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 14, 30, 0, TimeSpan.Zero); // 23:30 JST

    [Fact]
    public void RetryDelaysFollowTheFailureKind()
    {
        // Unreachable waits 10 seconds at failure count 0 and 60 at count 4. Rejected waits 15
        // minutes at count 3 and one hour at count 99. ShortLimit and Replaced use their fixed
        // delays whatever the count.
        Assert.Equal(TimeSpan.FromSeconds(10), RemoconRelay.RetryDelay(RemoconRelay.Failure.Unreachable, 0, null, Now));
        Assert.Equal(TimeSpan.FromSeconds(60), RemoconRelay.RetryDelay(RemoconRelay.Failure.Unreachable, 4, null, Now));
        Assert.Equal(TimeSpan.FromMinutes(15), RemoconRelay.RetryDelay(RemoconRelay.Failure.Rejected, 3, null, Now));
        Assert.Equal(TimeSpan.FromHours(1), RemoconRelay.RetryDelay(RemoconRelay.Failure.Rejected, 99, null, Now));
        Assert.Equal(RemoconRelay.ShortLimitRetry, RemoconRelay.RetryDelay(RemoconRelay.Failure.ShortLimit, 3, null, Now));
        Assert.Equal(RemoconRelay.ReplacedDelay, RemoconRelay.RetryDelay(RemoconRelay.Failure.Replaced, 0, null, Now));
    }

    [Fact]
    public void DailyLimitWaitsForRetryAfterOrTheTokyoMidnight()
    {
        // A padded numeric value is trimmed and read as seconds. A non-numeric value falls back to
        // the time until Tokyo midnight, 30 minutes away, which comes out as 31 minutes.
        Assert.Equal(TimeSpan.FromSeconds(120), RemoconRelay.RetryDelay(RemoconRelay.Failure.DailyLimit, 0, " 120 ", Now));
        Assert.Equal(TimeSpan.FromMinutes(31), RemoconRelay.RetryDelay(RemoconRelay.Failure.DailyLimit, 0, "Wed, 21 Oct", Now));
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 0, 0, 0, RemoconRelay.JstOffset), RemoconRelay.NextReset(Now));
    }

    [Fact]
    public void OnlyA429WithTheDailyHeaderIsTheDailyLimit()
    {
        // The header value still counts with padding and capital letters. A 403 with the header,
        // or a 429 without it, does not count as the daily limit.
        var daily = new[] { new KeyValuePair<string, IEnumerable<string>>("x-remocon-limit", [" Daily "]) };
        Assert.True(RemoconRelay.IsDailyLimit(429, daily));
        Assert.False(RemoconRelay.IsDailyLimit(429, []));
        Assert.False(RemoconRelay.IsDailyLimit(403, daily));
    }

    [Fact]
    public void PairingNeverPassesTheRelay()
    {
        Assert.True(RemoconRelay.IsAllowed(RemoconCommand.Off));
        Assert.True(RemoconRelay.IsAllowed(RemoconCommand.CancelTimer));
        // Pair and Unpair are refused through the relay, while Off and CancelTimer pass.
        Assert.False(RemoconRelay.IsAllowed(RemoconCommand.Pair));
        Assert.False(RemoconRelay.IsAllowed(RemoconCommand.Unpair));
    }

    [Fact]
    public void RelayGetsOnlyTheTokenHash()
    {
        // The query carries the URL-encoded client ID and Key("token") instead of the token
        // itself.
        var uri = RemoconRelay.PcUri("id 1", "PC", "token");
        Assert.DoesNotContain("=token", uri.Query);
        Assert.Contains("key=" + RemoconRelay.Key("token"), uri.Query);
        Assert.Contains("client=id%201", uri.Query);
    }
}
