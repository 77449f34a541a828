using System.IO.Pipes;
using System.Text;

namespace Remocon.Service;

/// <summary>
/// 入力のサービスへの線（アプリの側）。POWER オフのあいだはつないだまま、10 秒ごとに止める知らせを
/// 送り直す（サービスは 30 秒黙った持ち主を外す）。サービスが無い・断られたときは記録して続ける。
/// </summary>
internal sealed class InputPipeClient
{
    private static readonly TimeSpan RepeatInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    // Disabling devices can take a few seconds on the service's side.
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);

    private readonly SemaphoreSlim gate = new(1, 1);
    private NamedPipeClientStream? pipe;
    private StreamReader? reader;
    private StreamWriter? writer;
    private Timer? repeat;
    private bool blocking;

    /// <summary>入力を止めてもらい、戻すまで知らせ続ける</summary>
    public async Task BlockAsync()
    {
        await gate.WaitAsync();
        try
        {
            blocking = true;
            await SendBlockAsync(quiet: false);
            repeat ??= new Timer(_ => _ = RepeatAsync(), null, RepeatInterval, RepeatInterval);
        }
        finally { gate.Release(); }
    }

    /// <summary>入力を戻してもらい、線を閉じる</summary>
    public async Task UnblockAsync()
    {
        await gate.WaitAsync();
        try
        {
            blocking = false;
            repeat?.Dispose();
            repeat = null;
            if (pipe is not null && await ExchangeAsync(InputPipe.UnblockCommand) is null)
                Log.Write("入力のサービスから、戻した返事が来ませんでした");
            Close();
        }
        finally { gate.Release(); }
    }

    private async Task RepeatAsync()
    {
        await gate.WaitAsync();
        try
        {
            // A dropped line (the service restarted) is made again here; failures stay quiet.
            if (blocking) await SendBlockAsync(quiet: true);
        }
        finally { gate.Release(); }
    }

    private async Task SendBlockAsync(bool quiet)
    {
        if (pipe is null && !await ConnectAsync(quiet)) return;
        var reply = await ExchangeAsync(InputPipe.BlockCommand);
        if (reply is null)
        {
            // The service closes a line from an exe it does not trust without a word.
            if (!quiet) Log.Write("入力のサービスに断られました。マウスなどは止まりません");
            Close();
            return;
        }
        // "ok N F": N devices held disabled, F that could not be.
        var parts = reply.Split(' ');
        if (parts[0] != "ok") Log.Write($"入力のサービスの返事: {reply}");
        else if (!quiet && parts.Length == 3 && parts[2] != "0") Log.Write($"入力のうち {parts[2]} 台を止められませんでした");
    }

    private async Task<bool> ConnectAsync(bool quiet)
    {
        var client = new NamedPipeClientStream(".", InputPipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await client.ConnectAsync((int)ConnectTimeout.TotalMilliseconds);
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            client.Dispose();
            if (!quiet) Log.Write($"入力のサービスにつなげません（入っていない・止まっている）。マウスなどは止まりません: {e.Message}");
            return false;
        }
        pipe = client;
        reader = new StreamReader(client, new UTF8Encoding(false), false, 1024, leaveOpen: true);
        writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        return true;
    }

    /// <summary>一行送って一行受ける。線が切れていれば null</summary>
    private async Task<string?> ExchangeAsync(string command)
    {
        try
        {
            await writer!.WriteLineAsync(command);
            using var timeout = new CancellationTokenSource(ReplyTimeout);
            return await reader!.ReadLineAsync(timeout.Token);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException)
        {
            return null;
        }
    }

    private void Close()
    {
        reader?.Dispose();
        writer?.Dispose();
        pipe?.Dispose();
        pipe = null;
        reader = null;
        writer = null;
    }
}
