namespace Remocon.Core;

/// <summary>入口が開けなかったときに、もう一度試す時間</summary>
/// <remarks>段を踏んで待つ時間を長くする。</remarks>
public static class ListenRetryRule
{
    /// <summary>試し直すたび、いくつ待つか</summary>
    public static readonly TimeSpan[] Delays =
    {
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(6),
        TimeSpan.FromSeconds(12),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    };

    /// <summary>数えた回数を段に当てて待つ時間</summary>
    public static TimeSpan Delay(int failures) =>
        Delays[Math.Clamp(failures - 1, 0, Delays.Length - 1)];
}
