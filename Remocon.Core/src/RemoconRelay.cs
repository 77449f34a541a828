using System.Security.Cryptography;
using System.Text;

namespace Remocon.Core;

public static class RemoconRelay
{
    public const string Host = "remocon-relay.example";
    public const string LimitHeader = "X-Remocon-Limit";
    // 上限は「daily」と「short」に分かれる。daily=日本標準時0:00まで待つ、
    // short=短いクールダウン。
    public static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);
    public static readonly TimeSpan ShortLimitRetry = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromSeconds(10),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
    ];
    public static readonly TimeSpan UnreachableMaxDelay = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ReplacedDelay = TimeSpan.FromHours(1);
    public static readonly TimeSpan StableAfter = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan AddressChangeDelay = TimeSpan.FromSeconds(2);

    public enum Failure
    {
        Unreachable,
        Rejected,
        DailyLimit,
        ShortLimit,
        Replaced,
    }

    /// <summary>
    /// Depends on enum declaration order: only commands declared at or before CancelTimer are
    /// allowed (pairing needs this connection's sealed keys, so it never passes the relay), so
    /// reordering RemoconCommand changes what passes.
    /// </summary>
    public static bool IsAllowed(RemoconCommand command) => command <= RemoconCommand.CancelTimer;

    /// <summary>
    /// The relay receives only the SHA-256 hex of the token, never the token itself.
    /// </summary>
    public static string Key(string token) =>
        System.Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// client and hostName are URI-escaped; the key is hex and needs no escaping.
    /// </summary>
    public static System.Uri PcUri(string client, string hostName, string token) =>
        new(
            $"wss://{Host}/pc?client={System.Uri.EscapeDataString(client)}&host={System.Uri.EscapeDataString(hostName)}&key={Key(token)}"
        );

    /// <summary>
    /// The next daily quota reset — 0:00 Asia/Tokyo.
    /// </summary>
    public static System.DateTimeOffset NextReset(System.DateTimeOffset now)
    {
        // Example: at 23:30 JST this returns the next 0:00 JST, 30 minutes later. At exactly 0:00
        // JST it returns the following midnight, 24 hours later.
        var jst = now.ToOffset(JstOffset);
        var todayStart = new System.DateTimeOffset(jst.Date, JstOffset);
        return todayStart.AddDays(1);
    }

    /// <summary>
    /// True when this 429 carries the daily-limit header rather than being
    /// any other rate limiting.
    /// </summary>
    public static bool IsDailyLimit(
        int status,
        IEnumerable<KeyValuePair<string, IEnumerable<string>>>? headers
    ) =>
        status == 429 &&
        headers != null &&
        headers.Any(h =>
            string.Equals(h.Key, LimitHeader, System.StringComparison.OrdinalIgnoreCase) &&
            h.Value.Any(v =>
                string.Equals(v.Trim(), "daily", System.StringComparison.OrdinalIgnoreCase)
            )
        );

    public static System.TimeSpan RetryDelay(
        Failure failure,
        int failures,
        string? retryAfter,
        System.DateTimeOffset now
    )
    {
        // With 0 failures the wait is 10 s, and 5 or more failures stay at 1 h. Negative counts
        // act as 0.
        var backoffIndex = System.Math.Clamp(failures, 0, Backoff.Length - 1);
        var delay = Backoff[backoffIndex];
        switch (failure)
        {
            case Failure.DailyLimit:
                // No usable Retry-After header — wait for the daily reset
                // (日本標準時0:00).
                if (
                    int.TryParse(
                        retryAfter?.Trim(),
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var retryAfterSeconds
                    )
                )
                {
                    // Retry-After parses only as plain digits, so an HTTP-date or signed value
                    // falls back to the reset wait. A value of 0 becomes 1 second.
                    return TimeSpan.FromSeconds(System.Math.Max(1, retryAfterSeconds));
                }
                return UntilAfterReset(now);
            case Failure.ShortLimit:
                // 短いクールダウン — そんな長く待たない。
                return ShortLimitRetry;
            case Failure.Replaced:
                return ReplacedDelay;
            case Failure.Unreachable:
                // Backoff capped at 60 s: 10 s at 0 failures, then 60 s from 1 on.
                return delay < UnreachableMaxDelay ? delay : UnreachableMaxDelay;
            // Rejected uses the full, uncapped backoff.
            default:
                return delay;
        }
    }

    /// <summary>
    /// How long until just after the next daily quota reset — the "正確なクォータ
    /// リセット時刻待機" (exact quota reset wait). Adds a 1-minute cushion past
    /// 0:00 so the first post-reset attempt does not race the reset itself.
    /// </summary>
    public static System.TimeSpan UntilAfterReset(System.DateTimeOffset now)
    {
        // The cushion means a wait computed at 23:59 JST is two minutes.
        var wait = NextReset(now) - now + System.TimeSpan.FromMinutes(1);
        return wait > System.TimeSpan.FromMinutes(1) ? wait : System.TimeSpan.FromMinutes(1);
    }
}
