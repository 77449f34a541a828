/*
 * Turns Bluetooth readings after a cut into decisions: an on reading within 5.5 seconds of the
 * cut, with no off seen yet, is treated as not yet cut, and Decide maps a later reading to
 * restore, wait or nothing.
 */
namespace Remocon.Core;

/// <summary>Bluetooth を切ったあとの確認と、もう一度入れる判断</summary>
public static class BluetoothCutRule
{
    /// <summary>切ったあと、入っていてもまだ切れていないとみなす時間</summary>
    public static readonly TimeSpan CutGrace = TimeSpan.FromSeconds(5.5);

    /// <summary>切ったあとの確認を待つ時間</summary>
    public static readonly TimeSpan GuardWait = TimeSpan.FromSeconds(6);

    /// <summary>確認で下す判断</summary>
    public enum GuardAction { Nothing, Restore, Wait }

    /// <summary>切る前に入っていたときだけ true、ほかは null</summary>
    public static bool? BeforeCut(bool? before) => before == true ? true : null;

    /// <summary>入っているのに、切ったばかりの猶予の中でないときは false。ほかは null。</summary>
    public static bool? Observed(bool? state, TimeSpan? sinceCut, bool offSeenSinceCut) =>
        state == true && !(sinceCut is { } s && s < CutGrace && !offSeenSinceCut) ? false : null;

    /// <summary>
    /// 切ったあとの状態から、もう一度入れるか、待つか、何もしないかを決める。
    /// </summary>
    public static GuardAction Decide(bool cut, bool? now, TimeSpan waited)
    {
        if (!cut) return GuardAction.Nothing;
        // An off reading means Restore; an on reading waits until GuardWait passes, for example
        // waited 4 s gives Wait and 7 s gives Nothing; an unreadable state does nothing.
        return now is not null
            ? (now == false ? GuardAction.Restore : waited < GuardWait ? GuardAction.Wait : GuardAction.Nothing)
            : GuardAction.Nothing;
    }
}
