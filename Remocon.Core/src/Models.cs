/*
 * Shared data types: optional extra state fields that are left null when absent, and the commands
 * a phone can send.
 */
namespace Remocon.Core;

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
    Timer, Now, On, Off, Enable, Disable, Lock, Unlock, Schedule, Snooze, Resume, CancelTimer, Pair, Unpair,
}
