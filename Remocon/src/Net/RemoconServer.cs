/*
 * Runs the TCP server for remote clients. Start binds a dual-mode socket on the fixed port, or on
 * any free port if that fails, and retries after a delay from ListenRetryRule that a network
 * address change can cut short. Each accepted connection from a local-range address becomes a
 * ClientSession. Its decoded messages reach Receive through the dispatcher, which checks the
 * version, opens sealed pair or unpair commands or authorizes the rest through PairingController,
 * then runs CommandHandler and sends the reply. Accept, Receive and the retry callback all run
 * through the dispatcher captured in the constructor.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Threading;
using Remocon.Core;

namespace Remocon.Net;

internal sealed class RemoconServer
{
    private readonly PairingController pairing;
    private readonly CommandHandler handler;
    private readonly Dispatcher dispatcher;
    private readonly List<ClientSession> sessions = [];
    private TcpListener listener;
    private CancellationTokenSource stopping;
    // 待ち受けの始め直しが続いた回数。始められたら 0 に戻す。
    private int listenFailures;
    // 待ちごとに作り直す取り消し。古い待ちが終わっても始め直さない。
    private bool watchingNetwork;
    private CancellationTokenSource retryWait;
    private bool stopped;

    public const int Port = 45373;

    public RemoconServer(PairingController pairing, CommandHandler handler)
    {
        this.pairing = pairing;
        this.handler = handler;
        // Captures the constructing thread's dispatcher; accepted clients, received messages and
        // retries are marshalled back to it, so that thread must run a dispatcher loop.
        dispatcher = Dispatcher.CurrentDispatcher;
    }

    // ポートが塞がれていて始められないときは、間をおいてやり直す。
    public void Start()
    {
        // Clearing stopped lets a retry scheduled by this call go ahead; Stop sets it so pending
        // retries give up.
        stopped = false;
        // The flag keeps repeated Start calls, including the retry's own call, from subscribing to
        // NetworkAddressChanged more than once.
        if (!watchingNetwork)
        {
            watchingNetwork = true;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }
        stopping = new CancellationTokenSource();
        // Tries the fixed Port first and falls back to port 0, letting the system pick a free
        // port; ListeningPort reports whichever was bound.
        listener = Listen(Port) ?? Listen(0);
        if (listener is null)
        {
            // Example: the first failure passes 1 to ListenRetryRule.Delay, the next passes 2, and
            // so on until a successful bind resets the count to 0.
            listenFailures++;
            var delay = ListenRetryRule.Delay(listenFailures);
            Log.Write($"待ち受けを始められません。{delay.TotalSeconds:0} 秒後にやり直します");
            // A fresh token for each wait. Storing it in retryWait lets a network change or Stop
            // cancel exactly this wait, and a later wait replaces it, so an older callback sees it
            // is stale.
            var wait = new CancellationTokenSource();
            retryWait = wait;
            _ = dispatcher.InvokeAsync(async () =>
            {
                // 網の変化で待ちが切られたときは、すぐに始め直す。
                // 古い待ちや、止めた後の待ちでは何もしない。
                try { await Task.Delay(delay, wait.Token); }
                catch (OperationCanceledException) { }
                // Cancellation by a network change falls through to an immediate restart;
                // cancellation by Stop is caught by the stopped check.
                if (retryWait != wait || stopped) return;
                retryWait = null;
                Start();
            });
            return;
        }
        listenFailures = 0;
        ListeningPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        Log.Write($"番号 {ListeningPort} で待ち受けます");
        // AcceptLoop is not awaited; it runs until stopping is cancelled or the listener is
        // stopped.
        _ = AcceptLoop(listener, stopping.Token);
        // Raised only after a successful bind, with the actual port, which may differ from Port
        // after the fallback.
        Listening?.Invoke(ListeningPort);
    }

    // 網が変わったら、やり直しの待ちを切ってすぐに始め直させる。
    private void OnNetworkAddressChanged(object sender, EventArgs e)
    {
        // The event can arrive on another thread, so the cancel is posted to the dispatcher, where
        // retryWait is written.
        _ = dispatcher.InvokeAsync(() => retryWait?.Cancel());
    }

    public void Stop()
    {
        // Set before cancelling retryWait so that the retry callback, when it resumes, returns
        // instead of calling Start.
        stopped = true;
        retryWait?.Cancel();
        retryWait = null;
        if (watchingNetwork)
        {
            watchingNetwork = false;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }
        // Cancelling ends AcceptLoop's pending accept; stopping the listener makes any accept in
        // progress throw, which the loop treats as a break.
        stopping?.Cancel();
        listener?.Stop();
        listener = null;
        // Iterates a copy because each Close raises Closed, whose handler removes that session
        // from sessions.
        foreach (var s in sessions.ToArray()) s.Close();
        sessions.Clear();
    }

    public void BroadcastState(ServerMessage state)
    {
        // Only authenticated sessions receive state, and each session's Send adds its own server
        // proof.
        foreach (var s in sessions.Where(s => s.IsAuthenticated).ToArray()) s.Send(state);
    }

    public event Action<int> ConnectionCountChanged;
    public event Action<int> Listening;
    public int ListeningPort { get; private set; }

    // 始められないとき null。
    private static TcpListener Listen(int port)
    {
        try
        {
            // DualMode on an IPv6Any socket also accepts IPv4 clients as IPv4-mapped addresses,
            // which LocalSubnets later unmaps.
            var l = new TcpListener(IPAddress.IPv6Any, port) { Server = { DualMode = true } };
            l.Start();
            return l;
        }
        catch (SocketException e)
        {
            Log.Write($"番号 {port} で待てません: {e.Message}");
            return null;
        }
    }

    private async Task AcceptLoop(TcpListener l, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await l.AcceptTcpClientAsync(token);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            catch (SocketException e)
            {
                // ここで抜けると、止めて動かし直すまで受けられなくなるので、少し待って続ける。
                Log.Write("接続を受けられません: " + e.Message);
                // Uses CancellationToken.None so the pause always completes; the while condition
                // then notices a stop.
                await Task.Delay(500, CancellationToken.None);
                continue;
            }
            try
            {
                if (!IsLocal(client))
                {
                    Log.Write($"家の外の住所からの接続を断りました（{(client.Client.RemoteEndPoint as IPEndPoint)?.Address}）");
                    client.Dispose();
                    continue;
                }
                // Disables Nagle so that short command lines go out immediately.
                client.NoDelay = true;
                // 相手が黙って消えた接続を、キープアライブで見つけて片づける。
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                // Probing starts after 30 seconds of silence, repeats every 10 seconds and gives
                // up after 3 unanswered probes, so a vanished peer is dropped about 60 seconds
                // after going quiet.
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
                // Awaiting the dispatcher call keeps changes to sessions on the dispatcher thread
                // and lets exceptions from Accept reach the catch below.
                await dispatcher.InvokeAsync(() => Accept(client));
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or IOException or InvalidOperationException)
            {
                // 受けた直後の接続を使えなくても、受ける側はこのまま続ける。
                client.Dispose();
                // 止めている最中なら抜ける。そうでなければ痕を残す。
                if (token.IsCancellationRequested) break;
                Log.Write("受けた接続を使えないので閉じました: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    // 家の中の網（この機械の網の範囲）からの接続かを見る。
    private static bool IsLocal(TcpClient client)
    {
        // A socket without an IPEndPoint peer is rejected.
        if (client.Client.RemoteEndPoint is not IPEndPoint remote) return false;
        var peer = remote.Address.GetAddressBytes();
        // 接続が通った網の住所も範囲に入れる。
        var local = (client.Client.LocalEndPoint as IPEndPoint)?.Address;
        // The client is admitted if it passes either the address-only rule or membership in one of
        // this machine's subnets.
        return LocalNetworkRule.IsLocal(peer) || LocalNetworkRule.IsLocal(peer, LocalSubnets(local));
    }

    // この機械の網の住所と範囲を集める。外へ出る道を持つ網と、接続が通った網だけを取る。
    private static List<LocalSubnet> LocalSubnets(IPAddress connectedVia)
    {
        // For IPv4 clients, the local endpoint of a dual-mode socket is IPv4-mapped, so it is
        // unmapped to match the adapters' IPv4 unicast addresses.
        var via = connectedVia is { IsIPv4MappedToIPv6: true } ? connectedVia.MapToIPv4() : connectedVia;
        var subnets = new List<LocalSubnet>();
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (n.OperationalStatus != OperationalStatus.Up
                || n.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            var properties = n.GetIPProperties();
            var routable = properties.GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
            // An adapter without a gateway still counts when it owns the address this connection
            // arrived on.
            var carriedConnection = via is not null && properties.UnicastAddresses.Any(u => u.Address.Equals(via));
            if (!routable && !carriedConnection) continue;
            foreach (var u in properties.UnicastAddresses)
            {
                var address = u.Address.GetAddressBytes();
                // Every IPv4 and IPv6 address of a kept adapter is added with its prefix length.
                if (address.Length is 4 or 16) subnets.Add(new LocalSubnet(address, u.PrefixLength));
            }
        }
        return subnets;
    }

    private void Accept(TcpClient client)
    {
        // Each session gets its own nonce and key pair, both sent in Hello before any client
        // message is handled.
        var session = new ClientSession(client, dispatcher);
        session.MessageReceived += m => Receive(m, session);
        // On close, the session leaves the list and the count is reported again, since it may have
        // been authenticated.
        session.Closed += () =>
        {
            sessions.Remove(session);
            ReportConnectionCount();
        };
        sessions.Add(session);
        // Messages that are read reach Receive through the dispatcher queue, so none is handled
        // before this method has sent Hello.
        session.Start();
        session.Send(new ServerMessage.Hello(session.Nonce, HostIdentity.ID, HostIdentity.DisplayName, RemoconProtocol.Platform, session.PairKey));
    }

    private void ReportConnectionCount()
    {
        // Counts only authenticated sessions, so connections still at Hello or pairing are left
        // out.
        ConnectionCountChanged?.Invoke(sessions.Count(s => s.IsAuthenticated));
    }

    private void Deauthenticate(ClientSession session)
    {
        // Reports only on a real change from authenticated to not authenticated.
        if (!session.IsAuthenticated) return;
        session.IsAuthenticated = false;
        ReportConnectionCount();
    }

    // 登録を消したときに開いている接続の認証も外す。残すと、消した手が認証済みのまま居られてしまう。
    public void ForgetClient(string clientID)
    {
        // Only sessions that are still authenticated for this client change; the count is reported
        // once, and not at all if none matched.
        var changed = false;
        foreach (var s in sessions.Where(s => s.IsAuthenticated && s.ClientID == clientID))
        {
            s.IsAuthenticated = false;
            changed = true;
        }
        if (changed) ReportConnectionCount();
    }

    private async Task Receive(ClientMessage message, ClientSession session)
    {
        if (message.Version != RemoconProtocol.Version)
        {
            session.Send(new ServerMessage.Error("版が合いません。アプリを最新にしてください"));
            return;
        }
        // Pair and Unpair skip Authorize: their identity comes from the sealed payload opened with
        // this session's key exchange, and they never mark the session authenticated.
        var pairing = message.Command is RemoconCommand.Pair or RemoconCommand.Unpair;
        if (pairing)
        {
            // 登録の指示は封をして届くので、開いてから扱う。
            if (message.ClientKey is null || message.Sealed is null)
            {
                session.Send(new ServerMessage.Error("版が合いません。アプリを最新にしてください"));
                return;
            }
            var secret = session.OpenPair(message.ClientKey, message.Sealed);
            if (secret is null)
            {
                session.Send(new ServerMessage.Error("読めない指示です"));
                return;
            }
            // Values from the sealed payload replace any plain ClientID, ClientName or Code sent
            // alongside.
            message = message with { ClientID = secret.ClientID, ClientName = secret.ClientName, Code = secret.Code };
        }
        else
        {
            var (auth, clientID) = this.pairing.Authorize(session.Nonce, message);
            if (auth == PairingController.Authorization.Unavailable)
            {
                session.Send(new ServerMessage.Error(RemoconPairingText.Unavailable));
                return;
            }
            // Rejected when denied, or when Seq is not newer than the last one accepted on this
            // connection, which blocks replays within it.
            if (auth == PairingController.Authorization.Denied || !RemoconAuth.IsNewer(message.Seq, session.LastSeq))
            {
                session.Send(new ServerMessage.Error("認証されていません", HostIdentity.ID, HostIdentity.DisplayName));
                return;
            }
            session.LastSeq = message.Seq;
            // Only the first authorized message decides; later ones cannot set or change the
            // challenge until ResetProofBinding.
            if (!session.ProofDecided)
            {
                session.ProofDecided = true;
                // 証しの結びは、接続の最初の一件で一度だけ決める。
                if (RemoconAuth.IsChallenge(message.Challenge) && clientID is not null)
                {
                    var token = this.pairing.TokenFor(clientID);
                    // Without a token for this client, the session stays unbound and its State
                    // messages go out without a server proof.
                    if (token is not null)
                    {
                        session.Challenge = message.Challenge;
                        session.Token = token;
                    }
                }
            }
            session.ClientID = clientID;
            message = message with { ClientID = clientID };
        }
        // The first successful non-pairing message flips the session to authenticated and reports
        // the new count.
        if (!pairing && !session.IsAuthenticated)
        {
            session.IsAuthenticated = true;
            ReportConnectionCount();
        }
        try
        {
            var response = await handler.HandleAsync(message);
            if (response is not null)
            {
                if (response is ServerMessage.Paired paired)
                {
                    // 登録し直したら、結びと認証を解いて始めからやり直させる。
                    session.ResetProofBinding();
                    Deauthenticate(session);
                    // The new token is sealed with the key OpenPair stored. The plain Token field
                    // is emptied so the token travels only sealed, and with no stored key the
                    // reply becomes an error.
                    var sealedToken = session.SealPaired(paired.Token);
                    response = sealedToken is null ? new ServerMessage.Error("読めない指示です") : paired with { Token = "", Sealed = sealedToken };
                }
                session.Send(response);
            }
            else if (message.Command == RemoconCommand.Pair)
            {
                // 返事がまだ出ていないときは、出たときに送る。
                this.pairing.WaitForCode(session.Send);
            }
        }
        catch (Exception e) { Log.Write($"指示 {message.Command} の途中で失敗: {e}"); }
    }
}

/// <summary>
/// Owns one client connection: it reads line-framed messages, writes replies one at a time, holds
/// the pairing key exchange and per-connection auth state, and raises Closed once.
/// </summary>
internal sealed class ClientSession
{
    private TcpClient client;
    private Dispatcher dispatcher;
    private readonly LineBuffer buffer = new();
    /// <summary>
    /// Serializes writes so that two Sends never interleave bytes on the stream.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private bool closed;
    /// <summary>
    /// Key pair for this connection only; its public half goes out in Hello, and it is disposed on
    /// Close.
    /// </summary>
    private readonly System.Security.Cryptography.ECDiffieHellman pairKey;
    /// <summary>
    /// Set only after a sealed pair message has opened; SealPaired needs it.
    /// </summary>
    private byte[] pairSessionKey;

    public ClientSession(TcpClient client, Dispatcher dispatcher)
    {
        this.client = client;
        this.dispatcher = dispatcher;
        Nonce = RemoconAuth.MakeNonce();
        pairKey = RemoconPairingCrypto.MakeKey();
    }

    public string Nonce { get; }
    public string PairKey => RemoconPairingCrypto.PublicKey(pairKey);

    // 開けたときだけ鍵を覚え、返事の封に使う。
    public PairSecret OpenPair(string clientKey, string sealedText)
    {
        // Derives the shared key from this session's private key, the client's public key and the
        // nonce; on any failure nothing is stored.
        var session = RemoconPairingCrypto.SessionKey(pairKey, clientKey, Nonce);
        if (session is null) return null;
        var secret = RemoconPairingCrypto.OpenPair(sealedText, session);
        if (secret is null) return null;
        pairSessionKey = session;
        return secret;
    }

    public string SealPaired(string token)
    {
        var session = pairSessionKey;
        return session is null ? null : RemoconPairingCrypto.SealPaired(new(token), session);
    }

    public int? LastSeq { get; set; }
    // 最初の一件で決めた結び。
    public string Challenge { get; set; }
    public string Token { get; set; }
    public bool ProofDecided { get; set; }

    // 登録し直したときは結びを解き、次の一件で決め直す。
    public void ResetProofBinding()
    {
        Challenge = null;
        Token = null;
        ProofDecided = false;
    }
    public event Action<ClientMessage> MessageReceived;
    public event Action Closed;

    // 結びが決まっていれば、状態に機械側の証しを添える。送る順は SendAsync の門で守る。
    public void Send(ServerMessage message)
    {
        if (closed) return;
        // The proof is added only to State messages, and only when both Challenge and Token are
        // bound; missing Extras become StateExtras.None first.
        if (message is ServerMessage.State state && Challenge is { } challenge && Token is { } token)
            message = state with { Extras = (state.Extras ?? StateExtras.None) with { ServerProof = RemoconAuth.ServerProof(token, Nonce, challenge) } };
        // The caller does not wait for the write; failures surface as Close.
        _ = SendAsync(LineCodec.Encode(message));
    }

    private async Task SendAsync(byte[] data)
    {
        await sendGate.WaitAsync();
        try
        {
            // Rechecked inside the gate because Close may have run while this write waited.
            if (closed) return;
            await client.GetStream().WriteAsync(data);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // A failed write closes the session on the dispatcher thread, where Closed handlers
            // change the server's session list.
            await dispatcher.InvokeAsync(Close);
        }
        finally { sendGate.Release(); }
    }

    public bool IsAuthenticated { get; set; }
    public string ClientID { get; set; }

    public void Start() => _ = ReceiveLoop();

    public void Close()
    {
        // The send path, the receive loop and Stop can each call Close, but only the first call
        // disposes and raises Closed.
        if (closed) return;
        closed = true;
        client.Dispose();
        pairKey.Dispose();
        Closed?.Invoke();
    }

    private async Task ReceiveLoop()
    {
        // Reads up to 16 KiB at a time; LineBuffer keeps partial lines across reads and yields
        // only complete ones.
        var chunk = new byte[16 * 1024];
        try
        {
            var stream = client.GetStream();
            while (!closed)
            {
                var n = await stream.ReadAsync(chunk);
                // Zero bytes means the peer closed its side.
                if (n == 0) break;
                foreach (var line in buffer.Append(chunk.AsSpan(0, n)))
                {
                    ClientMessage message;
                    try { message = LineCodec.DecodeClient(line); }
                    catch (ProtocolFormatException)
                    {
                        // A malformed line gets an error reply, and reading continues with the
                        // next line.
                        Send(new ServerMessage.Error("読めない指示です"));
                        continue;
                    }
                    // Each message is dispatched before the next line is taken, so handlers start
                    // in arrival order.
                    await dispatcher.InvokeAsync(() => MessageReceived?.Invoke(message));
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        // Every way out of the loop (end of stream, a read error or a close) ends with Close on
        // the dispatcher.
        await dispatcher.InvokeAsync(Close);
    }
}
