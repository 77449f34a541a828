/*
 * Installs and removes the program on Windows by driving sc.exe, netsh.exe, the registry, the
 * WScript.Shell COM object and a detached cmd.exe. Install needs an elevated process. It closes
 * running copies in this session and stops the service, then checks that the installed exe can be
 * locked exclusively. Only after that does it delete the service, copy the exe and recreate the
 * service, and only after that does it add firewall rules, the shortcut and the Apps entry. A
 * non-elevated Uninstall relaunches this exe through UAC and then clears the per-user state
 * itself. Results are process exit codes, and progress goes to the console and a temp-folder log.
 */
using Microsoft.Win32;
using Remocon.Native;
using Remocon.Net;
using Remocon.Storage;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;

namespace Remocon.Service;

// Installer — Remocon の exe ひとつを入れて、足りない決まりをそろえる
//
// 入れる・外すのは管理者の権限が要る。外すときだけ、管理者でなければ自分と同じ
// exe に `uninstall` を渡して UAC を立てて待つ（RunElevated）
//
// What gets put in place: the input service registered and started, the
// firewall rules (two TCP + mDNS over UDP), the Start menu shortcut, the
// Settings › Apps entry, and the login item pointed at the right exe.

/// <summary>Remocon で使う印をそろえる。</summary>
internal static class Installer
{
    private const string AppName = "Remocon";
    /// <summary>
    /// Exit code from Install when another user's copy holds the installed exe; the other Install
    /// codes are 0 done, 2 not elevated, 3 exe locked, 4 failed while replacing.
    /// </summary>
    public const int OtherUserRunning = 5;
    /// <summary>
    /// Win32 error code raised when the UAC prompt is declined, passed back unchanged as an exit
    /// code.
    /// </summary>
    public const int ErrorCancelled = 1223;
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Remocon";

