namespace Remocon.Core;

/// <summary>
/// ディスプレイの電気の状態の読み方
/// </summary>
/// <remarks>
/// 読めるときは届いた値をそのまま使い、読めないときは電源が切れていなければ入っているとみなす。
/// </remarks>
public static class DisplayStateRule
{
    /// <summary>いま、ディスプレイの電気が入っているか（<paramref name="unreadable"/>: 読めない）</summary>
    public static bool? DisplayOn(bool? notified, bool unreadable, bool powerOff) =>
        !unreadable ? notified : !powerOff;
}
