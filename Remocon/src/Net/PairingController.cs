using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Threading;
using Remocon.Core;
using Remocon.Native;
using Remocon.Storage;
using Remocon.UI;

namespace Remocon.Net;

/// <summary>
/// 登録した iPhone の一覧と、4桁の番号での登録。番号は PC の画面に出し、iPhone で打ってもらう。
/// 登録の流れは一つの <see cref="PairingGuard"/> が受け持つ。
/// </summary>
internal sealed class PairingController
{
    public enum Authorization { Allowed, Denied, Unavailable }

    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly PairingGuard guard = new();
    private Dictionary<string, string>? clients;
    private PairingWindow? window;
    private DispatcherTimer? expiry;
    // 番号を出したときの接続へ、取りやめ・時間切れを知らせる先。
    private Action<ServerMessage>? waiting;
    private DateTime? canceledAt;

    /// <summary>iPhone を登録した（ID、合い言葉）</summary>
    public event Action<string, string>? ClientPaired;

    /// <summary>iPhone の登録を消した（ID）</summary>
    public event Action<string>? ClientUnpaired;

    /// <summary>登録の一覧。読めなかったときは null で、次にまた読む</summary>
    private Dictionary<string, string>? Clients => clients ??= TokenStore.Load();

    public (Authorization, string?) Authorize(string nonce, ClientMessage m)
    {
        if (Clients is not { } list) return (Authorization.Unavailable, null);
        return RemoconAuth.Match(list, nonce, m) is { } id ? (Authorization.Allowed, id) : (Authorization.Denied, null);
    }

    public string? TokenFor(string clientID) => Clients?.GetValueOrDefault(clientID);

    /// <summary>番号を出した登録の返事（取りやめ・時間切れ）を、この送り先に出す</summary>
    public void WaitForCode(Action<ServerMessage> send)
    {
        if (window is null)
        {
            send(new ServerMessage.Error(RemoconPairingText.Canceled));
            return;
        }
        waiting = send;
    }

    /// <summary>登録の指示。番号が無ければ番号を出し（返事は null）、あれば確かめる</summary>
    public ServerMessage? Pair(ClientMessage m)
    {
        var clientID = m.ClientID ?? "";
        var now = DateTime.UtcNow;
        if (m.Code is not { } code) return Begin(clientID, m.ClientName, now);

        var outcome = guard.Check(clientID, code, now);
        if (outcome != PairingGuard.Outcome.Accepted)
        {
            if (outcome is PairingGuard.Outcome.TooManyMisses or PairingGuard.Outcome.Expired) End();
            return new ServerMessage.Error(PairingGuard.ErrorText(outcome)!);
        }
        End();
        if (Clients is not { } list) return new ServerMessage.Error(RemoconPairingText.Unavailable);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var previous = list.GetValueOrDefault(clientID);
        list[clientID] = token;
        if (!TokenStore.Save(list))
        {
            if (previous is null) list.Remove(clientID); else list[clientID] = previous;
            return new ServerMessage.Error(RemoconPairingText.Unavailable);
        }
        Log.Write($"iPhone（{clientID}）を登録しました");
        ClientPaired?.Invoke(clientID, token);
        return new ServerMessage.Paired(token, RemoconProtocol.Platform, HostIdentity.ID, HostIdentity.DisplayName);
    }

    /// <summary>登録を消す。返事はしない</summary>
    public void Unpair(string clientID)
    {
        if (Clients is not { } list || !list.Remove(clientID)) return;
        TokenStore.Save(list);
        Log.Write($"iPhone（{clientID}）の登録を消しました");
        ClientUnpaired?.Invoke(clientID);
    }

    private ServerMessage? Begin(string clientID, string? clientName, DateTime now)
    {
        if (Win32.WTSGetActiveConsoleSessionId() != (uint)Process.GetCurrentProcess().SessionId)
            return new ServerMessage.Error(RemoconPairingText.NotInFront);
        if (Clients is null) return new ServerMessage.Error(RemoconPairingText.Unavailable);
        if (canceledAt is { } at && now - at < RemoconPairingText.Lockout)
            return new ServerMessage.Error(RemoconPairingText.Canceled);
        var code = RandomNumberGenerator.GetInt32(10000).ToString("D4", CultureInfo.InvariantCulture);
        if (guard.Begin(clientID, code, now) is { } refused) return new ServerMessage.Error(refused);

        // The same client starting again replaces the shown code.
        window?.CloseQuietly();
        waiting = null;
        window = new PairingWindow(clientName ?? clientID, code, Cancel);
        window.Show();
        window.Activate();
        expiry?.Stop();
        // This constructor starts the timer.
        expiry = new DispatcherTimer(PairingGuard.Lifetime, DispatcherPriority.Normal, (_, _) => Expire(), dispatcher);
        return null;
    }

    /// <summary>PC の前の人が登録をやめた（ボタン・Esc・窓を閉じた）</summary>
    private void Cancel()
    {
        if (window is null) return;
        canceledAt = DateTime.UtcNow;
        guard.Close();
        Finish(new ServerMessage.Error(RemoconPairingText.Canceled));
    }

    private void Expire()
    {
        if (!guard.IsExpired(DateTime.UtcNow)) return;
        guard.Close();
        Finish(new ServerMessage.Error(RemoconPairingText.Expired));
    }

    /// <summary>番号の窓を静かに閉じ、待っている接続へ知らせる</summary>
    private void Finish(ServerMessage reply)
    {
        var send = waiting;
        End();
        send?.Invoke(reply);
    }

    private void End()
    {
        expiry?.Stop();
        expiry = null;
        waiting = null;
        var shown = window;
        window = null;
        shown?.CloseQuietly();
    }
}
