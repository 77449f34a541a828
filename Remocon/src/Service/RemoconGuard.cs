/*
 * Runs as a separate process that waits for the Remocon process to exit. If Remocon exits without
 * signalling a deliberate shutdown, it undoes output muting and turns Bluetooth back on when the
 * saved record says Bluetooth was cut. Named events under Local\ do the signalling. A marker per
 * guard process id lets others detect a guard, a second marker pairs the parent id with the guard
 * id, and a NoRestore event per parent id lets the parent, through SetNoRestore, ask for no
 * restore. Run creates all three before waiting, so they exist for as long as the guard runs.
 */
using System.Diagnostics;
using System.Threading;
using Remocon.Core;
using Remocon.Power;
using Remocon.Storage;
using Windows.Devices.Radios;

namespace Remocon.Service;

// Remocon.exe が落ちたときに、出している音と切った Bluetooth を戻す。
internal static partial class RemoconGuard
{
    public const string Argument = "guard";

    // Remocon.exe が自分から畳んであいさつだけ済んだときに立てる。
    public static string NoRestoreEventName(int parentProcessId) =>
        $@"Local\com.tortelio.Remocon.NoRestore.{parentProcessId}";

    // この係のいる印。係が立ち上がったときに作る。
    public static string MarkerEventName(int guardProcessId) =>
        $@"Local\com.tortelio.Remocon.Guard.{guardProcessId}";

    // この係が、どの Remocon のものかを示す印。係が立ち上がったときに作る。
    public static string ParentMarkerEventName(int parentProcessId, int guardProcessId) =>
        $@"Local\com.tortelio.Remocon.GuardOf.{parentProcessId}.{guardProcessId}";

    // そのプロセスが係かどうか。
    public static bool IsGuard(int processId) => Exists(MarkerEventName(processId));

    // いまいる係が、今の Remocon のものかどうか。（数値が滑って、知らない係の印を見ないように）
    public static bool IsGuardOf(int parentProcessId, int processId) =>
        Exists(ParentMarkerEventName(parentProcessId, processId));

    /// <summary>
    /// Access-denied or IO errors are read as existing, since something holds the name.
    /// </summary>
    private static bool Exists(string name)
    {
        try
        {
            // The handle is closed at once; only existence matters.
            if (!EventWaitHandle.TryOpenExisting(name, out var handle)) return false;
            handle.Dispose();
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            // いる・見えないところにある。
            return true;
        }
    }

    // Remocon.exe が自分から畳んだことを係に伝える。
    // 係が今いないときは、何もしない。
    public static bool SetNoRestore(int parentProcessId)
    {
        try
        {
            // False when no guard has created the event, so nothing is signalled.
            if (!EventWaitHandle.TryOpenExisting(NoRestoreEventName(parentProcessId), out var handle)) return false;
            using (handle) return handle.Set();
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    public static int Run(int parentProcessId)
    {
        // Created before waiting on the parent, so other processes can see this guard throughout
        // the wait.
        using var marker = CreateEvent(MarkerEventName(Environment.ProcessId));
        using var ownerMarker = CreateEvent(ParentMarkerEventName(parentProcessId, Environment.ProcessId));
        using var noRestore = CreateEvent(NoRestoreEventName(parentProcessId));

        Process? parent = null;
        // GetProcessById throws ArgumentException when no process has that id; the guard then
        // skips waiting and goes straight to the check below.
        try { parent = Process.GetProcessById(parentProcessId); }
        catch (ArgumentException) { Log.Write("係: 動き出したときに Remocon がもういませんでした"); }

        if (parent is not null)
            using (parent) parent.WaitForExit();

        // WaitOne(0) polls without blocking; if the parent set NoRestore before exiting, nothing
        // is restored.
        if (noRestore.WaitOne(0)) return 0;

        Log.Write("Remocon が落ちたので、係が消音と Bluetooth を戻します");

        // A mute restore failure is only logged, so the Bluetooth step still runs.
        try { new OutputMute().RecoverAfterCrash(); }
        catch (Exception exception) { Log.Write($"係: 消音を戻せませんでした: {exception.GetType().Name}: {exception.Message}"); }

        // The cut record is cleared only when Bluetooth was switched on and confirmed; otherwise
        // it stays saved.
        if (SettingsStore.LoadBluetoothCut() && TurnBluetoothOnIfOff())
            SettingsStore.SaveBluetoothCut(false);

        return 0;
    }

    private static bool TurnBluetoothOnIfOff()
    {
        try
        {
            // Run is synchronous, so each WinRT call is waited on with GetResult; the access
            // status is not examined, and a refusal surfaces as the SetStateAsync status below.
            var access = Radio.RequestAccessAsync().AsTask().GetAwaiter().GetResult();
            var radio = Radio.GetRadiosAsync().AsTask().GetAwaiter().GetResult()
                .FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
            if (radio is null)
            {
                Log.Write("係: Bluetooth の部品が見つかりません");
                return false;
            }

            // 状態が決まるまで 250 ms ごとに読み直す。やめどきは BluetoothCutRule.Decide が決める。
            var start = DateTime.UtcNow;
            // Polls every 250 ms with the time since the loop began; only the Restore and Nothing
            // decisions leave the loop.
            while (true)
            {
                // Disabled and any other state map to null, as in BluetoothController.Read.
                var state = radio.State switch
                {
                    RadioState.On => (bool?)true,
                    RadioState.Off => false,
                    _ => null
                };
                // The first argument is true because this point is reached only after
                // LoadBluetoothCut returned true.
                var action = BluetoothCutRule.Decide(true, state, DateTime.UtcNow - start);
                if (action == BluetoothCutRule.GuardAction.Restore) break;
                if (action == BluetoothCutRule.GuardAction.Nothing)
                {
                    Log.Write($"係: Bluetooth が {radio.State} なので、入れません");
                    return false;
                }

                // Any other decision waits 250 ms and reads the state again.
                Thread.Sleep(250);
            }

            var status = radio.SetStateAsync(RadioState.On).AsTask().GetAwaiter().GetResult();
            if (status != RadioAccessStatus.Allowed)
            {
                Log.Write($"係: Bluetooth を入れられませんでした: {status}");
                return false;
            }

            // 命令が通っても、オンと読めるまで確かめる。
            var on = PollRule.UntilAsync(() => radio.State switch
                    {
                        RadioState.On => (bool?)true,
                        RadioState.Off => false,
                        _ => null
                    }, true,
                BluetoothOnRule.ConfirmTimeout, TimeSpan.FromMilliseconds(250)).GetAwaiter().GetResult();
            Log.Write(on
                ? "係: Bluetooth を入れました"
                : "係: Bluetooth を入れる命令は通りましたが、5 秒のうちにオンを読めませんでした");
            // False leaves the cut record in place for Run.
            return on;
        }
        catch (Exception exception)
        {
            Log.Write($"係: Bluetooth を入れられませんでした: {exception.GetType().Name}: {exception.Message}");
            return false;
        }
    }
}
