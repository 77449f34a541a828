/*
 * Tracks and switches the Bluetooth radio through Windows.Devices.Radios. It keeps IsPoweredOn
 * current from three sources: a 2-second timer, the radio's StateChanged event, and a burst of
 * refreshes after each state command. RefreshAsync is the common path. It finds the radio through
 * one shared search, reads its state, drops the radio when a read fails (or now and then while it
 * reads Disabled), asks BluetoothCutRule what cut record to save, and raises Changed only on a
 * change. PowerOffAsync records the state before the cut and stamps the cut time, and its cutting
 * flag keeps refreshes from overwriting that record during the cut.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Threading;
using Remocon.Core;
using Remocon.Storage;
using Windows.Devices.Radios;

namespace Remocon.Power;

// ブルートゥースを切る・見る。
// Windows.Devices.Radios が電波を切り替える。
internal sealed class BluetoothController
{
    // 電波を切ったあと、オフと読めるまで待つ長さの上限。
    private static readonly TimeSpan PowerOffTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Step used by the PowerOffAsync wait loop and by ConfirmOnAsync between refreshes.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// While the radio reads Disabled, it is dropped and searched again at most once per this
    /// interval, so with the 2-second timer that is about one tick in fifteen.
    /// </summary>
    private static readonly TimeSpan DisabledResearchInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Captured at construction, so the timer and every queued refresh run on the thread that
    /// created this object.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer timer;

    /// <summary>
    /// Cached radio, null until found or after Forget; StateChanged is subscribed while a search
    /// has set it.
    /// </summary>
    private Radio? radio;
    /// <summary>
    /// Set after the first access request, so a refusal is logged only on the first search.
    /// </summary>
    private bool accessRequested;

    // 切っている最中。このあいだに見えた off は記録に書かない。
    private bool cutting;

    // 最後に切る命令を出した時刻。
    private DateTime? cutIssuedAt;

    // 切る命令のあとで off を見たか。
    private bool offSeenSinceCut;

    /// <summary>
    /// Time of the last Disabled-driven re-search; cleared whenever a read gives On or Off.
    /// </summary>
    private DateTime? lastDisabledSearch;

    // 探している最中の検索。同時に探すときはこれを待つ。
    private Task<Radio?>? finding;

    /// <summary>
    /// Raised only when the new reading differs from IsPoweredOn, including changes to or from
    /// null.
    /// </summary>
    public event Action<bool?>? Changed;

    public bool? IsPoweredOn { get; private set; }

    public BluetoothController()
    {
        timer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Normal,
            async (_, _) => await RefreshAsync(), dispatcher);
    }

    public async Task StartMonitoringAsync()
    {
        // Refreshing first sets IsPoweredOn and fires Changed before the first 2-second tick.
        await RefreshAsync();
        timer.Start();
    }

    public void StopMonitoring()
    {
        timer.Stop();
        if (radio is not null) radio.StateChanged -= OnRadioStateChanged;
    }

    public async Task<bool?> RefreshAsync()
    {
        SettingsStore.RetryPendingBluetoothCut();
        bool? current = null;

        var radio = await FindRadioAsync();
        if (radio is not null)
        {
            // A failed read drops the radio so the next call searches again; an On or Off read
            // resets the Disabled throttle.
            current = Read(radio, out var failed, out var disabled);
            if (failed)
                Forget();
            else if (!disabled)
                lastDisabledSearch = null;
            else if (lastDisabledSearch is not { } at || DateTime.UtcNow - at >= DisabledResearchInterval)
            {
                lastDisabledSearch = DateTime.UtcNow;
                Forget();
            }
        }

        // Latches true on any Off read after a cut command and stays true until the next
        // PowerOffAsync resets it.
        if (current == false && cutIssuedAt is not null) offSeenSinceCut = true;
        // Null when no cut was ever issued; a cut at 10:00:00 and a refresh at 10:00:03 give 3
        // seconds.
        TimeSpan? sinceCut = cutIssuedAt is { } issuedAt ? DateTime.UtcNow - issuedAt : null;

        // 切っている最中は、記録を変えない。
        if (!cutting && BluetoothCutRule.Observed(current, sinceCut, offSeenSinceCut) is { } cut)
            SettingsStore.SaveBluetoothCut(cut);

        // A null reading, from a missing or unreadable radio, also counts as a change from a known
        // state.
        if (current != IsPoweredOn)
        {
            IsPoweredOn = current;
            Changed?.Invoke(current);
        }

        return current;
    }

    // Bluetooth の部品があり、切り替えを許されているか。まだ探していなければ null。
    public bool? IsAvailable { get; private set; }

    /// <summary>
    /// Returns true once the Off command is accepted, even if the radio still reads On after the
    /// wait; false when no radio is found or the command is refused.
    /// </summary>
    public async Task<bool> PowerOffAsync(CancellationToken token = default)
    {
        var radio = await FindRadioAsync();
        if (radio is null) return false;

        // ここから先に見えた off は自分のしわざなので、記録には書かない。
        cutting = true;
        try
        {
            // 切る前の状態を記録する。
            if (BluetoothCutRule.BeforeCut(Read(radio, out _, out _)) is { } before)
                SettingsStore.SaveBluetoothCut(before);

            cutIssuedAt = DateTime.UtcNow;
            offSeenSinceCut = false;

            if (!await SetStateAsync(radio, RadioState.Off, "切れませんでした")) return false;

            // オンのままの間は、PowerOffTimeout まで待つ。
            var start = DateTime.UtcNow;
            // Waits at most 5 s in 250 ms steps, about 20 checks; the delay itself ignores the
            // token, so a cancel takes effect at the next check and the method still returns true.
            while (radio.State == RadioState.On &&
                   DateTime.UtcNow - start < PowerOffTimeout &&
                   !token.IsCancellationRequested)
                await Task.Delay(PollInterval, CancellationToken.None);

            return true;
        }
        finally
        {
            cutting = false;
        }
    }

    // オンと読めるまで、timeout まで読み直す。
    public async Task<bool> ConfirmOnAsync(TimeSpan timeout)
    {
        // A Stopwatch measures the timeout, so wall-clock changes do not shorten or stretch it.
        var start = System.Diagnostics.Stopwatch.StartNew();
        for (;;)
        {
            // Each attempt is a full RefreshAsync, so IsPoweredOn and Changed follow along, and
            // even a zero timeout gets one attempt.
            if (await RefreshAsync() == true) return true;
            if (start.Elapsed >= timeout) return false;
            await Task.Delay(PollInterval, CancellationToken.None);
        }
    }

    public async Task<bool> PowerOnAsync()
    {
        var radio = await FindRadioAsync();
        if (radio is null) return false;
        // Does not wait for the radio to read On; ConfirmOnAsync does that.
        return await SetStateAsync(radio, RadioState.On, "入れられませんでした");
    }

    // bool を返し、うまくいかなかったときは failure で理由を書く。
    private async Task<bool> SetStateAsync(Radio r, RadioState state, string failure)
    {
        try
        {
            var status = await r.SetStateAsync(state);

            if (status == RadioAccessStatus.Allowed) return true;

            Log.Write($"Bluetooth を{failure}: {status}");
            // A refused or failed command drops the radio, so the next call searches and requests
            // access again.
            Forget();
            return false;
        }
        catch (Exception exception)
        {
            Log.Write($"Bluetooth を{failure}: {exception.GetType().Name}: {exception.Message}");
            Forget();
            return false;
        }
        finally
        {
            // 命令のあとも OS の状態は遅れて変わるので、何回か読み直す。
            ScheduleRefreshes();
        }
    }

    // true=on / false=off / null=読めない・使えない。
    // failed=読めなかった。disabled=部品が止められている。
    private static bool? Read(Radio r, out bool failed, out bool disabled)
    {
        failed = false;
        disabled = false;

        try
        {
            // Reading State can throw once the radio object is unusable; only these three
            // exception types become a failed read, and others reach the caller.
            switch (r.State)
            {
                case RadioState.On:
                    return true;
                case RadioState.Off:
                    return false;
                case RadioState.Disabled:
                    disabled = true;
                    return null;
                // Any other state value counts as a failed read.
                default:
                    failed = true;
                    return null;
            }
        }
        catch (Exception exception) when (exception is COMException or ObjectDisposedException
                                              or InvalidOperationException)
        {
            failed = true;
            return null;
        }
    }

    // つかんでいる電波を手放し、次は探し直す。
    private void Forget()
    {
        if (radio is null) return;
        radio.StateChanged -= OnRadioStateChanged;
        radio = null;
    }

    // 同時に探さないよう、探しを1つにまとめる。重なった呼び出しは同じ探しを待つ。
    private async Task<Radio?> FindRadioAsync()
    {
        if (radio is not null) return radio;

        // Callers arriving during a search await the same task instead of starting a second one.
        if (finding is { } inFlight) return await inFlight;

        var search = SearchRadioAsync();
        finding = search;
        try { return await search; }
        finally 
        { 
            // Clears the slot only if it still holds this search.
            if (ReferenceEquals(finding, search)) finding = null; 
        }
    }

    private async Task<Radio?> SearchRadioAsync()
    {
        try
        {
            // Access is requested on every search, not only the first.
            var access = await Radio.RequestAccessAsync();

            // 許可が下りなかったことは、最初の1回だけ書く。
            if (access != RadioAccessStatus.Allowed && !accessRequested)
                Log.Write($"電波の切り替えの許可: {access}");

            accessRequested = true;

            var radios = await Radio.GetRadiosAsync();
            // Only the first Bluetooth radio is used; it is kept and subscribed even when access
            // is not Allowed, in which case IsAvailable is false.
            radio = radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
            if (radio is not null) radio.StateChanged += OnRadioStateChanged;

            var available = radio is not null && access == RadioAccessStatus.Allowed;

            // Logs only on a transition, including the first search, when IsAvailable is still
            // null.
            if (IsAvailable != available)
                Log.Write(available
                    ? "Bluetooth の部品が見つかりました"
                    : "Bluetooth の部品が無い・使えません");

            IsAvailable = available;
        }
        catch (Exception exception)
        {
            Log.Write($"Bluetooth の電波を探せません: {exception.Message}");
            radio = null;
            IsAvailable = false;
        }

        return radio;
    }

    private void OnRadioStateChanged(Radio sender, object args)
    {
        // The event may arrive off the dispatcher thread, so the refresh is queued onto the
        // dispatcher.
        _ = dispatcher.InvokeAsync(() => RefreshAsync());
    }

    private void ScheduleRefreshes()
    {
        // Queues four refreshes at about 0.5, 1.5, 3 and 5 s; each delay counts from when its
        // dispatcher item starts.
        foreach (var delay in new double[] { 0.5, 1.5, 3, 5 })
        {
            _ = dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(delay));
                await RefreshAsync();
            });
        }
    }
}
