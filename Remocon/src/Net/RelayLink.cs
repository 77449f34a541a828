/*
 * Keeps one WebSocket connection from this PC to a relay, answers the commands that arrive on it
 * through a CommandHandler, and reconnects after failures with delays chosen by RemoconRelay.
 * Connect creates a socket and starts RunAsync, which connects, gathers message frames and passes
 * each complete message to HandleAsync without waiting for it. When the loop ends for the socket
 * that is still current, Fail classifies the cause, counts the failure and calls ScheduleRetry.
 * ScheduleRetry and RetryAfterAsync share the retry token source and retryAt, and a retry reaches
 * Connect only if its source is still the current one. The socket field marks which connection is
 * current: each async path compares its own socket against it before acting, and writes to the
 * socket are serialized through a single-slot semaphore.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Remocon.Core;

namespace Remocon.Net;

/// <summary>
/// このパソコンを中継につなぐ線。
/// つながっているあいだは線がいちばん大きな耳になり、外の人と家の中の人の両方から
/// 同じ指示を、同じ応答で受ける（見た目と、うけつける範囲の定めは Remocon.Core にある）。
/// </summary>
internal sealed class RelayLink
{
    /// <summary>
    /// PingInterval and PongTimeout set the socket's keep-alive; PongTimeout also bounds the probe
    /// send.
    /// </summary>
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan PongTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// client, hostName and token build the connect URI through RemoconRelay.PcUri; client also
    /// tags the log lines.
    /// </summary>
    private readonly string client;
    private readonly string token;
    private readonly string hostName;
    private readonly CommandHandler handler;
    private readonly Dispatcher dispatcher;
    /// <summary>１通ずつ、順に送る。</summary>
    private readonly SemaphoreSlim sending = new(1, 1);
    /// <summary>
    /// Setting this to null or to a new socket retires older receive loops, probes and replies,
    /// which all check it before acting.
    /// </summary>
    private ClientWebSocket? socket;
    /// <summary>
    /// Cancelling or replacing this source invalidates every older RetryAfterAsync run.
    /// </summary>
    private CancellationTokenSource? retry;
    private DispatcherTimer? stableTimer;
    /// <summary>
    /// Consecutive failures passed to RetryDelay; the stable timer resets it after StableAfter, and
    /// so does an address change while disconnected.
    /// </summary>
    private int failures;
    private bool closed;
    private bool suspended;
    private bool connectedBeforeSuspend;
    /// <summary>
    /// When the pending retry fires; Suspend cancels the retry but keeps this value so that Resume
    /// can rearm the remaining wait.
    /// </summary>
    private DateTimeOffset? retryAt;
    /// <summary>
    /// These two flags are true while the pending retry follows a replaced close or a daily limit,
    /// so that AddressChanged does not shorten that wait.
    /// </summary>
    private bool waitingReplaced;
    private bool waitingForReset;
    public string Token => token;
    public string HostName => hostName;

    public RelayLink(
        string client,
        string token,
        string hostName,
        CommandHandler handler,
        Dispatcher dispatcher)
    {
        this.client = client;
        this.token = token;
        this.hostName = hostName;
        this.handler = handler;
        this.dispatcher = dispatcher;
    }

    /// <summary>つなぎにゆく。つながっているあいだと、使えない印があるあいだは何もしない。</summary>
    public void Connect()
    {
        // A non-null socket includes one that is still connecting, so a second call does not open
        // a parallel connection.
        if (closed || suspended || socket is not null)
        {
            return;
        }
        // Drops any pending retry so that it cannot call Connect again after this call.
        retry?.Cancel();
        retry = null;
        retryAt = null;
        waitingForReset = false;
        waitingReplaced = false;
        ClientWebSocket ws;
        try
        {
            ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = PingInterval;
            ws.Options.KeepAliveTimeout = PongTimeout;
            // 日いっぱいの印をもらったときは、拒まれた応答の状態と題名も読む。
            ws.Options.CollectHttpResponseDetails = true;
        }
        catch (Exception exception)
        {
            Log.Write($"中継の接続を作れませんでした（{client}）: {exception.GetType().Name}: {exception.Message}");
            // A construction failure counts as Unreachable using the current count; failures is
            // not incremented here.
            ScheduleRetry(RemoconRelay.RetryDelay(RemoconRelay.Failure.Unreachable, failures, null, DateTimeOffset.UtcNow));
            return;
        }
        // socket is set before RunAsync starts, so RunAsync's later socket != ws check detects a
        // Close or Suspend made while it was connecting.
        socket = ws;
        _ = RunAsync(ws);
    }

    /// <summary>いま使えているネットワークが変わったときに呼ぶ。つながっていれば、その道を確かめる。</summary>
    public void AddressChanged()
    {
        if (closed || suspended)
        {
            return;
        }
        var ws = socket;
        if (ws is not null)
        {
            // While connected, the route is tested with a small send instead of reconnecting.
            _ = ProbeAsync(ws);
            return;
        }
        // A wait for a daily limit or a replaced close is kept as it is.
        if (waitingForReset || waitingReplaced)
        {
            return;
        }
        // On a new network while disconnected, the count is reset and a retry after
        // AddressChangeDelay replaces any pending one.
        failures = 0;
        ScheduleRetry(RemoconRelay.AddressChangeDelay);
    }

    private async Task ProbeAsync(ClientWebSocket ws)
    {
        await sending.WaitAsync();
        try
        {
            // Only the current open socket is probed; stale sockets are left to their own loops.
            if (socket != ws || ws.State != WebSocketState.Open)
            {
                return;
            }
            using var timeout = new CancellationTokenSource(PongTimeout);
            // Sends an empty JSON object; a failure or a send that takes longer than PongTimeout
            // lands in the catch.
            await ws.SendAsync("{}"u8.ToArray(), WebSocketMessageType.Text, true, timeout.Token);
        }
        catch (Exception)
        {
            // 古い道の切れ方がわからないときは、受けじるが生き残らないように、その道を切る。
            try { ws.Abort(); } catch (Exception) { }
        }
        finally
        {
            sending.Release();
        }
    }

    /// <summary>あいさつして切る。つなぎ直しはしない（マシンを起こさない）。</summary>
    public void Suspend()
    {
        if (closed || suspended)
        {
            return;
        }
        suspended = true;
        // Only the retry itself is cancelled; retryAt and the waiting flags stay for Resume.
        retry?.Cancel();
        retry = null;
        stableTimer?.Stop();
        var ws = socket;
        socket = null;
        connectedBeforeSuspend = ws is not null;
        if (ws is null)
        {
            return;
        }
        try
        {
            // Waits at most one second for the close frame; Dispose then ends the receive loop,
            // which sees socket != ws and skips Fail.
            ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, null, CancellationToken.None)
                .Wait(TimeSpan.FromSeconds(1));
        }
        catch (Exception) { } // ネットワークがすでに落ちていてもよい
        ws.Dispose();
    }

    /// <summary>起きたマシンではつなぎ直す。次の日を待っていたなら、その刻まで。</summary>
    public void Resume()
    {
        if (closed || !suspended)
        {
            return;
        }
        suspended = false;
        // A connection that was live before the suspend is reopened after AddressChangeDelay.
        if (connectedBeforeSuspend)
        {
            connectedBeforeSuspend = false;
            ScheduleRetry(RemoconRelay.AddressChangeDelay);
            return;
        }
        if (retryAt is { } at)
        {
            // ScheduleRetry clears both waiting flags, so they are saved and restored to keep
            // AddressChanged from cutting this wait short. A deadline already past gives a zero
            // delay.
            var waitingToReset = waitingForReset;
            var waitingToReplace = waitingReplaced;
            var wait = at - DateTimeOffset.UtcNow;
            ScheduleRetry(wait > TimeSpan.Zero ? wait : TimeSpan.Zero);
            waitingForReset = waitingToReset;
            waitingReplaced = waitingToReplace;
        }
    }

    /// <summary>設定を消す（ログアウト・登録のやり直し）とき。戻らない。</summary>
    public void Close()
    {
        // closed is permanent: Connect, AddressChanged, Suspend and Resume return early, and Fail
        // stops before scheduling.
        closed = true;
        retry?.Cancel();
        retry = null;
        stableTimer?.Stop();
        var ws = socket;
        socket = null;
        if (ws is null)
        {
            return;
        }
        try
        {
            ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, null, CancellationToken.None)
                .Wait(TimeSpan.FromSeconds(1));
        }
        catch (Exception) { } // 切れていてもよい
        ws.Dispose();
    }

    private async Task RunAsync(ClientWebSocket ws)
    {
        var connected = false;
        var replaced = false;
        try
        {
            using (var timeout = new CancellationTokenSource(ConnectTimeout))
            {
                // If the connect takes longer than ConnectTimeout, the OperationCanceledException
                // goes to the catch and then to Fail.
                await ws.ConnectAsync(RemoconRelay.PcUri(client, hostName, token), timeout.Token);
            }
            if (socket != ws)
            {
                return; // つなぐあいだに Close された
            }
            connected = true;
            Log.Write($"中継につなぎました（{client}）");
            // しばらくつながったままなら、失敗の数を戻す。
            stableTimer?.Stop();
            // The timer runs on the dispatcher; the socket == ws check keeps a timer that belongs
            // to a stale connection from resetting the count.
            stableTimer = new DispatcherTimer(RemoconRelay.StableAfter, DispatcherPriority.Normal,
                (sender, _) =>
                {
                    if (sender is DispatcherTimer timer)
                    {
                        timer.Stop();
                    }
                    if (socket == ws)
                    {
                        failures = 0;
                    }
                }, dispatcher);
            stableTimer.Start();
            // Frames are appended to message until EndOfMessage, so a 40 KiB message takes at
            // least three 16 KiB reads and is copied out once.
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (socket == ws && ws.State == WebSocketState.Open)
            {
                var received = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    // A close whose description is exactly "replaced" is passed to Fail, which
                    // maps it to Failure.Replaced.
                    replaced = ws.CloseStatusDescription == "replaced";
                    break;
                }
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                {
                    continue;
                }
                var text = message.ToArray();
                // Emptied so that the next message starts fresh; HandleAsync keeps its own copy.
                message.SetLength(0);
                _ = HandleAsync(text, ws); // 答えを待たずに、次を受ける
            }
        }
        catch (Exception exception)
        {
            if (!connected && exception is not (
                WebSocketException or OperationCanceledException or IOException or HttpRequestException or ObjectDisposedException))
            {
                // つなぐ前の、思いがけない失敗だけをログに残す。
                Log.Write($"中継につなぐ途中で失敗しました（{client}）: {exception.GetType().Name}: {exception.Message}");
            }
        }
        // Only the current socket fails and reschedules; if Close, Suspend or a newer Connect
        // changed socket, this run ends quietly.
        if (socket == ws)
        {
            Fail(ws, replaced);
        }
    }

    private async Task HandleAsync(byte[] text, ClientWebSocket ws)
    {
        string id;
        ClientMessage message;
        try
        {
            // The envelope must be an object with a string "id" and a "message"; the raw JSON of
            // message is re-encoded as UTF-8 for LineCodec.DecodeClient.
            using var document = System.Text.Json.JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("id", out var idElement)
                || idElement.ValueKind != System.Text.Json.JsonValueKind.String
                || !root.TryGetProperty("message", out var messageElement))
            {
                return; // 作りかけの指示は無かったこと
            }
            id = idElement.GetString()!;
            message = LineCodec.DecodeClient(
                System.Text.Encoding.UTF8.GetBytes(messageElement.GetRawText()));
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or ProtocolFormatException)
        {
            return; // 作りかけの指示は無かったこと
        }
        ServerMessage reply;
        // The allow check runs before the handler, so a refused command never reaches it.
        if (!RemoconRelay.IsAllowed(message.Command))
        {
            // 外から許されない指示は、ここで弾く。
            reply = new ServerMessage.Error("外からは変えられません");
        }
        else
        {
            try
            {
                // A null result from HandleAsync is answered with the current state.
                reply = await handler.HandleAsync(message) ?? await handler.CurrentStateAsync();
            }
            catch (Exception exception)
            {
                Log.Write($"中継からの指示 {message.Command} の途中で失敗しました: {exception.GetType().Name}: {exception.Message}");
                reply = new ServerMessage.Error("パソコンで失敗しました");
            }
        }
        // The id is JSON-escaped by Serialize and the reply is inserted as raw JSON, for example
        // {"id":"a1","reply":{...}}.
        var envelope =
            $"{{\"id\":{System.Text.Json.JsonSerializer.Serialize(id)},\"reply\":{System.Text.Encoding.UTF8.GetString(LineCodec.Encode(reply))}}}";
        // Shares the lock with ProbeAsync so that two writes never interleave on the socket.
        await sending.WaitAsync();
        try
        {
            if (socket != ws || ws.State != WebSocketState.Open)
            {
                return; // 答えるあいだに置きかえられた
            }
            await ws.SendAsync(System.Text.Encoding.UTF8.GetBytes(envelope), WebSocketMessageType.Text,
                true, CancellationToken.None);
        }
        catch (Exception exception) when (
            exception is WebSocketException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            // 送るあいだに切れた。もう一度の試みは線の終わりが受け持つ。
        }
        finally
        {
            sending.Release();
        }
    }

    private void Fail(ClientWebSocket ws, bool replaced)
    {
        stableTimer?.Stop();
        // These defaults mean no status code, no Retry-After value and no daily limit.
        var code = 0;
        string? retryAfter = null;
        var dailyLimit = false;
        try
        {
            // Status and headers are read before Abort and Dispose, which come next. Only a
            // refused upgrade gives a code; a plain network drop, also after a successful upgrade
            // (101), leaves it 0.
            code = ws.HttpStatusCode == System.Net.HttpStatusCode.SwitchingProtocols ? 0 : (int)ws.HttpStatusCode;
            // 拒まれた答え（つなぎ直しや日いっぱい）は、閉じるまえに状態と題名を読んでおく。
            dailyLimit = RemoconRelay.IsDailyLimit(code, ws.HttpResponseHeaders);
            // Takes the first value of a Retry-After header, matching the name without regard to
            // case; the result is null if there is none.
            retryAfter = ws.HttpResponseHeaders?
                .FirstOrDefault(h => string.Equals(h.Key, "Retry-After", StringComparison.OrdinalIgnoreCase)).Value?
                .FirstOrDefault();
        }
        catch (Exception) { } // 読めなかったら、ふつうのやり直し
        try { ws.Abort(); } catch (Exception) { } // もう切れていてもよい
        ws.Dispose();
        // Cleared after disposal; RunAsync calls Fail only while socket == ws, so Fail runs once
        // per socket.
        socket = null;
        if (closed)
        {
            return;
        }
        // Precedence: daily limit, then 429, then a replaced close, then no code, otherwise
        // rejected. For example, a 429 without a daily limit gives ShortLimit, a 403 gives
        // Rejected, and a plain drop gives Unreachable.
        var failure = dailyLimit
            ? RemoconRelay.Failure.DailyLimit
            : code == 429 ? RemoconRelay.Failure.ShortLimit
            : replaced ? RemoconRelay.Failure.Replaced
            : code == 0 ? RemoconRelay.Failure.Unreachable
            : RemoconRelay.Failure.Rejected;
        // The delay uses the count before the increment, so the first failure passes 0.
        var wait = RemoconRelay.RetryDelay(failure, failures, retryAfter, DateTimeOffset.UtcNow);
        failures++;
        Log.Write($"中継から切れました（{client}。{(code == 0 ? "" : $"{code} ")}{(replaced ? "置きかえられた " : "")}{wait.TotalSeconds:0} 秒後につなぎ直します）");
        ScheduleRetry(wait);
        // Set after ScheduleRetry, because ScheduleRetry clears both flags.
        waitingForReset = dailyLimit;
        waitingReplaced = failure == RemoconRelay.Failure.Replaced;
    }

    private void ScheduleRetry(TimeSpan delay)
    {
        // The older run ends on cancellation, or, if its wait has already ended, it is stopped by
        // the retry != cts check.
        retry?.Cancel();
        waitingForReset = false;
        waitingReplaced = false;
        var cts = new CancellationTokenSource();
        retry = cts;
        retryAt = DateTimeOffset.UtcNow + delay;
        _ = RetryAfterAsync(retryAt.Value, cts);
    }

    /// <summary>
    /// 決めた刻まで、長くても1分ずつ区切って待つ。
    /// その刻になったら、つなぎにゆく。
    /// </summary>
    private async Task RetryAfterAsync(DateTimeOffset at, CancellationTokenSource cts)
    {
        try
        {
            while (true)
            {
                var wait = at - DateTimeOffset.UtcNow;
                if (wait <= TimeSpan.Zero)
                {
                    break;
                }
                // Waits in steps of at most one minute, rereading the clock each time, so a
                // 150-second delay runs as 60, 60 and 30 seconds, and a clock jump is caught at
                // the next step.
                await Task.Delay(wait < TimeSpan.FromMinutes(1) ? wait : TimeSpan.FromMinutes(1), cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Connect runs through the dispatcher; a retry that was cancelled or replaced after its
        // wait ended is dropped by the check inside.
        await dispatcher.InvokeAsync(() =>
        {
            if (retry != cts)
            {
                return; // そのあいだに古いものになった
            }
            retry = null;
            retryAt = null;
            Connect();
        });
    }
}