    /// <summary>入れるところ。%ProgramFiles%\Remocon に exe を一つだけ置く。</summary>
    public static string InstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppName);

    /// <summary>入れた先の exe。</summary>
    public static string InstalledExe => Path.Combine(InstallDirectory, "Remocon.exe");

    private static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Remocon.lnk");

    /// <summary>
    /// parentProcessId is a process that StopRunningApps must not close, along with this process
    /// itself.
    /// </summary>
    public static int Install(int? parentProcessId = null)
    {
        if (!IsElevated())
        {
            Console.Error.WriteLine("管理者の権限で動かしてください");
            return 2;
        }
        // Throws when the running exe's path is unknown, before anything has been stopped.
        var source = Environment.ProcessPath ??
                     throw new InvalidOperationException("exe の場所が分かりません");

        // already where it will live → just re-apply
        var fromElsewhere = !string.Equals(
            Path.GetFullPath(source), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);
        // 動いているのを閉じる。消すつもりは無くて上げ直すだけなので、
        // 始めにアプリだけ閉じて入れ替え（サービスは別に止める）
        Say("動いている Remocon を閉じます");
        // Apps are closed before the service stop and the lock check, so their handles on the
        // installed exe are already released.
        StopRunningApps(parentProcessId);

        Say("前のサービスを止めます");
        // Recorded before stopping so that the early exit below restarts only a service that
        // existed.
        var wasInstalled = IsServiceInstalled();
        StopService();
        // 止めたあと、ロックを実際に試して離れているか見る
        // （Defender のスキャンが数秒おくれて残ることがある）
        if (fromElsewhere && File.Exists(InstalledExe) && !CanReplace(InstalledExe))
        {
            // 他ユーザーの Remocon が動いている。入れ替えをやめ、この操作を
            // OtherUserRunning で返す。失敗（4）として返すと、次のユーザーにも同じ
            // ダイアログを毎回見せることになる
            var others = HostIdentity.OtherUsersRunning();
            Say(others
                ? "ほかのユーザーの Remocon が動いています。入れ替えをやめます"
                : InstalledExe + " が使われているので、入れ替えをやめます");
            // The install is abandoned here, so the stopped service is started again and the old
            // exe keeps working.
            if (wasInstalled) Run("sc.exe", $"start {InputService.ServiceName_}", quiet: true);
            return others ? OtherUserRunning : 3;
        }

        // 実際に書き換えるところ。サービスは消して入れ直す形
        try
        {
            // The service is always deleted and recreated, even when running from the installed
            // exe, so the binPath, description and failure settings are rewritten each time.
            RemoveService();
            Say(InstallDirectory + " に写します");
            Directory.CreateDirectory(InstallDirectory);
            // When already running from InstalledExe, no copy happens and the rest of the setup is
            // just reapplied; CopyWithRetry's final IOException lands in the catch below.
            if (fromElsewhere) CopyWithRetry(source, InstalledExe);
            WriteLicenses();
            Say("サービスを入れます");
            CreateService();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException
                                       or System.ComponentModel.Win32Exception)
        {
            // A failure here means the exe or service may be half-replaced, so the firewall,
            // shortcut and Apps steps below are skipped.
            Say("入れ替えの途中で失敗しました: " + ex.Message);
            // 古い exe が残っていればサービスを戻しておく
            if (File.Exists(InstalledExe) && !IsServiceInstalled())
            {
                Say("前のサービスを入れ直します");
                try { CreateService(); }
                catch (Exception e2) when (e2 is IOException or InvalidOperationException
                                               or System.ComponentModel.Win32Exception)
                {
                    Say("入れ直せませんでした: " + e2.Message);
                }
            }
            // Returns 4 even when the old service was restored, so the caller sees that the new
            // version did not go in.
            return 4;
        }

        Say("ファイアウォールの決まりを入れます");
        // Existing rules with these names are removed first, so repeated installs do not leave
        // several copies of each rule.
        RemoveFirewallRules();
        // Opens the server's fixed port for any program, but only to addresses on the local
        // subnet.
        Run("netsh.exe", $"advfirewall firewall add rule name=\"{AppName} (TCP-In 番号)\" dir=in action=allow " +
                         $"protocol=TCP localport={RemoconServer.Port} remoteip=localsubnet profile=any edge=no");
        // Allows the installed exe itself on any TCP port, again limited to the local subnet.
        Run("netsh.exe", $"advfirewall firewall add rule name=\"{AppName} (TCP-In アプリ)\" dir=in action=allow " +
                         $"protocol=TCP program=\"{InstalledExe}\" remoteip=localsubnet profile=any edge=no");
        // mDNS — the OS's responder (dnscache's svchost)
        Run("netsh.exe", $"advfirewall firewall add rule name=\"{AppName} (mDNS-In)\" dir=in action=allow " +
                         "protocol=UDP localport=5353 program=\"%SystemRoot%\\system32\\svchost.exe\" " +
                         "service=dnscache remoteip=localsubnet profile=any edge=no");

        Say("スタートメニューに置きます");
        CreateShortcut();

        Say("「設定」の「アプリ」に載せます");
        // Written last, so the Apps entry appears only after the service and files are in place.
        WriteUninstallEntry();

        Say("できました");
        return 0;
    }

    // ---- service ----

    private static void CreateService()
    {
        // binPath is one token: the exe and its argument; space-after-equals is
        // how sc.exe wants it
        Run("sc.exe", $"create {InputService.ServiceName_} binPath= \"\\\"{InstalledExe}\\\" service\" " +
                      "start= auto obj= LocalSystem DisplayName= \"Remocon 入力の切り替え\"");
        // The description is set in a separate sc.exe call because create takes no description.
        Run("sc.exe", $"description {InputService.ServiceName_} " +
                      "\"Remocon の POWER がオフのあいだ、マウスとシステム・メディアのキーを無効にします。止まるとき・アプリが終わったときは必ず元に戻します。\"");
        // 不意に止まったら 2・5・10 秒後に立て直す（1 日で数え直し）
        Run("sc.exe", $"failure {InputService.ServiceName_} reset= 86400 actions= restart/2000/restart/5000/restart/10000");
        // Flag 1 makes the restart actions also apply when the service stops itself with an error,
        // not only when its process ends abruptly.
        Run("sc.exe", $"failureflag {InputService.ServiceName_} 1");
        // Started without quiet, so a failed start is reported through Say.
        Run("sc.exe", $"start {InputService.ServiceName_}");
    }

    private static void StopService()
    {
        // quiet because stop fails harmlessly when the service is not registered or already
        // stopped.
        Run("sc.exe", $"stop {InputService.ServiceName_}", quiet: true);
        // Polls up to 40 × 250 ms = 10 s; ends early on STOPPED or when ServiceState returns null
        // because nothing is registered.
        for (var i = 0; i < 40 && ServiceState() is { } s && s != "STOPPED"; i++) Thread.Sleep(250);
    }

    /// <summary>止めたあとに FileShare.None で開けるか見る。10 回、0.5 秒おきに
    /// 試す（止めてもスキャンが残ることがある）。</summary>
    private static bool CanReplace(string path)
    {
        for (var i = 0; i < 10; i++)
        {
            try
            {
                // An exclusive read-write open succeeds only when no other process holds any
                // handle on the file.
                using var _ = new FileStream(path, FileMode.Open,
                    FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException) { Thread.Sleep(500); }
            catch (UnauthorizedAccessException) { return false; }
        }
        // Ten sharing failures, about 5 s of waiting, count as still locked. Access denied returns
        // false at once without waiting.
        return false;
    }

    /// <summary>ログイン時に起動の行が古い exe やパス違いを指していたら直す。
    /// 行がないのは入れていないということで触らない。</summary>
    public static void FixLoginItem()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // Only an existing string value is corrected. A missing Run key or value means the
            // login item was never enabled, so it is left absent.
            if (run?.GetValue(AppName) is not string current) return;
            // Prefers the installed exe and falls back to the running one when nothing is
            // installed.
            var want = File.Exists(InstalledExe)
                ? InstalledExe
                : Environment.ProcessPath;
            if (want is null) return;
            var line = $"\"{want}\" login";
            // Compared case-insensitively, so a value that differs only in letter case is not
            // rewritten.
            if (string.Equals(current, line, StringComparison.OrdinalIgnoreCase))
                return; // already right
            run.SetValue(AppName, line);
            Log.Write($"ログイン時に起動を、{want}（login つき）に書き直しました");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Write("ログイン時に起動を書き直せませんでした: " + ex.Message);
        }
    }

    // ---- uninstall ----

    public static int Uninstall(int? parentProcessId = null)
    {
        if (!IsElevated())
        {
            // 管理者で動く自分に任せ、済んだらこのユーザーのログイン時の起動と
            // POWER オフの印を消す
            var code = RunElevated($"uninstall {Environment.ProcessId}");
            if (code == 0) { RemoveLoginItem(); SettingsStore.ClearPowerOff(); }
            // Returns the elevated child's exit code, or 1223 if the prompt was declined.
            return code;
        }

        Say("片付けます");
        // The service is removed before input is restored from the saved file, so nothing is left
        // to switch input off again afterwards.
        RemoveService();

        // the input may be switched off right now — restore it from the saved file
        InputService.RestoreFromFile();

        StopRunningApps(parentProcessId);
        // Rules are deleted by the same three names that Install adds.
        RemoveFirewallRules();

        try { File.Delete(ShortcutPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        RemoveUninstallEntry();

        // 自分から来たときは、呼んだ側が終わったあとで済ませる
        if (parentProcessId is null)
        {
            // Skipped when launched by a parent, because the parent clears these in its own user
            // context after success.
            RemoveLoginItem();
            SettingsStore.ClearPowerOff();
        }

        // A running exe cannot delete its own folder, so when this process lives in
        // InstallDirectory a separate cmd.exe removes it later.
        if (string.Equals(Path.GetDirectoryName(Environment.ProcessPath), InstallDirectory, StringComparison.OrdinalIgnoreCase))
            ScheduleDirectoryRemoval();
        else
        {
            try
            {
                if (Directory.Exists(InstallDirectory)) Directory.Delete(InstallDirectory, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Say($"{InstallDirectory} を消せませんでした: {ex.Message}");
            }
        }

        Say("外しました");
        return 0;
    }

    /// <summary>exe を管理者として動かす（UAC が立つ）。取り消したら ERROR_CANCELLED。</summary>
    public static int RunElevated(string arguments)
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("exe の場所が分かりません");
        try
        {
            var psi = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            using var process = Process.Start(psi);
            // A null Process is reported as exit code 1.
            if (process is null) return 1;
            process.WaitForExit();
            // The child's exit code is passed through, so callers see the elevated Install or
            // Uninstall result.
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return ErrorCancelled; // the prompt was declined
        }
    }

    // ---- the Settings › Apps list ----

    /// <summary>「設定」の「アプリ」に自分から載せる。HKLM に 1 本——アンインストールは
    /// exe の uninstall を呼ぶだけ。</summary>
    private static void WriteUninstallEntry()
    {
        try
        {
            // Writing under HKLM needs the elevation Install has already checked.
            using var key = Registry.LocalMachine.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayIcon", InstalledExe);
            key.SetValue("UninstallString", $"\"{InstalledExe}\" uninstall");
            key.SetValue("InstallLocation", InstallDirectory);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in KiB. A 3,145,728-byte exe gives 3072. A missing exe throws
            // FileNotFoundException, an IOException, which is caught below.
            key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException)
        {
            Say($"「設定」の「アプリ」に載せられませんでした: {ex.Message}");
        }
    }

    private static void RemoveUninstallEntry()
    {
        try
        {
            // throwOnMissingSubKey false makes removal a no-op when the entry was never written.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException)
        {
            Say($"「設定」の「アプリ」から外せませんでした: {ex.Message}");
        }
    }

    /// <summary>ログイン時に起動の行を外す。</summary>
    private static void RemoveLoginItem()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // Missing key or value is ignored, so this can run after a partial install.
            run?.DeleteValue(AppName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Say($"ログイン時に起動を外せませんでした: {ex.Message}");
        }
    }

    /// <summary>自分の exe は動かしている間は消せない。自分を閉じてから消す一発物を走らせる。</summary>
    private static void ScheduleDirectoryRemoval()
    {
        var dir = InstallDirectory;
        // cmd retries rmdir up to 30 times. Each pass waits about one second via two pings, and
        // the pass does nothing once the folder is gone, giving this process roughly 30 s to exit.
        var cmd = $"/d /c for /l %i in (1,1,30) do @(if exist \"{dir}\" " +
                  $"(rmdir /s /q \"{dir}\" 2>nul & ping -n 2 127.0.0.1 >nul))";
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), cmd)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath()
            };
            // The child is not waited on; its handle is released at once so it outlives this
            // process.
            Process.Start(psi)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Say($"{dir} を消す準備ができませんでした: {ex.Message}");
        }
    }

    // ---- 同梱した使用許諾を入れ物（Licenses）に置く ----

    /// <summary>exe に同梱（Licenses.* という名の埋め込みリソース）した
    /// 使用許諾の文を、入れた先の Licenses に書き出す。同梱が無ければ何もしない。</summary>
    private static void WriteLicenses()
    {
        try
        {
            var assembly = typeof(Installer).Assembly;
            var directory = Path.Combine(InstallDirectory, "Licenses");
            Directory.CreateDirectory(directory);
            foreach (var resource in assembly.GetManifestResourceNames().Where(n => n.StartsWith("Licenses.", StringComparison.Ordinal)))
            {
                using var stream = assembly.GetManifestResourceStream(resource);
                if (stream is null) continue;
                // The prefix is stripped, so a resource named "Licenses.Foo.txt" becomes
                // Licenses\Foo.txt. File.Create overwrites any earlier copy.
                using var file = File.Create(Path.Combine(directory, resource["Licenses.".Length..]));
                stream.CopyTo(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say($"使用許諾の文を書けませんでした: {ex.Message}");
        }
    }

    // ---- shared queries / cleanup ----

    /// <summary>サービスが登録されているか。</summary>
    public static bool IsServiceInstalled()
    {
        try
        {
            using var sc = new ServiceController(InputService.ServiceName_);
            // Reading Status throws InvalidOperationException when no service by that name is
            // registered.
            _ = sc.Status;
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    private static void RemoveService()
    {
        Run("sc.exe", $"stop {InputService.ServiceName_}", quiet: true);
        // Waits at most 20 × 250 ms = 5 s before deleting. A still-running service is only marked
        // for deletion by sc.
        for (var i = 0; i < 20 && ServiceState() is { } s && s != "STOPPED"; i++) Thread.Sleep(250);
        Run("sc.exe", $"delete {InputService.ServiceName_}", quiet: true);
    }

    /// <summary>サービスの状態（大文字）。登録がなければ null。</summary>
    private static string? ServiceState()
    {
        try
        {
            using var sc = new ServiceController(InputService.ServiceName_);
            // For example, ServiceControllerStatus.StopPending becomes "STOPPENDING", which is not
            // "STOPPED", so callers keep polling.
            return sc.Status.ToString().ToUpperInvariant();
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>動いている Remocon（アプリ exe と待ち番の exe）を閉じる。
    /// アプリには終わりの頼みを送り、閉じなかったら止める。待ち番には頼みを送らず、
    /// 守っているアプリが終わってから、それでも残っていれば止める。
    /// keepProcessId は閉じない（入れ替え・外しの操作をしている自分）。</summary>
    private static void StopRunningApps(int? keepProcessId = null)
    {
        // A registered message name yields the same id in every process, so the receiving app
        // recognises it.
        var quit = Win32.RegisterWindowMessage(MessageWindow.QuitMessageName);
        // Only processes in this session are touched; other users' copies are left running.
        var session = Process.GetCurrentProcess().SessionId;

        foreach (var process in Process.GetProcessesByName(AppName))
        {
            using var _ = process;
            try
            {
                if (process.Id == Environment.ProcessId || process.Id == keepProcessId) continue;
                // Guard processes are skipped here and handled after their apps have had a chance
                // to end.
                if (process.SessionId != session || RemoconGuard.IsGuard(process.Id)) continue; // guards are handled in the next loop

                // every running one, not only the first
                if (AskToQuit(process.Id, quit) && process.WaitForExit(8000))
                {
                    Say($"Remocon（{process.Id}）を閉じました");
                    continue;
                }
                // 終わりの頼みが返らなかった。止める前に、係りがアプリを戻さない
                // よう印をつける
                RemoconGuard.SetNoRestore(process.Id);
                Say($"Remocon（{process.Id}）が閉じないので、止めます");
                process.Kill();
                process.WaitForExit(5000);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                continue; // もう終わっていた・触れない
            }
        }

        // 残った待ち番（keepProcessId や自分を守っている係りは残す）
        foreach (var process in Process.GetProcessesByName(AppName))
        {
            using var _ = process;
            try
            {
                if (process.Id == Environment.ProcessId || process.Id == keepProcessId) continue;
                if (process.SessionId != session) continue;
                // Guards of the kept parent process and of this process are left alone, so they
                // are not killed mid-operation.
                if (keepProcessId is { } keep && RemoconGuard.IsGuardOf(keep, process.Id)) continue;
                if (RemoconGuard.IsGuardOf(Environment.ProcessId, process.Id)) continue; // 自分（入れ替え・外し）の係り
                // Each remaining guard gets up to 10 s to exit on its own, then up to 5 s after
                // Kill.
                if (process.WaitForExit(10000)) continue;
                Say($"Remocon の係（{process.Id}）が終わらないので、止めます");
                process.Kill();
                process.WaitForExit(5000);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                continue;
            }
        }
    }

    /// <summary>終わりのお願い（登録したメッセージ）を、そのプロセスのメッセージ用
    /// ウィンドウに送る。戻り値は「送れたか」。</summary>
    private static bool AskToQuit(int processId, uint quit)
    {
        var sent = false;
        nint window = 0;
        // Enumerates every top-level window with the message-window name, each time resuming from
        // the previous match, until FindWindowEx returns 0.
        while ((window = Win32.FindWindowEx(IntPtr.Zero, window, null, MessageWindow.WindowName)) != 0)
        {
            Win32.GetWindowThreadProcessId(window, out var owner);
            if (owner == processId)
            {
                // Posting does not wait, so true only means at least one message was queued, not
                // that the app handled it.
                if (Win32.PostMessage(window, (int)quit, 0, IntPtr.Zero)) sent = true;
            }
        }
        return sent;
    }

    private static void RemoveFirewallRules()
    {
        // These names must match the rule names in Install exactly, or the old rules survive.
        foreach (var name in new[]
                 {
                     $"{AppName} (TCP-In 番号)",
                     $"{AppName} (TCP-In アプリ)",
                     $"{AppName} (mDNS-In)"
                 })
            Run("netsh.exe", $"advfirewall firewall delete rule name=\"{name}\"", quiet: true);
    }

    private static void CreateShortcut()
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            // Without the WScript.Shell ProgID the shortcut is skipped without a message.
            if (shellType is null) return;
            // Late-bound COM through dynamic, so binding errors only appear at run time and are
            // caught below.
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(ShortcutPath);
            link.TargetPath = InstalledExe;
            link.WorkingDirectory = InstallDirectory;
            link.Description = AppName;
            link.Save();
        }
        catch (Exception ex)
        {
            Say($"スタートメニューに置けませんでした: {ex.Message}");
        }
    }

    // ---- utilities ----

    private static void CopyWithRetry(string source, string target)
    {
        // the old exe may still be locked for a moment; retry up to 10 times
        for (var attempt = 0; ; attempt++)
        {
            // Attempts 0–9 catch IOException and sleep 500 ms. The exception from attempt 10
            // propagates, so there are 11 tries at most.
            try { File.Copy(source, target, overwrite: true); return; }
            catch (IOException) when (attempt < 10) { Thread.Sleep(500); }
        }
    }

    private static void Run(string file, string arguments, bool quiet = false)
    {
        var psi = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // Both streams are read to the end so the text can be shown when the tool fails.
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        // quiet hides non-zero exits for stop, delete and rule removal, which fail normally when
        // nothing is there.
        if (!quiet && process.ExitCode != 0) Say($"{file} {arguments} → {process.ExitCode}: {output.Trim()}");
    }

    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Under UAC an administrator's unelevated token is not in this role, so this returns false
        // until the process is elevated.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static void Say(string line)
    {
        Console.WriteLine(line);
        try
        {
            // 入れる・外すの操作はすぐプロセスが消えるので、あとで読めるよう
            // 一時フォルダーにも残す
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "Remocon-install.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\n");
        }
        catch (IOException) { }
    }
}
