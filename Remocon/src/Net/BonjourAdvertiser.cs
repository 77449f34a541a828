/*
 * Advertises this machine over DNS-SD through the Windows dnsapi registration functions and keeps
 * that advertisement up to date. Start sets the port and registers at once. After that,
 * address-change events, a one-minute name check and failure retries all go through
 * ScheduleRestart, which cancels any earlier pending wait so only the newest one reaches
 * RestartAsync, and a semaphore runs those one at a time. Each native registration is a
 * Registration kept in a locked dictionary under a context number, so OnCompleted, called on any
 * thread, can find it, complete its task sources and pass state changes to the dispatcher. Native
 * memory is freed only once no further callback for that registration can arrive.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using Remocon.Core;

namespace Remocon.Net;

/// <summary>
/// Bonjour（DNS-SD）でこの端末を名乗る。Windows の DnsServiceRegister を使う。
///
/// 返事はすべてコールバックで来る。受け取るスレッドは決まっていないので、そこでは状態だけを
/// 動かし、Dispatcher に渡して返す。
///
/// 登録し直すのは、アドレスが変わったときと、端末名が変わったときだけにする。
/// </summary>
internal sealed partial class BonjourAdvertiser : IDisposable
{
    /// <summary>
    /// DnsServiceDeRegister returns this when the result will come later through OnCompleted, so
    /// only this value is followed by a wait on Deregistered.
    /// </summary>
    private const uint DNS_REQUEST_PENDING = 9506;

    /// <summary>ネットワークの状態が変わった後、待ってからやり直す時間。続けて何度も来た分は、ひとつにまとめる</summary>
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(2);

    /// <summary>完了や知らせを待つ時間。超えたときは諦めて、ぶら下げない</summary>
    private static readonly TimeSpan CompletionTimeout = TimeSpan.FromSeconds(5);

    /// <summary><see cref="Dispose"/> で知らせを待つ時間。来なくても切り上げる</summary>
    private static readonly TimeSpan DisposeTimeout = TimeSpan.FromSeconds(1);

    /// <summary>登録している端末名を見直す間隔</summary>
    private static readonly TimeSpan NameCheckInterval = TimeSpan.FromMinutes(1);

    /// <summary>今使っている登録（まだ形になっていないときは null）</summary>
    private Registration? current;
    /// <summary>
    /// Zero means Start has not run yet or Dispose has run, and every scheduling path stops on it.
    /// </summary>
    private int port;
    private bool disposed;

    /// <summary>
    /// Captured from the constructing thread, so the advertiser belongs to the thread whose
    /// dispatcher later runs the retries, timer ticks and OnCompleted follow-ups.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Lets only one RestartAsync remove and register at a time, so an old registration is always
    /// gone before a new one is made.
    /// </summary>
    private readonly SemaphoreSlim restarting = new(1, 1);
    /// <summary>
    /// Keeping OnCompleted in a field holds one delegate instance for the advertiser's whole
    /// lifetime, so it is not collected while native code may still call it.
    /// </summary>
    private readonly DnsServiceRegisterComplete callback;

    /// <summary>名乗りに失敗して、やり直しを待っているか</summary>
    public bool IsFailing { get; private set; }

    /// <summary><see cref="IsFailing"/> が変わったとき</summary>
    public event Action<bool>? FailingChanged;

    /// <summary>
    /// FailingChanged fires only on a real transition, so repeated retries while already failing
    /// raise it once.
    /// </summary>
    private void SetFailing(bool failing)
    {
        if (IsFailing == failing) return;
        IsFailing = failing;
        FailingChanged?.Invoke(failing);
    }

    /// <summary>端末名が新しくなり、名乗り直すとき</summary>
    public event Action? NameChanged;

    /// <summary>
    /// コールバックに返ってくる章から、どの登録の知らせかを引けるようにする。
    /// </summary>
    private nint nextContext = 1;
    /// <summary>
    /// Guarded by registrationsGate because OnCompleted reads it from arbitrary threads while the
    /// dispatcher side adds and removes entries.
    /// </summary>
    private readonly Dictionary<nint, Registration> registrations = new();
    private readonly object registrationsGate = new();

    public BonjourAdvertiser()
    {
        callback = OnCompleted;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

        // This DispatcherTimer constructor starts the timer at once, and each tick runs on the
        // captured dispatcher.
        nameTimer = new DispatcherTimer(NameCheckInterval, DispatcherPriority.Background,
            (_, _) =>
            {
                // Ticks before Start (port 0) or after Dispose do nothing, and nothing happens
                // unless RefreshDisplayName returns true.
                if (disposed || port == 0 || !HostIdentity.RefreshDisplayName()) return;
                Log.Write($"名前が「{HostIdentity.DisplayName}」に変わったので、名乗り直します");
                NameChanged?.Invoke();
                // Forces the next run to re-register even when the addresses are unchanged, which
                // RestartAsync would otherwise skip.
                forceNext = true;
                ScheduleRestart(TimeSpan.Zero);
            }, dispatcher);
    }

    private readonly DispatcherTimer nameTimer;

    public void Start(int listeningPort)
    {
        if (disposed) return;
        port = listeningPort;
        // With waitFirst false the address comparison is skipped and no token can cancel it, so
        // Start always replaces any existing registration right away.
        _ = RestartAsync(false, CancellationToken.None);
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // ここは別のスレッドに来る。Dispatcher に渡して予定を立てるだけにする
        dispatcher.InvokeAsync(() => ScheduleRestart(RestartDelay));
    }

    /// <summary>
    /// 失敗が続くたびに、待つ時間を少しずつ伸ばす。
    /// </summary>
    private TimeSpan NextRetryDelay()
    {
        // 6 回目から上限になる（15 → 30 → 60 → 120 → 240 → 300）
        var seconds = Math.Min(300, 15 * (1 << Math.Min(failedAttempts, 5)));
        // The count grows after the delay is computed, so the first retry waits 15 seconds. When
        // failedAttempts is 5, 15 × 32 = 480 is capped to 300, and it stays at 300 until a
        // successful registration resets the count.
        failedAttempts++;
        return TimeSpan.FromSeconds(seconds);
    }

    private int failedAttempts;

    private void ScheduleRetry()
    {
        var delay = NextRetryDelay();
        Log.Write($"Bonjour の名乗りを {delay.TotalSeconds:0} 秒後にやり直します");
        SetFailing(true);
        ScheduleRestart(delay);
    }

    /// <summary>少し待ってから、これより新しい予定が立ったら取りやめる</summary>
    private CancellationTokenSource? restartWait;

    /// <summary>
    /// 少し待ってから名乗り直す。前に立てた予定は取りやめる。
    /// </summary>
    private void ScheduleRestart(TimeSpan delay)
    {
        if (disposed || port == 0) return;
        // Cancelling the older token ends its Task.Delay, or makes it return at the token check
        // after the semaphore, so only the newest schedule does the work.
        restartWait?.Cancel();
        var wait = new CancellationTokenSource();
        restartWait = wait;
        _ = RestartAsync(waitFirst: true, wait.Token, delay);
    }

    private bool forceNext;

    private async Task RestartAsync(bool waitFirst, CancellationToken token,
        TimeSpan delay = default)
    {
        if (waitFirst)
        {
            try { await Task.Delay(delay, token); }
            catch (OperationCanceledException) { return; }
        }

        await restarting.WaitAsync();
        try
        {
            // Checked again after getting the semaphore, because Dispose or a newer schedule may
            // have happened while this call waited.
            if (disposed || port == 0 || token.IsCancellationRequested) return;

            // Passing the current IPv6 address lets CurrentAddresses keep it while it is still
            // usable, so the advertised address does not jump between equally good candidates.
            var (v4, v6) = CurrentAddresses(current?.IPv6);

            // アドレスが変わっていなければ、登録し直さない（名前が変わったときは除く）
            var forced = forceNext;
            // forceNext is cleared by any run that gets this far, including one started by Start.
            forceNext = false;
            if (waitFirst && !forced)
            {
                // A registration whose callback has not arrived yet still has Failed false, so it
                // counts as good here. The static Equals treats two nulls as equal, so a missing
                // address family that stays missing is not a change.
                if (current is { Failed: false } && Equals(v4, current.IPv4) && Equals(v6, current.IPv6))
                {
                    return;
                }
            }

            // 古い登録を片付けてから、新しく名乗る
            if (current is { } old) { current = null; await RemoveAsync(old); }
            // Dispose may have run during RemoveAsync, in which case nothing new is registered.
            if (disposed || port == 0) return;

            // 登録し直しで失敗したときは、まだどこからも見えない
            current = Register(v4, v6);
            // A null result counts as a synchronous failure and enters the backoff. A failure
            // reported later arrives through OnCompleted instead.
            if (current is null) ScheduleRetry();
        }
        catch (Exception ex)
        {
            // Unexpected errors are only logged here, and no retry is scheduled from this path.
            Log.Write("Bonjour の名乗り直しで失敗しました: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            restarting.Release();
        }
    }

    /// <summary>
    /// 名乗りを片付ける。知らせが来なくても <see cref="CompletionTimeout"/> で切り上げる。
    /// </summary>
    private async Task RemoveAsync(Registration registration)
    {
        // A registration that has not reported yet is cancelled first. Its callback then usually
        // completes Registered with the cancelled status, which the wait below picks up.
        if (!registration.Registered.Task.IsCompleted
            && DnsServiceRegisterCancel(registration.Cancel) is var st && st != 0)
        {
            Log.Write($"Bonjour の名乗りの取り消しの結果: {st}");
        }

        await WaitAsync(registration.Registered.Task, CompletionTimeout);

        // Deregistration is attempted only for a registration that reported success (0). Failed or
        // cancelled ones have nothing published to remove.
        if (registration.Registered.Task is { IsCompletedSuccessfully: true, Result: 0 }
            && DnsServiceDeRegister(registration.Request, 0) is var removed)
        {
            // For any return value other than DNS_REQUEST_PENDING, Deregistered never completes
            // here, so Finish keeps the registration.
            if (removed == DNS_REQUEST_PENDING) await WaitAsync(registration.Deregistered.Task, CompletionTimeout);
            else Log.Write($"Bonjour の名乗りを外せませんでした: {removed}");
        }

        // Finish decides from the task states whether the native memory can be freed now.
        Finish(registration);
    }

    /// <summary>
    /// A blocking version of RemoveAsync for Dispose. Task.Wait does not need the dispatcher,
    /// because OnCompleted completes the task sources directly on its own thread, so each wait
    /// lasts at most DisposeTimeout.
    /// </summary>
    private void RemoveNow(Registration registration)
    {
        if (!registration.Registered.Task.IsCompleted
            && DnsServiceRegisterCancel(registration.Cancel) is var st && st != 0)
        {
            Log.Write($"Bonjour の名乗りの取り消しの結果: {st}");
        }
        // 知らせが来なくても DisposeTimeout で切り上げる
        registration.Registered.Task.Wait(DisposeTimeout);

        if (registration.Registered.Task is { IsCompletedSuccessfully: true, Result: 0 }
            && DnsServiceDeRegister(registration.Request, 0) is var removed)
        {
            if (removed == DNS_REQUEST_PENDING) registration.Deregistered.Task.Wait(DisposeTimeout);
            else Log.Write($"Bonjour の名乗りを外せませんでした: {removed}");
        }

        Finish(registration);
    }

    private void Finish(Registration registration)
    {
        // 知らせがまだ来るかもしれないうちは、解放せずに残しておく
        if (!registration.Registered.Task.IsCompleted
            || (registration.Registered.Task.Result == 0 && !registration.Deregistered.Task.IsCompleted))
        {
            Log.Write("Bonjour の名乗りを外した知らせが来ませんでした");
            return;
        }

        // The entry leaves the dictionary before the memory is freed, so a late callback with this
        // context finds nothing and returns early.
        Forget(registration);
        registration.Free();
    }

    private void Forget(Registration registration)
    {
        lock (registrationsGate) registrations.Remove(registration.Context);
    }

    /// <summary>
    /// 終わるのを待つ。時間内に終わらなければ諦める。
    /// </summary>
    private static async Task WaitAsync(Task task, TimeSpan timeout)
    {
        // A timeout returns normally, and the caller then checks IsCompleted to see whether the
        // result arrived.
        try { await task.WaitAsync(timeout); }
        catch (TimeoutException) { }
    }

    /// <summary>名乗りに投げた依頼に入れた章が返ってくる。どのスレッドに来るかは決まっていない</summary>
    private void OnCompleted(uint status, nint context, nint returnedInstance)
    {
        // 返ってきた instance は使わないので、すぐ解放する
        if (returnedInstance != 0) DnsServiceFreeInstance(returnedInstance);

        Registration? registration;
        // The lookup happens under the lock because Forget may be removing the same entry on
        // another thread.
        lock (registrationsGate) registrations.TryGetValue(context, out registration);
        if (registration is null) return;

        // The first callback for a registration is taken as the registration result, and any later
        // one as the deregistration result.
        if (!registration.Registered.Task.IsCompleted)
        {
            if (status != 0) Log.Write($"Bonjour の名乗りの結果: {status}");
            // Failed is set before the task completes, so anyone who sees Registered completed
            // also sees the matching Failed value.
            registration.Failed = status != 0;
            registration.Registered.TrySetResult(status);
            dispatcher.InvokeAsync(() =>
            {
                // Results for a registration that has already been replaced or is being removed do
                // not touch the retry state.
                if (registration != current) return;
                if (status == 0)
                {
                    // For example, after three failures the next retry would wait 120 seconds, but
                    // one success here brings it back to 15.
                    failedAttempts = 0;
                    SetFailing(false);
                }
                else if (status != 1223) ScheduleRetry(); // 1223 は取り消されたとき
            });
        }
        else
        {
            if (status != 0) Log.Write($"Bonjour の名乗りを外した結果: {status}");
            registration.Deregistered.TrySetResult(status);
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Zeroing port makes any pending or future ScheduleRestart and RestartAsync return early.
        port = 0;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        nameTimer.Stop();
        restartWait?.Cancel();

        // This runs synchronously and does not take the semaphore, so it can block the caller for
        // up to two DisposeTimeout waits.
        if (current is { } it) { current = null; RemoveNow(it); }
    }

    // ─── 名乗り ───

    [LibraryImport("dnsapi.dll")]
    private static partial void DnsServiceFreeInstance(nint instance);

    [LibraryImport("dnsapi.dll")]
    private static partial uint DnsServiceRegister(nint request, nint cancel);

    [LibraryImport("dnsapi.dll")]
    private static partial uint DnsServiceRegisterCancel(nint cancel);

    [LibraryImport("dnsapi.dll")]
    private static partial uint DnsServiceDeRegister(nint request, nint cancel);

    [LibraryImport("dnsapi.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint DnsServiceConstructInstance(string serviceName, string hostName,
        nint ip4, nint ip6, ushort port, ushort priority, ushort weight,
        uint propertiesCount, nint keys, nint values);

    /// <summary>
    /// DNS_SERVICE_REGISTER_REQUEST。DnsServiceRegister から DnsServiceDeRegister
    /// までの間、解放せずに残しておかないといけない。
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DNS_SERVICE_REGISTER_REQUEST
    {
        public uint Version;                // DNS_QUERY_REQUEST_VERSION1
        public uint InterfaceIndex;         // 0 は全部のインターフェイスへ
        public nint pServiceInstance;       // DnsServiceConstructInstance の戻り値
        public nint pRegisterCompletionCallback;
        public nint pQueryContext;
        public nint hCredentials;
        public int unicastEnabled;          // フラグは 0/1 のいずれか
    }

    /// <summary>
    /// The cancel handle type that DnsServiceRegister and DnsServiceRegisterCancel receive as a
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DnsServiceCancel { public nint reserved; }

    /// <summary>
    /// The parameters match OnCompleted, which is the method kept in the callback field.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void DnsServiceRegisterComplete(uint status, nint context, nint instance);

    /// <summary>ひとつの登録で確保したものと、その状態</summary>
    private sealed class Registration
    {
        public nint Context, Instance, Request, Cancel;
        public nint Address, Address6, Keys, Values;
        public IPAddress? IPv4, IPv6;
        public bool Failed;

        /// <summary>TXT のキーと値に確保した文字列のメモリ</summary>
        public readonly List<nint> Strings = new();
        /// <summary>
        /// RunContinuationsAsynchronously stops the native callback thread from running awaiting
        /// code inline when OnCompleted calls TrySetResult.
        /// </summary>
        public readonly TaskCompletionSource<uint> Registered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<uint> Deregistered = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void SetTxt(string[] keys, string[] values)
        {
            // This expects values to have at least as many entries as keys. Each entry gets its
            // own UTF-16 string, and the pointer arrays hold their addresses.
            Keys = Marshal.AllocHGlobal(nint.Size * keys.Length);
            Values = Marshal.AllocHGlobal(nint.Size * values.Length);
            for (var index = 0; index < keys.Length; index++)
            {
                var k = Marshal.StringToHGlobalUni(keys[index]);
                var v = Marshal.StringToHGlobalUni(values[index]);
                Strings.Add(k); Strings.Add(v);
                Marshal.WriteIntPtr(Keys, index * nint.Size, k);
                Marshal.WriteIntPtr(Values, index * nint.Size, v);
            }
        }

        public void Free()
        {
            // Instance goes back through the DNS API's own free function, while every other
            // pointer is an HGlobal block.
            if (Instance != 0) DnsServiceFreeInstance(Instance);
            foreach (var memory in new[] { Request, Cancel, Address, Address6, Keys, Values }.Concat(Strings))
                if (memory != 0) Marshal.FreeHGlobal(memory);
            // Zeroing the fields means a second Free skips everything it already released.
            Instance = Request = Cancel = Address = Address6 = Keys = Values = 0;
            Strings.Clear();
        }
    }

    // ─── どこに向けて出すか ───

    /// <summary>
    /// 名乗りに使う IPv4 / IPv6 アドレスを選ぶ。ゲートウェイを持つインターフェイスを先に見る。
    /// 前に使った IPv6 アドレスがまだあれば、それを使い続ける。
    /// </summary>
    private static (IPAddress? IPv4, IPAddress? IPv6) CurrentAddresses(IPAddress? previousV6)
    {
        // -1 when the route lookup fails, in which case no interface gets the first-place sort.
        var best = BestInterfaceIndex();
        var all = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                && !IsVirtual(n)).ToList();

        var allProperties = all.Select(n => n.GetIPProperties()).ToList();
        // ゲートウェイを持つハードウェアのインターフェイスがあれば、それだけに絞る
        var hardware = allProperties.Where(HasGateway).Where(p => IsHardware(Index(p))).ToList();
        // If no hardware interface has a gateway, all filtered interfaces stay in the running.
        if (hardware.Count > 0) allProperties = hardware;
        // OrderBy is stable, so apart from moving the best interface first, the system's order is
        // kept.
        allProperties = allProperties.OrderBy(p => Index(p) == best ? 0 : 1).ToList();

        // 1 回り目：ゲートウェイを持っているもの
        // 2 回り目：すべて
        var withGateway = allProperties.Where(HasGateway).ToList();
        // The second pass repeats the gateway interfaces, but any of them with an address would
        // already have returned in the first pass.
        var passes = new[] { withGateway, allProperties };

        foreach (var pass in passes)
            foreach (var props in pass)
            {
                var v4 = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
                var allV6 = props.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6).ToList();

                // グローバルで使える状態のものから、一時アドレスを後回しにし、長く使えるものを先にする
                var usableV6 = allV6
                    .Where(a => IsGlobal(a.Address) && a.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred)
                    .OrderBy(a => IsTemporary(a) ? 1 : 0)
                    .ThenByDescending(a => a.AddressValidLifetime)
                    .ThenByDescending(a => a.AddressPreferredLifetime)
                    .ToList();

                IPAddress? v6 = null;
                // The previous address is kept only if it is still usable and is not a temporary
                // address.
                if (previousV6 is not null) v6 = usableV6.FirstOrDefault(a => a.Address.Equals(previousV6) && !IsTemporary(a))?.Address;
                v6 ??= (usableV6.FirstOrDefault()?.Address
                    // どれもなければリンクローカルのアドレス（fe80::）で名乗る
                    ?? allV6.FirstOrDefault(a => a.Address.IsIPv6LinkLocal)?.Address);

                // The first interface with either family wins, even if it has only one of them.
                if (v4 is not null || v6 is not null) return (v4, v6);
            }

        return (null, null);
    }

    /// <summary>ゲートウェイを持っているか</summary>
    private static bool HasGateway(IPInterfaceProperties p)
        => p.GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));

    /// <summary>一時アドレス（ルーター広告で得た、ランダムな後半を持つもの）か</summary>
    private static bool IsTemporary(UnicastIPAddressInformation a)
        => a.PrefixOrigin == PrefixOrigin.RouterAdvertisement
            && a.SuffixOrigin == SuffixOrigin.Random;

    private static bool IsVirtual(NetworkInterface nic)
        => new[] { "TAP-", "Wintun", "WireGuard", "VPN", "Host-Only", "VMware Network Adapter",
            "Npcap Loopback" }.Any(word =>
            (nic.Description + " " + nic.Name).Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// インターフェイスの番号。わからないときは -1。
    /// </summary>
    private static int Index(IPInterfaceProperties p)
    {
        // When the IPv4 query throws, for example on an interface without IPv4, the index comes
        // from the IPv6 properties instead.
        try { return p.GetIPv4Properties()?.Index ?? p.GetIPv6Properties()?.Index ?? -1; }
        catch (NetworkInformationException) { return p.GetIPv6Properties()?.Index ?? -1; }
    }

    private static int BestInterfaceIndex()
    {
        // 8.8.8.8 へ向かうときに OS が使うインターフェイス
        if (GetBestInterface(BitConverter.ToUInt32([8, 8, 8, 8], 0), out var index) != 0) return -1;
        // The four equal bytes give the same uint on either byte order.
        return (int)index;
    }

    [LibraryImport("iphlpapi.dll")]
    private static partial uint GetBestInterface(uint destination, out uint index);

    /// <summary>ハードウェアのインターフェイスか</summary>
    private static bool IsHardware(int index)
    {
        // An unknown index (-1) is never treated as hardware.
        if (index < 0) return false;
        var row = new byte[1352];      // MIB_IF_ROW2
        BitConverter.GetBytes((uint)index).CopyTo(row, 8);   // InterfaceIndex
        return GetIfEntry2(row) == 0 && (row[1152] & 1) != 0;  // InterfaceAndOperStatusFlags.HardwareInterface
    }

    [LibraryImport("iphlpapi.dll")]
    private static partial uint GetIfEntry2([In, Out] byte[] row);

    /// <summary>IPv6 のグローバルユニキャスト（2000::/3）か</summary>
    private static bool IsGlobal(IPAddress address) => (address.GetAddressBytes()[0] & 0xE0) == 0x20;

    /// <summary>登録名に使うときはピリオドとバックスラッシュをエスケープする</summary>
    private static string Escape(string label)
        => label.Replace(@"\", @"\\").Replace(".", @"\.");
}
