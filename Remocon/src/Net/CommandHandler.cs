using System.Windows.Threading;
using Remocon.Core;
using Remocon.Power;
using Remocon.Service;
using Remocon.Storage;

namespace Remocon.Net;

/// <summary>
/// iPhone の指示を一つずつ（<see cref="SerialQueue"/>）行う。何かを変えた指示は null を返して
/// <see cref="StateChanged"/> を知らせ、アプリが新しい状態を配る。予約と強制オフの枠は毎秒見る。
/// </summary>
internal sealed class CommandHandler
{
    private readonly PairingController pairing;
    private readonly BluetoothController bluetooth;
    private readonly DisplayController display;
    private readonly OutputMute mute;
    private readonly InputPipeClient input;
    private readonly SerialQueue queue = new();
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer ticker;

    private LockSchedule schedule = LockSchedule.Empty;
    private long? timer;
    // Lock で押さえているか。Unlock まで POWER をオフのままにする。
    private bool lockHeld;
    // Snooze で外した枠の終わり（Unix 秒）。その枠が終われば消える。
    private long? snoozedUntil;
    private bool ticking;
    private bool lastLocked;
    private (long UntilUnix, int Day)? lastWindow;

    /// <summary>状態が変わった（指示・予約・枠・Bluetooth・画面）</summary>
    public event Action? StateChanged;

    public CommandHandler(PairingController pairing, BluetoothController bluetooth, DisplayController display,
        OutputMute mute, InputPipeClient input)
    {
        this.pairing = pairing;
        this.bluetooth = bluetooth;
        this.display = display;
        this.mute = mute;
        this.input = input;
        ticker = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        ticker.Tick += (_, _) => Tick();
    }

    /// <summary>残った状態を読み、POWER オフの続きをやり直し、毎秒の見回りを始める</summary>
    public void Start()
    {
        schedule = SettingsStore.LoadSchedule();
        timer = SettingsStore.LoadTimer();
        if (TimerRule.IsStale(timer, Now()))
        {
            Log.Write("過ぎてしまった予約を捨てました");
            SaveTimer(null);
        }
        bluetooth.Changed += _ => StateChanged?.Invoke();
        display.Changed += () => StateChanged?.Invoke();
        if (SettingsStore.LoadPowerOff()) _ = Enqueue(async () => { await PowerOffAsync(); return null; });
        ticker.Start();
    }

    /// <summary>終わるとき。音・Bluetooth（切っていたら）・入力を戻し、POWER オフの印は残す</summary>
    public Task StopAsync()
    {
        ticker.Stop();
        return Enqueue(async () =>
        {
            mute.Unmute();
            await BluetoothBackAsync();
            await input.UnblockAsync();
            return null;
        });
    }

    public Task<ServerMessage?> HandleAsync(ClientMessage message) => Enqueue(() => RunAsync(message));

    public Task<ServerMessage> CurrentStateAsync() =>
        dispatcher.InvokeAsync(() => queue.Enqueue(() => Task.FromResult<ServerMessage>(State()))).Task.Unwrap();

    /// <summary>仕事は Dispatcher の上で、一つずつ行う</summary>
    private Task<ServerMessage?> Enqueue(Func<Task<ServerMessage?>> work) =>
        dispatcher.InvokeAsync(() => queue.Enqueue(work)).Task.Unwrap();

