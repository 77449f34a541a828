/*
 * Fixed Japanese texts shown to the phone during pairing, plus the lockout length.
 */
namespace Remocon.Core;

/// <summary>登録のときに客に出す文</summary>
public static class RemoconPairingText
{
    public const string Expired = "登録の時間が過ぎました。もう一度やりなおしてください";
    public const string TooManyMisses = "番号が5回ちがったので、登録をやめました";
    /// <summary>
    /// LockedOut and Canceled spell out two minutes by hand, so they must change together with this
    /// value.
    /// </summary>
    public static readonly TimeSpan Lockout = TimeSpan.FromSeconds(120);
    public const string LockedOut = "番号が5回ちがったので、2分たってからやりなおしてください";
    public const string OtherClient = "ほかの iPhone が登録しています。少したってからやりなおしてください";
    public const string Wrong = "番号がちがいます";
    public const string Canceled = "パソコンで登録をやめました。2分たってからもう一度番号を出します";
    public const string NotInFront = "このパソコンは、いま別のユーザーが使っています。切り替えてからやりなおしてください";
    public const string Unavailable = "登録を読み込めませんでした。少したってからやりなおしてください";
}
