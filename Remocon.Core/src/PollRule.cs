using System.Diagnostics;

namespace Remocon.Core;

/// <summary>
/// 通知で届かない値を、決まった間だけ読み直す
/// </summary>
public static class PollRule
{
    /// <summary>
    /// <paramref name="expected"/> が読めるか、<paramref name="timeout"/> がたつか、
    /// <paramref name="token"/> が要求されるまで <paramref name="read"/> を <paramref name="interval"/> 毎に呼ぶ。
    /// 読みが失敗（null）するときは、次の読みへ行く。
    /// </summary>
    public static async Task<bool> UntilAsync(
        Func<bool?> read, bool expected, TimeSpan timeout, TimeSpan interval,
        CancellationToken token = default)
    {
        var start = Stopwatch.StartNew();
        while (true)
        {
            // read is always called at least once, even with a zero timeout or an already
            // cancelled token. A null read never equals expected.
            if (read() == expected) return true;
            if (start.Elapsed >= timeout || token.IsCancellationRequested) return false;
            // This delay ignores the token, so a cancel is seen only after the current interval
            // ends.
            await Task.Delay(interval, CancellationToken.None);
        }
    }
}
