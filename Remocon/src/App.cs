using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Windows;
using Remocon.Core;
using Remocon.Native;
using Remocon.Net;
using Remocon.Power;
using Remocon.Service;
using Remocon.Storage;
using Remocon.UI;

namespace Remocon;

/// <summary>
/// 常駐するアプリ。部品を作ってつなぎ、WPF の Dispatcher の上で動かす。終わるのは
/// 終了（パネル・Ctrl+Q・終わりの頼み）のときだけ。
/// </summary>
internal sealed class App : Application
{
    private const int PBT_APMSUSPEND = 0x4;
    private const int PBT_APMRESUMESUSPEND = 0x7;
    private const int PBT_APMRESUMEAUTOMATIC = 0x12;

    private readonly bool login;
    private readonly Dictionary<string, RelayLink> relays = [];
    private MessageWindow window = null!;
    private uint quitMessage;
    private BluetoothController bluetooth = null!;
    private PairingController pairing = null!;
    private CommandHandler handler = null!;
    private StatusMenuController menu = null!;
    private RemoconServer server = null!;
    private BonjourAdvertiser bonjour = null!;
    private int guardFailures;
    private bool quitting;

    public App(bool login)
    {
        this.login = login;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // At sign-in the profile may not be readable yet.
        if (login && !SettingsStore.WaitUntilReadable(TimeSpan.FromSeconds(30)))
            Log.Write("設定が読めないまま始めます");
        Installer.FixLoginItem();
        if (!login && !Installer.IsServiceInstalled() && SetUp()) return;
        Join();
    }

    /// <summary>
    /// 入力のサービスを入れるかを聞く。入れた exe が別の場所にあり、そちらを始めたときは true
    /// （サービスは自分と同じ exe しか信じない）。
    /// </summary>
    private bool SetUp()
    {
        var answer = MessageBox.Show(
            "Remocon の じゅんびを しますか？\n\nPOWER を オフに したとき マウスなどを とめる しくみを いれます。\nかんりしゃの きょかが いります。",
            "Remocon", MessageBoxButton.YesNo, MessageBoxImage.Question);
        SetupNoticeView.Kind kind;
        if (answer != MessageBoxResult.Yes) kind = SetupNoticeView.Kind.WithoutService;
        else
        {
            int code;
            try { code = Installer.RunElevated($"install {Environment.ProcessId}"); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                Log.Write("じゅんびを始められませんでした: " + ex.Message);
                code = 1;
            }
            if (code == 0)
            {
                if (string.Equals(Path.GetFullPath(Environment.ProcessPath ?? ""), Installer.InstalledExe, StringComparison.OrdinalIgnoreCase))
                    return false;
                try
                {
                    Process.Start(new ProcessStartInfo(Installer.InstalledExe) { UseShellExecute = true })?.Dispose();
                    Shutdown();
                    return true;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    Log.Write("入れた Remocon を始められませんでした: " + ex.Message);
                    kind = SetupNoticeView.Kind.Failed;
                }
            }
            else kind = code switch
            {
                Installer.ErrorCancelled => SetupNoticeView.Kind.WithoutService,
                Installer.OtherUserRunning => SetupNoticeView.Kind.OtherUserRunning,
                _ => SetupNoticeView.Kind.Failed,
            };
        }
        SetupNoticeWindow? notice = null;
        notice = new SetupNoticeWindow(kind, () => notice!.Close());
        notice.Show();
        return false;
    }

