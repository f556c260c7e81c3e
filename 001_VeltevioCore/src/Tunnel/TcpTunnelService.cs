/*
 * Relays TCP connections through a message channel. On the viewer side, a loopback listener
 * accepts local sockets, or a virtual pipe is opened with callbacks, and each connection sends an
 * "open" message with the target host and port, waits for an "open_ack", then streams bytes as
 * base64 "data" chunks. On the host side, an incoming "open" connects to the target and pumps that
 * socket's bytes back. Every live connection is a pipe keyed by connection id in one concurrent
 * dictionary, and HandleIncomingTunnelMessageAsync routes "open_ack", "data" and "close" to it by
 * that id. Listeners sit in a second dictionary tied to a session, so StopAllForSession can tear
 * down both.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Veltevio.Core.Protocol;

namespace Veltevio.Core.Tunnel;

/// <summary>TCP tunnel between host and viewer over signaling relay.
/// Entry side (127.0.0.1:port) ↔ exit side (host→target, default 127.0.0.1).</summary>
public sealed class TcpTunnelService : IAsyncDisposable
{
    /// <summary>
    /// Checked by CountSessionPipes before accepting a socket, opening a virtual pipe or serving a
    /// host-side open; with an empty session id the count covers every pipe.
    /// </summary>
    public const int MaxPipesPerSession = 64;
    /// <summary>
    /// Loopback port that host-side opens may not reach; zero or below disables the check. It is
    /// applied to the requested host name before connecting and again to the resolved remote
    /// endpoint after connecting.
    /// </summary>
    public int BlockedLocalTargetPort { get; set; }

    /// <summary>
    /// Per-listener state. ActiveConnections and BytesTransferred are plain fields so Interlocked
    /// can update them from concurrent pipe tasks.
    /// </summary>
    private sealed class ViewerListenerEntry
    {
        public required string TunnelId { get; init; }
        public required string SessionId { get; init; }
        public required int LocalPort { get; init; }
        public required string TargetHost { get; init; }
        public required int TargetPort { get; init; }
        public required TcpListener Listener { get; init; }
        public required CancellationTokenSource Cts { get; init; }
        public required Func<TunnelChannelMessage, Task> SendAsync { get; init; }
        public int ActiveConnections;
        public long BytesTransferred;
    }

    /// <summary>
    /// One tunneled connection. Socket pipes carry Client and Stream, virtual pipes carry the two
    /// callbacks instead, and host-side pipes have neither ParentListener nor OpenAckTcs.
    /// </summary>
    private sealed class TunnelSocketPipe : IDisposable
    {
        public required string ConnectionId { get; init; }
        public required string SessionId { get; init; }
        public TcpClient? Client { get; init; }
        public NetworkStream? Stream { get; init; }
        public Func<byte[], Task>? VirtualInboundCallback { get; init; }
        public Action? VirtualCloseCallback { get; init; }
        /// <summary>
        /// Cancelled by Dispose, which ends any pump or ack wait linked to this token.
        /// </summary>
        public CancellationTokenSource PipeCts { get; } = new();
        /// <summary>
        /// Serializes writes from concurrent "data" messages so two payloads are never written to
        /// the same stream at once.
        /// </summary>
        public SemaphoreSlim WriteLock { get; } = new(1, 1);
        public ViewerListenerEntry? ParentListener { get; init; }
        public TaskCompletionSource<TunnelChannelMessage>? OpenAckTcs { get; init; }

        /// <summary>
        /// Each step has its own try so one failure does not skip the rest; cancelling first stops
        /// linked waits and pumps before their stream and socket are released.
        /// </summary>
        public void Dispose()
        {
            try { PipeCts.Cancel(); } catch { }
            try { Stream?.Dispose(); } catch { }
            try { Client?.Close(); Client?.Dispose(); } catch { }
            try { PipeCts.Dispose(); } catch { }
            try { WriteLock.Dispose(); } catch { }
        }
    }

    private readonly ConcurrentDictionary<string, ViewerListenerEntry> _listeners = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, TunnelSocketPipe> _pipes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Binds a loopback listener and throws on a bad target port before binding. The returned info
    /// is a snapshot, and the accept loop keeps running in the background until StopViewerTunnel.
    /// </summary>
    public ActiveTunnelListenerInfo StartViewerTunnel(
        string sessionId,
        int requestedLocalPort,
        string targetHost,
        int targetPort,
        Func<TunnelChannelMessage, Task> sendTunnelMsgAsync)
    {
        // An empty host means loopback as seen from the host side.
        if (string.IsNullOrWhiteSpace(targetHost)) targetHost = "127.0.0.1";
        if (targetPort is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(targetPort), "Porta remota non valida (1-65535).");

        var listener = new TcpListener(IPAddress.Loopback, requestedLocalPort);
        listener.Start();
        // With requestedLocalPort 0 the OS picks a free port, for example 54321, and that value is
        // what LocalPort reports.
        var actualLocalPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        var tunnelId = $"tun_{Guid.NewGuid():N}";
        var cts = new CancellationTokenSource();

        var entry = new ViewerListenerEntry
        {
            TunnelId = tunnelId,
            SessionId = sessionId,
            LocalPort = actualLocalPort,
            TargetHost = targetHost.Trim(),
            TargetPort = targetPort,
            Listener = listener,
            Cts = cts,
            SendAsync = sendTunnelMsgAsync
        };

        // Registered before the accept loop starts so GetListeners sees it at once.
        _listeners[tunnelId] = entry;
        // Not awaited; the loop ends when the token is cancelled or the listener is stopped.
        _ = AcceptViewerClientsLoopAsync(entry, cts.Token);

        return ToInfo(entry);
    }

    /// <summary>
    /// An unknown id skips the listener part, but matching pipes are still scanned.
    /// </summary>
    public void StopViewerTunnel(string tunnelId)
    {
        if (_listeners.TryRemove(tunnelId, out var entry))
        {
            try { entry.Cts.Cancel(); } catch { }
            try { entry.Listener.Stop(); } catch { }
            try { entry.Cts.Dispose(); } catch { }
        }

        // ConcurrentDictionary enumeration tolerates removals made during the loop.
        foreach (var kv in _pipes)
        {
            if (kv.Value.ParentListener != null && string.Equals(kv.Value.ParentListener.TunnelId, tunnelId, StringComparison.OrdinalIgnoreCase))
            {
                if (_pipes.TryRemove(kv.Key, out var pipe))
                {
                    // Fails a still-pending ack so the wait in HandleAcceptedViewerSocketAsync
                    // returns and its finally block runs.
                    pipe.OpenAckTcs?.TrySetResult(new TunnelChannelMessage("open_ack", kv.Key, null, 0, null, false, "Tunnel arrestato."));
                    pipe.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Stops the session's listeners, then every remaining pipe of the session, including host-side
    /// and virtual ones.
    /// </summary>
    public void StopAllForSession(string sessionId)
    {
        // A blank id returns at once, unlike CountSessionPipes, which treats an empty id as all
        // sessions.
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        foreach (var kv in _listeners)
        {
            if (string.Equals(kv.Value.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                StopViewerTunnel(kv.Key);
            }
        }

        foreach (var kv in _pipes)
        {
            if (string.Equals(kv.Value.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                if (_pipes.TryRemove(kv.Key, out var pipe))
                {
                    pipe.OpenAckTcs?.TrySetResult(new TunnelChannelMessage("open_ack", kv.Key, null, 0, null, false, "Sessione chiusa."));
                    // The virtual adapter's flow learns the pipe is gone and closes its client.
                    try { pipe.VirtualCloseCallback?.Invoke(); } catch { }
                    pipe.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// A null sessionId returns every listener.
    /// </summary>
    public ActiveTunnelListenerInfo[] GetListeners(string? sessionId = null)
    {
        return _listeners.Values
            .Where(l => sessionId == null || string.Equals(l.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            .Select(ToInfo)
            .ToArray();
    }

    /// <summary>
    /// Volatile and Interlocked reads give current counter values without a lock.
    /// </summary>
    private static ActiveTunnelListenerInfo ToInfo(ViewerListenerEntry e)
    {
        return new ActiveTunnelListenerInfo(
            e.TunnelId,
            e.SessionId,
            e.LocalPort,
            e.TargetHost,
            e.TargetPort,
            Volatile.Read(ref e.ActiveConnections),
            Interlocked.Read(ref e.BytesTransferred));
    }

    /// <summary>
    /// Any exception from accept, such as cancellation or a stopped listener, ends the loop.
    /// </summary>
    private async Task AcceptViewerClientsLoopAsync(ViewerListenerEntry entry, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client;
            try
            {
                client = await entry.Listener.AcceptTcpClientAsync(ct);
            }
            catch
            {
                break;
            }

            // Above the cap the socket is closed immediately, without any message to the remote
            // side.
            if (CountSessionPipes(entry.SessionId) >= MaxPipesPerSession)
            {
                try { client.Close(); client.Dispose(); } catch { }
                continue;
            }

            // Each accepted socket is handled concurrently and not awaited.
            _ = HandleAcceptedViewerSocketAsync(entry, client, ct);
        }
    }

    /// <summary>
    /// Runs one accepted socket: registers the pipe, sends "open", waits up to 10 s for the ack,
    /// then pumps local bytes out until EOF or cancellation. The other direction arrives as "data"
    /// messages written into this pipe's stream.
    /// </summary>
    private async Task HandleAcceptedViewerSocketAsync(ViewerListenerEntry entry, TcpClient client, CancellationToken ct)
    {
        var connId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the message handler that calls TrySetResult from
        // running this method's continuation inline.
        var openAck = new TaskCompletionSource<TunnelChannelMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

        var pipe = new TunnelSocketPipe
        {
            ConnectionId = connId,
            SessionId = entry.SessionId,
            Client = client,
            Stream = client.GetStream(),
            ParentListener = entry,
            OpenAckTcs = openAck
        };

        // The pipe is registered before "open" is sent so an early "open_ack" finds it.
        _pipes[connId] = pipe;
        Interlocked.Increment(ref entry.ActiveConnections);

        try
        {
            // Request open to host
            await entry.SendAsync(new TunnelChannelMessage("open", connId, entry.TargetHost, entry.TargetPort, null, true));

            // Covers listener shutdown and pipe disposal; the pump uses this token.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, pipe.PipeCts.Token);
            // A separate source keeps the 10 s limit on the ack wait only, not on the pump.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(linkedCts.Token);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

            var ackResult = await openAck.Task.WaitAsync(timeoutCts.Token);
            // A refused ack returns, and the finally block still sends "close".
            if (!ackResult.Success) return;

            await PumpStreamToRemoteAsync(pipe, entry.SendAsync, entry, linkedCts.Token);
        }
        catch { }
        finally
        {
            // The pipe is removed only if still present, since StopViewerTunnel may already have
            // removed and disposed it; "close" is sent in every case.
            Interlocked.Decrement(ref entry.ActiveConnections);
            if (_pipes.TryRemove(connId, out var p)) p.Dispose();
            try { await entry.SendAsync(new TunnelChannelMessage("close", connId)); } catch { }
        }
    }

    /// <summary>
    /// Opens a connection with no local socket: remote bytes go to onRemoteDataAsync and a remote
    /// close to onRemoteClosed. Returns null for an invalid target, a full session, a refused ack,
    /// a 6 s timeout or any exception; the caller owns the returned handle and disposes it.
    /// </summary>
    public async Task<IVirtualTunnelPipe?> OpenVirtualViewerPipeAsync(
        string sessionId,
        string targetHost,
        int targetPort,
        Func<TunnelChannelMessage, Task> sendTunnelMsgAsync,
        Func<byte[], Task> onRemoteDataAsync,
        Action onRemoteClosed,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(targetHost) || targetPort is < 1 or > 65535) return null;
        if (CountSessionPipes(sessionId) >= MaxPipesPerSession) return null;

        var connId = Guid.NewGuid().ToString("N");
        var openAck = new TaskCompletionSource<TunnelChannelMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

        var pipe = new TunnelSocketPipe
        {
            ConnectionId = connId,
            SessionId = sessionId,
            VirtualInboundCallback = onRemoteDataAsync,
            VirtualCloseCallback = onRemoteClosed,
            OpenAckTcs = openAck
        };

        // Registered before "open" so the ack can find it.
        _pipes[connId] = pipe;

        try
        {
            await sendTunnelMsgAsync(new TunnelChannelMessage("open", connId, targetHost.Trim(), targetPort, null, true));

            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, pipe.PipeCts.Token);
            // The timeout sits on the linked source itself, which here serves only the ack wait.
            linkedCts.CancelAfter(TimeSpan.FromSeconds(6));

            var ackResult = await openAck.Task.WaitAsync(linkedCts.Token);
            if (!ackResult.Success)
            {
                if (_pipes.TryRemove(connId, out var p)) p.Dispose();
                return null;
            }

            // The handle gets the shared dictionary so its disposal can unregister the pipe.
            return new VirtualTunnelPipeHandle(connId, pipe, sendTunnelMsgAsync, _pipes);
        }
        catch
        {
            // On timeout or error a "close" is sent so the host drops any connection it already
            // opened.
            if (_pipes.TryRemove(connId, out var p)) p.Dispose();
            try { await sendTunnelMsgAsync(new TunnelChannelMessage("close", connId)); } catch { }
            return null;
        }
    }

    /// <summary>
    /// Caller-facing wrapper; _closed goes from 0 to 1 once, on disposal.
    /// </summary>
    private sealed class VirtualTunnelPipeHandle : IVirtualTunnelPipe, IAsyncDisposable
    {
        private readonly string _connId;
        private readonly TunnelSocketPipe _pipe;
        private readonly Func<TunnelChannelMessage, Task> _sendAsync;
        private readonly ConcurrentDictionary<string, TunnelSocketPipe> _pipes;
        private int _closed;

        public VirtualTunnelPipeHandle(string connectionId, TunnelSocketPipe pipe, Func<TunnelChannelMessage, Task> sendAsync, ConcurrentDictionary<string, TunnelSocketPipe> pipes)
        {
            _connId = connectionId;
            _pipe = pipe;
            _sendAsync = sendAsync;
            _pipes = pipes;
        }

        public string ConnectionId => _connId;

        /// <summary>
        /// Splits the payload into 32 KiB chunks, each sent as one base64 "data" message: 70,000
        /// bytes go out as 32,768, 32,768 and 2,464. After disposal, or with an empty payload,
        /// nothing is sent.
        /// </summary>
        public async Task SendToRemoteAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default)
        {
            if (Volatile.Read(ref _closed) != 0 || payload.IsEmpty) return;
            var offset = 0;
            const int maxChunk = 32 * 1024;
            while (offset < payload.Length)
            {
                var len = Math.Min(maxChunk, payload.Length - offset);
                var slice = payload.Slice(offset, len).ToArray();
                await _sendAsync(new TunnelChannelMessage("data", _connId, null, 0, Convert.ToBase64String(slice)));
                offset += len;
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Exchange lets only the first of several concurrent calls run the teardown.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            // If a "close" or session stop already removed the pipe, the held instance is disposed
            // directly; its per-step try blocks absorb a repeated dispose.
            if (_pipes.TryRemove(_connId, out var p)) p.Dispose();
            else _pipe.Dispose();
            try { await _sendAsync(new TunnelChannelMessage("close", _connId)); } catch { }
        }
    }

    /// <summary>
    /// Uses an empty session id, so the pipe cap counts pipes of all sessions.
    /// </summary>
    public Task HandleIncomingTunnelMessageAsync(
        bool isHostRole,
        bool allowTcpTunnel,
        TunnelChannelMessage msg,
        Func<TunnelChannelMessage, Task> sendAsync)
        => HandleIncomingTunnelMessageAsync(string.Empty, isHostRole, allowTcpTunnel, msg, sendAsync);

    /// <summary>
    /// Dispatches messages from the other side. "open" is served only in the host role and
    /// "open_ack" only in the viewer role, while "data" and "close" act on whatever pipe has the
    /// id; other ops are ignored.
    /// </summary>
    public async Task HandleIncomingTunnelMessageAsync(
        string sessionId,
        bool isHostRole,
        bool allowTcpTunnel,
        TunnelChannelMessage msg,
        Func<TunnelChannelMessage, Task> sendAsync)
    {
        switch (msg.Op)
        {
            case "open":
                if (isHostRole)
                {
                    if (!allowTcpTunnel)
                    {
                        await sendAsync(new TunnelChannelMessage("open_ack", msg.ConnectionId, null, 0, null, false, "Permesso Tunnel TCP negato dall'host."));
                        return;
                    }
                    // Checks run in order: permission, port, cap, blocked target. Each failure
                    // replies with a negative "open_ack" and creates no pipe.
                    if (msg.TargetPort is < 1 or > 65535)
                    {
                        await sendAsync(new TunnelChannelMessage("open_ack", msg.ConnectionId, null, 0, null, false, "Porta di destinazione non valida."));
                        return;
                    }

                    if (CountSessionPipes(sessionId) >= MaxPipesPerSession)
                    {
                        await sendAsync(new TunnelChannelMessage("open_ack", msg.ConnectionId, null, 0, null, false, "Limite massimo di connessioni tunnel raggiunto."));
                        return;
                    }

                    var targetHost = string.IsNullOrWhiteSpace(msg.TargetHost) ? "127.0.0.1" : msg.TargetHost.Trim();
                    // The name check catches "localhost", loopback and wildcard literals on the
                    // blocked port.
                    if (IsBlockedControlPlaneTarget(targetHost, msg.TargetPort))
                    {
                        await sendAsync(new TunnelChannelMessage("open_ack", msg.ConnectionId, null, 0, null, false, "Accesso alla porta interna di controllo Veltevio bloccato."));
                        return;
                    }

                    TcpClient? tcpClient = null;
                    try
                    {
                        tcpClient = new TcpClient();
                        // Connecting is limited to 6 s.
                        using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                        await tcpClient.ConnectAsync(targetHost, msg.TargetPort, connectCts.Token);

                        if (BlockedLocalTargetPort > 0 && tcpClient.Client.RemoteEndPoint is IPEndPoint remoteEp
                            && IPAddress.IsLoopback(remoteEp.Address) && remoteEp.Port == BlockedLocalTargetPort)
                        {
                            tcpClient.Dispose();
                            await sendAsync(new TunnelChannelMessage("open_ack", msg.ConnectionId, null, 0, null, false, "Accesso alla porta interna di controllo Veltevio bloccato."));
                            return;
                        }

                        var pipe = new TunnelSocketPipe
                        {
                            ConnectionId = msg.ConnectionId,
                            SessionId = sessionId,
                            Client = tcpClient,
                            Stream = tcpClient.GetStream()
                        };

                        // A repeated "open" with the same id replaces the earlier pipe and
                        // disposes it, which ends that pipe's pump.
                        if (_pipes.TryRemove(msg.ConnectionId, out var oldP)) oldP.Dispose();
                        _pipes[msg.ConnectionId] = pipe;

                        // The ack is sent before the pump starts, so the viewer gets "open_ack"
                        // before the first "data".
                        await sendAsync(new TunnelChannelMessage("open_ack", msg.ConnectionId, null, 0, null, true));
                        // Runs detached; statsTarget is null because host-side pipes keep no
                        // listener stats.
                        _ = Task.Run(async () =>
                        {
                            try { await PumpStreamToRemoteAsync(pipe, sendAsync, null, pipe.PipeCts.Token); }
                            catch { }
                            finally
                            {
                                // Only this pump's own pipe is removed, and no "close" is sent once
                                // a repeated "open" has replaced it under the same id.
                                if (_pipes.TryRemove(KeyValuePair.Create(msg.ConnectionId, pipe))) pipe.Dispose();
                                if (!_pipes.ContainsKey(msg.ConnectionId))
                                {
                                    try { await sendAsync(new TunnelChannelMessage("close", msg.ConnectionId)); } catch { }
                                }
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // Connect failures and timeouts are reported with the exception's message
                        // in a negative ack.
                        try { tcpClient?.Dispose(); } catch { }
                        await sendAsync(new TunnelChannelMessage("open_ack", msg.ConnectionId, null, 0, null, false, ex.Message));
                    }
                }
                break;

            case "open_ack":
                // A missing pipe, for example one already stopped, is ignored; TrySetResult
                // ignores a second ack.
                if (!isHostRole && _pipes.TryGetValue(msg.ConnectionId, out var ackPipe))
                {
                    ackPipe.OpenAckTcs?.TrySetResult(msg);
                }
                break;

            case "data":
                // Unknown ids and empty payloads are dropped.
                if (_pipes.TryGetValue(msg.ConnectionId, out var dataPipe) && !string.IsNullOrEmpty(msg.DataBase64))
                {
                    // Invalid base64 throws here, outside the try, so the exception reaches the
                    // caller.
                    var payload = Convert.FromBase64String(msg.DataBase64);
                    var entered = false;
                    try
                    {
                        // The wait ends if the pipe is disposed; entered records whether a Release
                        // is owed.
                        await dataPipe.WriteLock.WaitAsync(dataPipe.PipeCts.Token);
                        entered = true;
                        if (dataPipe.VirtualInboundCallback != null)
                        {
                            await dataPipe.VirtualInboundCallback(payload);
                        }
                        else if (dataPipe.Stream != null)
                        {
                            await dataPipe.Stream.WriteAsync(payload, dataPipe.PipeCts.Token);
                        }

                        if (dataPipe.ParentListener != null)
                        {
                            // Inbound bytes of listener pipes are counted here, outbound ones in
                            // the pump.
                            Interlocked.Add(ref dataPipe.ParentListener.BytesTransferred, payload.Length);
                        }
                    }
                    catch
                    {
                        // A failed write removes the pipe and notifies a virtual consumer, but
                        // sends no "close" from here.
                        if (_pipes.TryRemove(msg.ConnectionId, out var badPipe))
                        {
                            try { badPipe.VirtualCloseCallback?.Invoke(); } catch { }
                            badPipe.Dispose();
                        }
                    }
                    finally
                    {
                        if (entered)
                        {
                            // Release can throw once the pipe's lock is disposed; that is
                            // swallowed.
                            try { dataPipe.WriteLock.Release(); } catch { }
                        }
                    }
                }
                break;

            case "close":
                // Fails any pending ack so the opener stops waiting, then notifies and disposes
                // without replying.
                if (_pipes.TryRemove(msg.ConnectionId, out var closePipe))
                {
                    closePipe.OpenAckTcs?.TrySetResult(new TunnelChannelMessage("open_ack", msg.ConnectionId, null, 0, null, false, "Chiuso"));
                    try { closePipe.VirtualCloseCallback?.Invoke(); } catch { }
                    closePipe.Dispose();
                }
                break;
        }
    }

    /// <summary>
    /// Linear scan. With an empty id it returns the total, so the host overload with an empty
    /// session caps all pipes together at 64.
    /// </summary>
    private int CountSessionPipes(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return _pipes.Count;
        var n = 0;
        foreach (var kv in _pipes)
        {
            if (string.Equals(kv.Value.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Matches only the literal "localhost" and IP literals; other names are checked after
    /// connecting.
    /// </summary>
    private bool IsBlockedControlPlaneTarget(string host, int port)
    {
        var blocked = BlockedLocalTargetPort;
        if (blocked <= 0 || port != blocked) return false;

        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (IPAddress.TryParse(host, out var ip))
        {
            // Loopback, IPv4 Any and IPv6 Any all count as blocked when the port matches.
            return IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any);
        }

        return false;
    }

    /// <summary>
    /// Reads up to 32 KiB at a time and sends each read as one "data" message. Returns normally at
    /// EOF, while cancellation surfaces as an exception to the caller.
    /// </summary>
    private static async Task PumpStreamToRemoteAsync(TunnelSocketPipe pipe, Func<TunnelChannelMessage, Task> sendAsync, ViewerListenerEntry? statsTarget, CancellationToken ct)
    {
        if (pipe.Stream == null) return;
        var buffer = new byte[32 * 1024];
        int read;
        while ((read = await pipe.Stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
        {
            if (statsTarget != null)
            {
                Interlocked.Add(ref statsTarget.BytesTransferred, read);
            }

            await sendAsync(new TunnelChannelMessage("data", pipe.ConnectionId, null, 0, Convert.ToBase64String(buffer, 0, read)));
        }
    }

    /// <summary>
    /// Stops listeners over a copy of the keys, then disposes the remaining pipes without callbacks
    /// or "close" messages.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        foreach (var id in _listeners.Keys.ToArray())
        {
            StopViewerTunnel(id);
        }

        foreach (var kv in _pipes)
        {
            if (_pipes.TryRemove(kv.Key, out var p)) p.Dispose();
        }

        return ValueTask.CompletedTask;
    }
}
