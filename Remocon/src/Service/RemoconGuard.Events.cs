namespace Remocon.Service;

internal static partial class RemoconGuard
{
    /// <summary>名前の付いた印を作る。手で戻す形で、まだ立てない</summary>
    private static EventWaitHandle CreateEvent(string name) =>
        new(false, EventResetMode.ManualReset, name);
}
