/*
 * Tracks one pending pairing (client, code and an expiry two minutes after Begin) and counts wrong
 * codes over a sliding two-minute span. Begin refuses while locked out or while another client's
 * pairing is still live. Check ends the pairing on expiry, on success or on the fifth miss, and
 * that miss starts a lockout whose length comes from RemoconPairingText.Lockout. Every call takes
 * the current UTC time from the caller.
 */
namespace Remocon.Core;

/// <summary>「4桁の番号を打つ」の時間と、当て推量を止める数</summary>
public sealed class PairingGuard
{
    /// <summary>番号の有効な時間</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    /// <summary>この回数まちがえたら登録をやめる</summary>
    public const int MaxMisses = 5;

    /// <summary>番号を確かめた結果</summary>
    public enum Outcome { Accepted, Wrong, TooManyMisses, Expired, OtherClient }

    /// <summary>登録中の相手・番号・期限（なければ null）</summary>
    public (string ClientID, string Code, DateTime ExpiresUtc)? Pending { get; private set; }

    /// <summary>有効な時間の中で、まちがえた回数</summary>
    public int Misses(DateTime nowUtc)
    {
        // Misses older than Lifetime are dropped on each read; for example, misses at 0:00 and
        // 1:30 read at 2:10 count as one.
        misses.RemoveAll(t => nowUtc - t >= Lifetime);
        return misses.Count;
    }

    private DateTime? lockedUntil;
    /// <summary>
    /// Begin does not clear this, so misses from an earlier pairing still count while within
    /// Lifetime.
    /// </summary>
    private readonly List<DateTime> misses = new();

    /// <summary>登録を始める。始められないときは理由の文を返し、始めたときは null を返す</summary>
    public string? Begin(string clientID, string code, DateTime nowUtc)
    {
        // The lockout is checked before anything else, so no client can start pairing until it
        // ends.
        if (lockedUntil is { } until && nowUtc < until)
            return RemoconPairingText.LockedOut;
        lockedUntil = null;
        // The same client may begin again, which replaces its code and expiry; an expired pairing
        // of another client is overwritten.
        if (Pending is { } pending && pending.ClientID != clientID && nowUtc < pending.ExpiresUtc)
            return RemoconPairingText.OtherClient;
        Pending = (clientID, code, nowUtc + Lifetime);
        return null;
    }

    /// <summary>登録を閉じる</summary>
    public void Close() { Pending = null; }

    /// <summary>登録中でないか、期限が過ぎたか</summary>
    public bool IsExpired(DateTime nowUtc) =>
        Pending is not { } pending || nowUtc >= pending.ExpiresUtc;

    /// <summary>期限の中で、相手と番号が合っているか</summary>
    public bool Matches(string clientID, string code, DateTime nowUtc) =>
        Pending is { } pending
        && nowUtc < pending.ExpiresUtc
        && pending.ClientID == clientID
        && pending.Code == code;

    /// <summary>番号を確かめる（期限切れ / ほかの相手 / まちがい / まちがいが多すぎ / 登録できた）</summary>
    public Outcome Check(string clientID, string code, DateTime nowUtc)
    {
        // An expired pairing is cleared here, so later calls also see Expired.
        if (Pending is not { } pending || nowUtc >= pending.ExpiresUtc)
        {
            Pending = null;
            return Outcome.Expired;
        }
        // A different client leaves the pairing and the miss count untouched.
        if (clientID != pending.ClientID)
            return Outcome.OtherClient;
        if (code != pending.Code)
        {
            misses.Add(nowUtc);
            // The fifth wrong code within Lifetime drops the pairing, resets the count and starts
            // the lockout.
            if (Misses(nowUtc) >= MaxMisses)
            {
                Pending = null;
                misses.Clear();
                lockedUntil = nowUtc + RemoconPairingText.Lockout;
                return Outcome.TooManyMisses;
            }
            return Outcome.Wrong;
        }
        // Success ends the pairing and forgets earlier misses.
        Pending = null;
        misses.Clear();
        return Outcome.Accepted;
    }

    /// <summary>結果ごとに見せる文（登録できたときは null）</summary>
    public static string? ErrorText(Outcome outcome) => outcome switch
    {
        Outcome.Expired      => RemoconPairingText.Expired,
        Outcome.TooManyMisses => RemoconPairingText.TooManyMisses,
        Outcome.Wrong        => RemoconPairingText.Wrong,
        Outcome.OtherClient  => RemoconPairingText.OtherClient,
        _                    => null,
    };
}
