namespace Remocon.Core;

/// <summary>見張りが止まったときに、もう一度始めるまでの時間</summary>
/// <remarks>1回目は短く、だんだん長くする。</remarks>
public static class GuardRestartRule
{
    /// <summary>失敗をかさねるほど待つ時間。このかずより失敗が多いときは、いちばん長い時間</summary>
    public static readonly TimeSpan[] Delays =
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(60),
    };

    /// <summary>この時間続けられたら、平気だった（次の失敗を1回目として数える）</summary>
    public static readonly TimeSpan StableAfter = TimeSpan.FromSeconds(60);

    /// <summary>いま失敗が<paramref name="consecutiveFailures"/>のとき、次に待つ時間</summary>
    public static TimeSpan Delay(int consecutiveFailures) =>
        Delays[Math.Clamp(consecutiveFailures - 1, 0, Delays.Length - 1)];

    /// <summary>止まったあと、次の失敗の数（1から数える）</summary>
    /// <remarks><paramref name="ranFor"/>は始めてから止まるまでの時間</remarks>
    public static int NextFailures(int previous, TimeSpan ranFor) =>
        ranFor >= StableAfter ? 1 : previous + 1;
}
