/*
 * Keeps the connections that hold off a cut, one entry per connection compared by reference, with
 * the newest entry last as the owner. Block adds entries, while Release and ExpireStale remove
 * them and report whether the list became empty, which tells the caller that nothing blocks any
 * more.
 */
namespace Remocon.Core;

/// <summary>切るのを止めている接続の一覧</summary>
/// <remarks>
/// 同じ接続は1つだけ持ち、いちばん新しいものを持ち主とする。
/// <see cref="StaleAfter"/> より古いものは <see cref="ExpireStale"/> で捨てる。
/// </remarks>
public sealed class BlockerList
{
    /// <summary>この時間より古い止めは捨てる</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    private readonly List<(object Connection, TimeSpan Since)> blockers = new();

    public int Count => blockers.Count;

    /// <summary>いちばん新しく止めた接続（なければ null）</summary>
    public object? Owner => blockers.Count > 0 ? blockers[^1].Connection : null;

    public void Block(object connection, TimeSpan now)
    {
        // Removing first keeps one entry per connection, so blocking again moves that connection
        // to the end with a fresh time and makes it the owner.
        blockers.RemoveAll(b => ReferenceEquals(b.Connection, connection));
        blockers.Add((connection, now));
    }

    /// <summary>
    /// <paramref name="connection"/> の止めを外す。
    /// 外したときは (true, 空になったか)、持っていなかったときは (false, 空か)
    /// </summary>
    public (bool released, bool nowEmpty) Release(object connection)
    {
        var removed = blockers.RemoveAll(b => ReferenceEquals(b.Connection, connection));
        // A connection that holds no entry still gets the current emptiness, so the caller can act
        // on it either way.
        if (removed == 0) return (false, blockers.Count == 0);
        return (true, blockers.Count == 0);
    }

    /// <summary>古い止めを捨て、それで空になったら true</summary>
    public bool ExpireStale(TimeSpan now)
    {
        if (blockers.Count == 0) return false;
        // True only when this call removed something and left the list empty, so a list that was
        // already empty reports false and not a second emptying.
        return blockers.RemoveAll(b => now - b.Since > StaleAfter) > 0 && blockers.Count == 0;
    }

    public void Clear()
    {
        blockers.Clear();
    }
}