    private async Task<ServerMessage?> RunAsync(ClientMessage m)
    {
        switch (m.Command)
        {
            case RemoconCommand.Now:
                return State();
            case RemoconCommand.Pair:
                return pairing.Pair(m);
            case RemoconCommand.Unpair:
                if (m.ClientID is { } clientID) pairing.Unpair(clientID);
                return null;
            case RemoconCommand.Off:
                await PowerOffAsync();
                break;
            case RemoconCommand.On:
                if (Locked(ActiveWindow())) return State();
                await PowerOnAsync();
                break;
            case RemoconCommand.Enable:
                await bluetooth.PowerOnAsync();
                break;
            case RemoconCommand.Disable:
                await bluetooth.PowerOffAsync();
                break;
            case RemoconCommand.Timer:
                SaveTimer(m.Timer);
                SettingsStore.SaveTimerCanceled(null);
                break;
            case RemoconCommand.CancelTimer:
                SaveTimer(null);
                SettingsStore.SaveTimerCanceled(Now());
                break;
            case RemoconCommand.Schedule:
                if (m.Schedule is not { HasInvalidWindow: false } given)
                    return new ServerMessage.Error("強制オフの時間が正しくありません");
                schedule = given;
                SettingsStore.SaveSchedule(given);
                break;
            case RemoconCommand.Lock:
                lockHeld = true;
                break;
            case RemoconCommand.Unlock:
                lockHeld = false;
                break;
            case RemoconCommand.Snooze:
                snoozedUntil = ActiveWindow()?.UntilUnix;
                break;
            case RemoconCommand.Resume:
                snoozedUntil = null;
                break;
        }
        // Lock, Resume and a new schedule can start holding POWER off at once.
        await KeepLockedAsync();
        StateChanged?.Invoke();
        return null;
    }

    private async Task PowerOffAsync()
    {
        SettingsStore.SavePowerOff(true);
        await input.BlockAsync();
        mute.Mute();
        await bluetooth.PowerOffAsync();
        display.TurnOff();
    }

    private async Task PowerOnAsync()
    {
        SettingsStore.SavePowerOff(false);
        display.TurnOn();
        await input.UnblockAsync();
        mute.Unmute();
        await BluetoothBackAsync();
    }

    private async Task BluetoothBackAsync()
    {
        if (SettingsStore.LoadBluetoothCut() && await bluetooth.PowerOnAsync())
            await bluetooth.ConfirmOnAsync(BluetoothOnRule.ConfirmTimeout);
    }

    /// <summary>毎秒の見回り。前の見回りが終わっていなければ飛ばす</summary>
    private void Tick()
    {
        if (ticking) return;
        ticking = true;
        _ = Enqueue(async () =>
        {
            try { await CheckAsync(); }
            finally { ticking = false; }
            return null;
        });
    }

    private async Task CheckAsync()
    {
        var changed = false;
        if (TimerRule.IsDue(timer, Now()))
        {
            Log.Write("予約の時間になったので、POWER をオフにします");
            SaveTimer(null);
            await PowerOffAsync();
            changed = true;
        }
        var window = ActiveWindow();
        // The snooze lasts only as long as the window it lifted.
        if (snoozedUntil is { } until && window?.UntilUnix != until) snoozedUntil = null;
        changed |= await KeepLockedAsync();
        var locked = Locked(window);
        changed |= locked != lastLocked || window != lastWindow;
        lastLocked = locked;
        lastWindow = window;
        if (changed) StateChanged?.Invoke();
    }

    /// <summary>ロック中なら POWER をオフに保つ。オフにしたら true</summary>
    private async Task<bool> KeepLockedAsync()
    {
        if (!Locked(ActiveWindow()) || SettingsStore.LoadPowerOff()) return false;
        await PowerOffAsync();
        return true;
    }

    private (long UntilUnix, int Day)? ActiveWindow() => schedule.ActiveWindowInfo(DateTime.Now, TimeZoneInfo.Local);

    /// <summary>Lock で押さえているか、いまの枠を Snooze で外していないか</summary>
    private bool Locked((long UntilUnix, int Day)? window) =>
        lockHeld || (window is { } w && w.UntilUnix != snoozedUntil);

    private void SaveTimer(long? fireAt)
    {
        timer = fireAt;
        SettingsStore.SaveTimer(fireAt);
    }

    private static long Now() => TimerRule.NowUnixSeconds(DateTimeOffset.UtcNow);

    private ServerMessage.State State()
    {
        var window = ActiveWindow();
        return new ServerMessage.State(bluetooth.IsPoweredOn, display.IsOn, Locked(window), schedule, timer,
            RemoconProtocol.Platform, HostIdentity.ID, HostIdentity.DisplayName,
            new StateExtras(SettingsStore.LoadPowerOff(), BluetoothAvailable: bluetooth.IsAvailable,
                LockEnd: window?.UntilUnix, LockDay: window?.Day, TimerCanceled: SettingsStore.LoadTimerCanceled()));
    }
}
