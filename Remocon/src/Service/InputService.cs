/*
 * Runs as a Windows service that disables input devices while local client processes ask it to. It
 * re-enables them when the client count reaches zero, when the blocker list reports a stale
 * client, or when the service stops. Each client connects over a named pipe, is served on its own
 * task, is checked against this service's own executable path, and then sends line commands that
 * Block and Release apply to the shared blocker list and disabled list under one lock. Every
 * change to the disabled list is written to a state file in a locked-down ProgramData folder, so
 * the next start can re-enable anything left disabled after a crash.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Remocon.Core;
using Remocon.Native;

namespace Remocon.Service;

internal sealed class InputService : ServiceBase
{
    public const string ServiceName_ = "RemoconInput";

    private static readonly object LogGate = new();

    private static string StateDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Remocon");

    private static string StateFile => Path.Combine(StateDirectory, "disabled-devices.txt");
    private static string LogFile => Path.Combine(StateDirectory, "service.log");

    /// <summary>
    /// Guards both blockers and disabled, so that a Block, Release, stale check or Unblock sees
    /// them change together; Monitor locks are reentrant, so Unblock can take it again from inside
    /// Release or ExpireStale.
    /// </summary>
    private readonly object gate = new();
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Strings returned by DeviceSwitch.DisableInputDevices and not yet re-enabled; this is the
    /// content that SaveFile mirrors to StateFile.
    /// </summary>
    private List<string> disabled = [];
    private readonly BlockerList blockers = new();
    private Task? listenTask;
    private Timer? staleTimer;

    public InputService()
    {
        ServiceName = ServiceName_;
        CanStop = true;
        CanShutdown = true;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        // The directory permissions are set before anything reads or writes the state or log
        // files. Restoring runs before the listener starts, so leftovers from a crashed run are
        // re-enabled before a new Block can add to the list.
        PrepareStateDirectory();
        RestoreFromFile();

        listenTask = Task.Run(() => ListenLoop(stopping.Token));

        // 止める知らせが途切れたまま反応が止まっている状態を残さない。アプリが固まったら、
        // ここで戻す。
        staleTimer = new Timer(_ => ExpireStale(), null,
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    private static TimeSpan UnbiasedNow()
    {
        // 中断を挟まずに数える時間。壁時計 (DateTime.UtcNow) はここでは使えない。
        // Both units are 100 ns, so the value maps straight to ticks. For example, 50,000,000 is 5
        // s. Time spent asleep is not counted, so a suspended machine is not taken as a silent
        // app. The fallback is in milliseconds.
        return Win32.QueryUnbiasedInterruptTime(out var value)
            ? TimeSpan.FromTicks((long)value)
            : TimeSpan.FromMilliseconds(Environment.TickCount64);
    }

    private void ExpireStale()
    {
        lock (gate)
        {
            // A true result means the blocker list dropped a client; Unblock then clears every
            // remaining blocker and re-enables all devices, not only that client's.
            if (blockers.ExpireStale(UnbiasedNow()))
            {
                Unblock("アプリから 30 秒、止める知らせが来ないため（アプリが固まった）");
            }
        }
    }

    protected override void OnStop()
    {
        Shutdown();
    }

    protected override void OnShutdown()
    {
        Shutdown();
    }

    private void Shutdown()
    {
        // The timer is disposed first so no stale check starts during shutdown. Cancelling ends
        // the accept loop and every Serve loop, and Unblock re-enables the devices before waiting
        // on the listener.
        staleTimer?.Dispose();
        stopping.Cancel();
        Unblock("サービスが止まるため");

        try
        {
            // Waits at most 2 s; on a timeout Wait returns false and shutdown goes on. A faulted
            // or cancelled listener surfaces here as AggregateException.
            listenTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // いま終わる手順なので、中身は見ない
        }
    }

    // -------------------------------------------------------------------
    // 反応の止まり方は、接続している人の数で決まる。同じデバイスへの止まり方を一人ひとりが
    // 勝手に管理すると、戻しそびれる人が 1 人でも出た時点で機器が使えないままになる。
    // -------------------------------------------------------------------
    private (int, int) Block(object connection)
    {
        lock (gate)
        {
            // The connection object, here the pipe itself, is the key by which Release later finds
            // this client.
            blockers.Block(connection, UnbiasedNow());

            int failures = 0;

            var newly = DeviceSwitch.DisableInputDevices(line =>
            {
                // Failures are counted by the text prefix of each progress line, so the count
                // depends on the wording DeviceSwitch uses.
                if (line.StartsWith("無効にできません", StringComparison.Ordinal))
                {
                    failures++;
                }
                Log(line);
            });

            if (newly.Count > 0)
            {
                disabled.AddRange(newly);
                SaveFile();
            }

            // The first value is the total now disabled, not only the newly disabled ones. With 3
            // already disabled, 2 newly disabled and one failure line, the client gets (5, 1).
            return (disabled.Count, failures);
        }
    }

    private bool Release(object connection, string reason)
    {
        lock (gate)
        {
            // found reports whether this connection was registered; empty triggers a full Unblock,
            // so devices come back only when the last client leaves.
            var (found, empty) = blockers.Release(connection);
            if (empty)
            {
                Unblock(reason);
            }
            return found;
        }
    }

    private void Unblock(string reason)
    {
        lock (gate)
        {
            // Blockers are cleared even when nothing is disabled, so a forced unblock always
            // leaves an empty client list.
            blockers.Clear();

            if (disabled.Count == 0)
            {
                return;
            }

            Log($"戻します（{reason}）");
            DeviceSwitch.EnableDevices(disabled, Log);

            // The list is replaced rather than mutated, and SaveFile then deletes the state file
            // because the count is zero.
            disabled = new List<string>();
            SaveFile();
        }
    }

    // -------------------------------------------------------------------
    // 無効にしている間にサービスとアプリが落ちた場合に備え、無効にした機器を残す。サービス
    // の起動時にこれを戻すのが、誰もいなくなった状態へ落ちるための仕組みである。
    // -------------------------------------------------------------------
    internal static void RestoreFromFile()
    {
        try
        {
            if (!File.Exists(StateFile))
            {
                return;
            }

            // Blank lines are dropped so a trailing newline does not become an empty device entry.
            var left = File.ReadAllLines(StateFile).Where(l => l.Length > 0).ToList();

            if (left.Count > 0)
            {
                Log("サービスの起動: 前に無効にした機器を戻します");
                DeviceSwitch.EnableDevices(left, Log);
            }

            // The file is deleted only after re-enabling returns; an exception before this line
            // leaves it in place for the next start.
            File.Delete(StateFile);
        }
        catch (Exception ex)
        {
            Log($"前の一覧を読めませんでした: {ex.Message}");
        }
    }

    private void SaveFile()
    {
        try
        {
            if (disabled.Count == 0)
            {
                File.Delete(StateFile);
            }
            else
            {
                // The whole list is rewritten each time, so the file always matches memory after a
                // successful write. A failed write is only logged.
                File.WriteAllLines(StateFile, disabled);
            }
        }
        catch (Exception ex)
        {
            Log($"一覧を書けませんでした: {ex.Message}");
        }
    }

    // ===================================================================
    // 接続を受ける窓口（名前付きパイプ）
    //
    // 送られてくる文字列で処理を分けるだけの窓口で、実行させられるものは無い。外のネットワー
    // クへの経路も持たず、手元のプロセスからのやりとりだけを受ける。パイプは LocalSystem と
    // Interactive に開き、Network は DACL で拒否する。
    // ===================================================================
    private async Task ListenLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;

            try
            {
                // A fresh server instance is created for each client, and the maximum instance
                // count lets several clients stay connected at once.
                pipe = NamedPipeServerStreamAcl.Create(
                    InputPipe.Name,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                        1024, 1024,
                    PipeAccess());

                await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                var connected = pipe;
                // Ownership passes to Serve, and clearing the local stops the catch blocks from
                // disposing a pipe that is still in use.
                pipe = null;
                _ = Task.Run(() => Serve(connected, token), token);
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                // ここで止まると、失敗するたびにサービスのプロセスがサービス制御マネージ
                // ャーから再起動される。
                pipe?.Dispose();
                Log($"パイプを開けませんでした: {ex.Message}");
                // The delay ignores the token and lasts 1 s, after which the loop condition sees a
                // cancellation.
                await Task.Delay(1000, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private async Task Serve(NamedPipeServerStream pipe, CancellationToken token)
    {
        using (pipe)
        {
            // The check happens before any line is read, so a rejected process never reaches Block
            // or Release.
            if (!IsTrustedClient(pipe))
            {
                Log("知らない相手からの接続を断りました");
                return;
            }

            var reader = new StreamReader(pipe, new UTF8Encoding(false), true, leaveOpen: true);
            var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true)
            {
                AutoFlush = true,
                NewLine = "\n"
            };

            try
            {
                while (!token.IsCancellationRequested)
                {
                    // A null line means the client closed its end, which ends the loop the same
                    // way a disconnect does.
                    var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                    if (line is null)
                    {
                        break;
                    }

                    switch (line.Trim())
                    {
                        case InputPipe.BlockCommand:
                            {
                                var (blocking, failed) = Block(pipe);
                                // Replies are one line each: "ok <disabled count> <failures>",
                                // "ok" or "ignored" for unblock, and "error" for any other text.
                                await writer.WriteLineAsync($"ok {blocking} {failed}").ConfigureAwait(false);
                                break;
                            }

                        case InputPipe.UnblockCommand:
                            await writer.WriteLineAsync(Release(pipe, "アプリから") ? "ok" : "ignored")
                                .ConfigureAwait(false);
                            break;

                        default:
                            await writer.WriteLineAsync("error").ConfigureAwait(false);
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
            {
                // 接続しているアプリが落ちたとき。
            }
            finally
            {
                // Runs on every exit path, so a client that disconnects, crashes or is cancelled
                // still releases its hold.
                Release(pipe, "アプリとの接続が切れたため");
            }
        }
    }

    // 名前付きパイプは誰とでも繋がる。このサービスと同じ実行ファイルから来た接続だけを受ける。
    private static bool IsTrustedClient(NamedPipeServerStream pipe)
    {
        // Any failing step returns false, so a client whose process cannot be inspected is
        // refused.
        if (!Win32.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint processId))
        {
            return false;
        }

        var handle = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (handle == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var buffer = new char[1024];
            uint size = (uint)buffer.Length;
            // size goes in as the buffer length in characters and comes back as the length of the
            // written path.
            if (!Win32.QueryFullProcessImageName(handle, 0, buffer, ref size))
            {
                return false;
            }

            var client = Path.GetFullPath(new string(buffer, 0, (int)size));
            var mine = Path.GetFullPath(Environment.ProcessPath ?? "");
            // Paths are compared after normalising and ignoring case, matching Windows path rules.
            return string.Equals(client, mine, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            Win32.CloseHandle(handle);
        }
    }

    private static PipeSecurity PipeAccess()
    {
        var security = new PipeSecurity();

        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));

        // Interactive logon sessions may only read and write; LocalSystem gets full control.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite,
            System.Security.AccessControl.AccessControlType.Allow));

        // The Network deny rule blocks any token carrying the Network SID, including one that also
        // carries an allow.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Deny));

        return security;
    }

    // 記録を書く先は誰でも作らせたくなく、LocalSystem と BUILTIN\Administrators にだけ開く。
    private static void PrepareStateDirectory()
    {
        var security = new System.Security.AccessControl.DirectorySecurity();

        // ProgramData の下に置かれると親の許可が継承される。
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // These flags carry both allow rules down to the files and subfolders created inside the
        // directory.
        var flags = System.Security.AccessControl.InheritanceFlags.ContainerInherit
                  | System.Security.AccessControl.InheritanceFlags.ObjectInherit;

        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl,
            flags,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));

        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl,
            flags,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));

        var info = new DirectoryInfo(StateDirectory);

        if (!info.Exists)
        {
            info.Create(security);
        }
        else
        {
            // An existing directory has its access rules replaced with this protected set.
            info.SetAccessControl(security);
        }
    }

    private static void Log(string line)
    {
        lock (LogGate)
        {
            try
            {
                var info = new FileInfo(LogFile);

                // Once the log passes 524,288 bytes (512 × 1024) it is deleted and started again,
                // so it never grows far beyond that size.
                if (info.Exists && info.Length > 512 * 1024)
                {
                    info.Delete();
                }

                // Timestamps use local time, and the shared LogGate lock stops lines from
                // different threads from interleaving.
                File.AppendAllText(LogFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 記録できなくても続ける
            }
        }
    }
}
