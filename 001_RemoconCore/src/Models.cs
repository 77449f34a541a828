namespace Remocon.Core;

/// <summary>1日の中の開始と終了</summary>
public record struct LockWindow(int Start, int End);

/// <summary>曜日ごとの枠。枠の無い日は null</summary>
public sealed record LockSchedule(IReadOnlyList<LockWindow?> Days)
{
    /// <summary>曜日ごとの枠が1つも無ければ、登録していないのと同じにする</summary>
    public bool IsEmpty => Days.All(d => d is null);
}

/// <summary>
/// Fields added to the state later. When all of them are null the value equals None, and decoding
/// then gives null Extras.
/// </summary>
public sealed record StateExtras(
    bool? PowerOff = null,
    bool? BluetoothAvailable = null,
    long? LockEnd = null,
    int? LockDay = null,
    string? ServerProof = null,
    long? TimerCanceled = null)
{
    /// <summary>付け足しが一つも無い印</summary>
    public static readonly StateExtras None = new();
}

/// <summary>スマホからの指示</summary>
public enum RemoconCommand
{
    /// <summary>
    /// Members travel and are signed by their exact name. Renaming one breaks decoding on the other
    /// side and every proof that covers it.
    /// </summary>
    Timer, Now, On, Off, Enable, Disable, Lock, Unlock, Schedule, Snooze, Resume, CancelTimer,
}

public abstract record ServerMessage
{
    public sealed record State(
        bool? BluetoothOn,
        bool? DisplayOn,
        bool? Locked,
        LockSchedule? Schedule,
        long? Timer,
        string? Platform,
        string? HostID,
        string? Name,
        StateExtras? Extras
    ) : ServerMessage;

    /// <summary>
    /// When Sealed is set, Token is not sent, and decoding gives an empty Token.
    /// </summary>
    public sealed record Paired(
        string Token,
        string Platform,
        string? HostID,
        string? Name,
        string? Sealed
    ) : ServerMessage;

    /// <summary>PairKey は無いこともある</summary>
    public sealed record Hello(
        string Nonce,
        string HostID,
        string Name,
        string Platform,
        string? PairKey
    ) : ServerMessage;

    public sealed record Error(
        string Message,
        string? HostID,
        string? Name
    ) : ServerMessage;
}

/// <summary>クライアントからパソコンへ。Token は一度も送らない</summary>
public sealed record ClientMessage(
    RemoconCommand Command,
    LockSchedule? Schedule,
    long? Timer,
    string? ClientID,
    string? ClientName,
    string? Code,
    int Version,
    string? Proof,
    int? Seq,
    string? Challenge,
    string? ClientKey,
    string? Sealed
);
