/*
 * Tests three service helpers. BlockerList tracks owners holding input blocked, each with the time
 * it last blocked. Release reports whether that owner was held and whether the list is now empty,
 * and ExpireStale drops holders silent for longer than StaleAfter. BluetoothCutRule decides
 * whether to restore, wait or do nothing about a radio that was cut, and SerialQueue runs jobs one
 * after another.
 */
using Remocon.Core;

namespace Remocon.Core.Tests;

/// <summary>入力を止める持ち主の一覧、Bluetooth の切断の判断、順に並ぶ仕事</summary>
public class ServiceRuleTests
{
    [Fact]
    public void DevicesComeBackOnlyWhenTheLastHolderLetsGo()
    {
        var list = new BlockerList();
        object a = new(), b = new();
        list.Block(a, TimeSpan.Zero);
        list.Block(b, TimeSpan.FromSeconds(1));
        // The owner is the latest holder, b.
        Assert.Same(b, list.Owner);
        // Release returns (was held, now empty). Releasing a leaves b holding, releasing b empties
        // the list, and a second release of a finds nothing.
        Assert.Equal((true, false), list.Release(a));
        Assert.Equal((true, true), list.Release(b));
        Assert.Equal((false, true), list.Release(a));
    }

    [Fact]
    public void SilentHoldersExpireAfterThirtySeconds()
    {
        var list = new BlockerList();
        object a = new(), b = new();
        list.Block(a, TimeSpan.Zero);
        list.Block(b, TimeSpan.FromSeconds(10));
        // At exactly 30 seconds a is not yet stale. At 31 seconds a is dropped while b, blocked at
        // 10 seconds, stays, so the result is false until the list empties.
        Assert.False(list.ExpireStale(BlockerList.StaleAfter));
        Assert.False(list.ExpireStale(BlockerList.StaleAfter + TimeSpan.FromSeconds(1)));
        Assert.Equal(1, list.Count);
        // Blocking b again moves its time to 35 seconds, so it survives at 60 and is gone at 66,
        // past 35 + 30, when the call returns true.
        list.Block(b, TimeSpan.FromSeconds(35));
        Assert.False(list.ExpireStale(TimeSpan.FromSeconds(60)));
        Assert.True(list.ExpireStale(TimeSpan.FromSeconds(66)));
    }

    [Fact]
    public void GuardRestoresBluetoothOnlyWhenItWasCutAndReadsOff()
    {
        // The second argument is the radio's reading. Off after a cut gives Restore, on gives Wait
        // until GuardWait has passed, and an unknown reading gives Nothing.
        Assert.Equal(BluetoothCutRule.GuardAction.Nothing, BluetoothCutRule.Decide(false, false, TimeSpan.Zero));
        Assert.Equal(BluetoothCutRule.GuardAction.Restore, BluetoothCutRule.Decide(true, false, TimeSpan.Zero));
        Assert.Equal(BluetoothCutRule.GuardAction.Wait, BluetoothCutRule.Decide(true, true, TimeSpan.FromSeconds(5)));
        Assert.Equal(BluetoothCutRule.GuardAction.Nothing, BluetoothCutRule.Decide(true, true, BluetoothCutRule.GuardWait));
        Assert.Equal(BluetoothCutRule.GuardAction.Nothing, BluetoothCutRule.Decide(true, null, TimeSpan.Zero));
    }

    [Fact]
    public void RadioSeenOnClearsTheCutMarkOnlyPastTheGrace()
    {
        // A radio seen on one second after the cut clears the mark, returning false, only if off
        // was seen since the cut. With no cut time it clears at once, and a radio seen off returns
        // null.
        Assert.Null(BluetoothCutRule.Observed(true, TimeSpan.FromSeconds(1), offSeenSinceCut: false));
        Assert.Equal(false, BluetoothCutRule.Observed(true, TimeSpan.FromSeconds(1), offSeenSinceCut: true));
        Assert.Equal(false, BluetoothCutRule.Observed(true, null, false));
        Assert.Null(BluetoothCutRule.Observed(false, null, false));
        // BeforeCut gives true when the radio was on and null otherwise.
        Assert.Equal(true, BluetoothCutRule.BeforeCut(true));
        Assert.Null(BluetoothCutRule.BeforeCut(false));
    }

    [Fact]
    public async Task QueueKeepsOrderAfterAFailure()
    {
        var queue = new SerialQueue();
        var order = new List<int>();
        var gate = new TaskCompletionSource();
        // The first job waits on gate and then throws; the second is queued behind it.
        var first = queue.Enqueue<int>(async () => { await gate.Task; order.Add(1); throw new InvalidOperationException(); });
        var second = queue.Enqueue(() => { order.Add(2); return Task.FromResult(2); });
        // Nothing has run yet, so the second job has not started while the first is still waiting.
        Assert.Empty(order);
        gate.SetResult();

        await Assert.ThrowsAsync<InvalidOperationException>(() => first);
        // The first job's exception reaches only its own task; the second job still runs after it
        // and returns 2.
        Assert.Equal(2, await second);
        Assert.Equal([1, 2], order);
    }
}