    /// <summary>部品を作ってつなぐ</summary>
    private void Join()
    {
        window = new MessageWindow();
        quitMessage = Win32.RegisterWindowMessage(MessageWindow.QuitMessageName);
        window.Add(OnMessage);
        // The guard comes first, so anything muted or cut from here on can be put back.
        StartGuard();

        bluetooth = new BluetoothController();
        _ = bluetooth.StartMonitoringAsync();
        var display = new DisplayController(window);
        pairing = new PairingController();
        handler = new CommandHandler(pairing, bluetooth, display, new OutputMute(), new InputPipeClient());
        menu = new StatusMenuController(window, bluetooth, display, SettingsStore.LoadPowerOff, Quit);
        server = new RemoconServer(pairing, handler);
        bonjour = new BonjourAdvertiser();

        server.Listening += port => bonjour.Start(port);
        server.ConnectionCountChanged += count => menu.IsConnected = count > 0;
        bonjour.FailingChanged += failing => menu.IsHidden = failing;
        bonjour.NameChanged += () =>
        {
            // The relay knows the PC by its name, so every link is made anew.
            foreach (var (client, link) in relays.ToArray()) OpenRelay(client, link.Token);
            BroadcastState();
        };
        handler.StateChanged += BroadcastState;
        pairing.ClientPaired += (client, token) =>
        {
            server.ForgetClient(client);
            OpenRelay(client, token);
        };
        pairing.ClientUnpaired += client =>
        {
            server.ForgetClient(client);
            if (relays.Remove(client, out var link)) link.Close();
        };
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

        handler.Start();
        server.Start();
        foreach (var (client, token) in TokenStore.Load() ?? []) OpenRelay(client, token);
    }

    private void OpenRelay(string client, string token)
    {
        if (relays.Remove(client, out var old)) old.Close();
        var link = new RelayLink(client, token, HostIdentity.DisplayName, handler, Dispatcher);
        relays[client] = link;
        link.Connect();
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) =>
        Dispatcher.InvokeAsync(() =>
        {
            foreach (var link in relays.Values) link.AddressChanged();
        });

    private async void BroadcastState()
    {
        try
        {
            var state = await handler.CurrentStateAsync();
            if (quitting) return;
            server.BroadcastState(state);
            menu.Refresh();
        }
        catch (Exception ex) { Log.Write($"状態を配れませんでした: {ex.GetType().Name}: {ex.Message}"); }
    }

    private bool OnMessage(int msg, nint wParam, nint lParam)
    {
        if (msg == quitMessage)
        {
            Quit();
            return true;
        }
        if (msg == Win32.WM_POWERBROADCAST)
        {
            // Sleeping closes the relay links politely; waking lets them connect again.
            if (wParam == PBT_APMSUSPEND)
                foreach (var link in relays.Values) link.Suspend();
            else if (wParam is PBT_APMRESUMEAUTOMATIC or PBT_APMRESUMESUSPEND)
                foreach (var link in relays.Values) link.Resume();
        }
        return false;
    }

    /// <summary>係（Remocon.exe guard pid）を始める。早く終わったら、間をおいて始め直す</summary>
    private void StartGuard()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        Process guard;
        var started = DateTime.UtcNow;
        try
        {
            guard = Process.Start(new ProcessStartInfo(exe, $"{RemoconGuard.Argument} {Environment.ProcessId}") { UseShellExecute = false })!;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log.Write("係を始められませんでした: " + ex.Message);
            return;
        }
        guard.EnableRaisingEvents = true;
        guard.Exited += (_, _) => Dispatcher.InvokeAsync(async () =>
        {
            guard.Dispose();
            if (quitting) return;
            guardFailures = GuardRestartRule.NextFailures(guardFailures, DateTime.UtcNow - started);
            var delay = GuardRestartRule.Delay(guardFailures);
            Log.Write($"係が終わってしまいました。{delay.TotalSeconds:0} 秒後に始め直します");
            await Task.Delay(delay);
            if (!quitting) StartGuard();
        });
    }

    /// <summary>終わる。音・Bluetooth・入力を戻し（POWER オフの印は残す）、部品を片づける</summary>
    private async void Quit()
    {
        if (quitting) return;
        quitting = true;
        try { await handler.StopAsync(); }
        catch (Exception ex) { Log.Write($"戻す途中で失敗しました: {ex.GetType().Name}: {ex.Message}"); }
        SettingsStore.FlushBluetoothCut();
        // The guard then sees a planned end and restores nothing.
        RemoconGuard.SetNoRestore(Environment.ProcessId);
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        server.Stop();
        bonjour.Dispose();
        foreach (var link in relays.Values) link.Close();
        relays.Clear();
        bluetooth.StopMonitoring();
        menu.Dispose();
        window.Dispose();
        Shutdown();
    }
}
