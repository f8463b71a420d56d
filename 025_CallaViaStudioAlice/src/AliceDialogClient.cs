/*
 * Keeps a WebSocket connection to the Alice hub alive, handles commands in HandleCommandAsync and
 * sends their results back, and exposes pairing and unbind requests. Start launches RunAsync on
 * the thread pool, which repeats connect, receive, dispose and back off until its token is
 * cancelled. StopAsync cancels that token and waits for the loop in StopOwnedLoopAsync before
 * releasing the lifecycle fields. _lifecycleLock guards _cts, _runLoop, _stopTask and _disposed,
 * and _sendLock serializes socket writes. Pending unbind requests wait in _pendingUnbindRequests
 * until they are completed, time out, or are failed when the socket is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Alice;

public sealed partial class AliceDialogClient : IAsyncDisposable
{
    /// <summary>
    /// Only log, soundOnlyProvider and authenticationRejectedHandler are optional, and when omitted
    /// they become no logging, false and a completed task. The providers are stored as delegates
    /// and called on each connection attempt, so the bearer, hub URL and identity can change
    /// between reconnects.
    /// </summary>
    public AliceDialogClient(
        AliceCommandRegistry commands,
        Func<CancellationToken, Task<string?>> bearerProvider,
        Func<string> hubUrlProvider,
        Func<string> studioInstanceIdProvider,
        Func<string> studioNameProvider,
        Action<string>? log = null,
        Func<bool>? soundOnlyProvider = null,
        Func<CancellationToken, Task>? authenticationRejectedHandler = null)
    {
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _bearerProvider = bearerProvider ?? throw new ArgumentNullException(nameof(bearerProvider));
        _hubUrlProvider = hubUrlProvider ?? throw new ArgumentNullException(nameof(hubUrlProvider));
        _studioInstanceIdProvider = studioInstanceIdProvider ?? throw new ArgumentNullException(nameof(studioInstanceIdProvider));
        _studioNameProvider = studioNameProvider ?? throw new ArgumentNullException(nameof(studioNameProvider));
        _soundOnlyProvider = soundOnlyProvider ?? (static () => false);
        _authenticationRejectedHandler = authenticationRejectedHandler
            ?? (static _ => Task.CompletedTask);
        _log = log;
    }

    /// <summary>
    /// Raised only from SetState, and only when the state actually changes, on whichever thread
    /// runs the loop or the stop task.
    /// </summary>
    public event Action<AliceConnectionState>? StateChanged;
    /// <summary>Code + UTC expiry.</summary>
    public event Action<string, DateTimeOffset>? PairingCodeReceived;
    public event Action<int, IReadOnlyList<AliceBoundDevice>>? PairingStateChanged;
    /// <summary>
    /// Written only through SetState, and both unbind methods refuse to send unless it is
    /// Connected.
    /// </summary>
    public AliceConnectionState State { get; private set; } = AliceConnectionState.Disconnected;
    /// <summary>
    /// True while a run-loop task exists and has not completed. It is read under the lifecycle lock
    /// so it sees the same _runLoop that Start and StopOwnedLoopAsync write.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_lifecycleLock)
            {
                var runLoop = _runLoop;
                return runLoop is not null && !runLoop.IsCompleted;
            }
        }
    }

    /// <summary>Starts a recoverable hub lifecycle. It is idempotent while the loop is active.</summary>
    public void Start()
    {
        lock (_lifecycleLock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AliceDialogClient));
            // A pending StopAsync can outlive disposal. Never resurrect the
            // client or publish lifecycle state after its owner detached it.
            if (_stopTask is not null || _runLoop is { IsCompleted: false })
                return;
            // Any source from an earlier run is disposed before it is replaced. The new token is
            // captured in a local, so the loop keeps its own source even if _cts is later swapped.
            _cts?.Dispose();
            var cts = new CancellationTokenSource();
            _cts = cts;
            // The loop runs on the thread pool, so Start returns without waiting for any
            // connection work.
            _runLoop = Task.Run(() => RunAsync(cts.Token));
        }
    }

    /// <summary>
    /// Concurrent callers share one stop task, and when no loop was ever started the returned task
    /// is already complete. Cancel is issued under the lock, while the waiting happens in
    /// StopOwnedLoopAsync outside it.
    /// </summary>
    public Task StopAsync()
    {
        CancellationTokenSource cts;
        Task loop;
        lock (_lifecycleLock)
        {
            if (_stopTask is not null) return _stopTask;
            if (_cts is null) return Task.CompletedTask;
            cts = _cts;
            loop = _runLoop!;
            // A source that is already disposed is ignored here, and the stop still proceeds.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            _stopTask = Task.Run(() => StopOwnedLoopAsync(cts, loop));
            return _stopTask;
        }
    }

    /// <summary>
    /// Waits for the cancelled loop, publishes Disconnected, then clears the lifecycle fields so
    /// that Start can run again.
    /// </summary>
    private async Task StopOwnedLoopAsync(
        CancellationTokenSource cts,
        Task loop)
    {
        try
        {
            // Cancellation cannot interrupt arbitrary command/disposal work.
            // Keep the lifecycle barrier closed until that command has really ended.
            try { if (loop is not null) await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { LogBestEffort("[Alice] stop: " + ex.Message); }
            SetState(AliceConnectionState.Disconnected);
        }
        finally
        {
            lock (_lifecycleLock)
            {
                // _cts and _runLoop are cleared only if they still belong to this stop, while
                // _stopTask is cleared either way, which reopens Start.
                if (ReferenceEquals(_cts, cts))
                {
                    _cts = null;
                    _runLoop = null;
                }
                _stopTask = null;
            }
            // Disposed outside the lock, once the fields no longer reference this source.
            cts.Dispose();
        }
    }

    /// <summary>
    /// Reconnects with exponential backoff. Consecutive errors wait 1000, 2000, 4000, 8000 and
    /// 16000 ms, then 30000 ms, because 32000 is capped. A connection that returns normally resets
    /// the wait to 1000 ms, and a session held elsewhere waits a fixed 5000 ms.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        int backoffMs = 1000;
        while (!ct.IsCancellationRequested)
        {
            // Defaults to Disconnected, so an exception keeps the doubling in effect.
            ConnectionExit exit = ConnectionExit.Disconnected;
            try
            {
                exit = await ConnectAndPumpAsync(ct).ConfigureAwait(false);
                if (exit == ConnectionExit.SessionActiveElsewhere)
                {
                    // Another session holds the hub, so the loop waits a fixed 5000 ms in Standby
                    // instead of growing the backoff.
                    SetState(AliceConnectionState.Standby);
                    backoffMs = SessionStandbyRetryMs;
                }
                else
                {
                    // Any other orderly return, including the no-bearer and revoked-session paths,
                    // resets the backoff to 1000 ms.
                    backoffMs = 1000;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the loop's own token ends the loop; other
                // OperationCanceledExceptions are logged as errors and retried.
                break;
            }
            catch (Exception ex)
            {
                _log?.Invoke("[Alice] connection error: " + ex.Message);
                SetState(AliceConnectionState.Error);
            }
            finally
            {
                // Every attempt releases its socket and fails pending unbind waits, whatever the
                // exit path.
                DisposeSocket();
            }

            if (ct.IsCancellationRequested) break;
            try
            {
                await Task.Delay(backoffMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // Keep primary-session contention stable; do not hammer the server.
            if (exit != ConnectionExit.SessionActiveElsewhere)
                backoffMs = Math.Min(backoffMs * 2, 30000);
        }
        // Reached only after cancellation, so the last state this loop publishes is Disconnected.
        SetState(AliceConnectionState.Disconnected);
    }

    private enum ConnectionExit { Disconnected, SessionActiveElsewhere }

    // Graceful close; do not burn retry backoff.
    private const string SessionActiveCloseReason = "session-active";
    /// <summary>
    /// A fixed delay shared by standby, a missing bearer and a revoked session.
    /// </summary>
    private const int SessionStandbyRetryMs = 5000;

    // Inbound frames are bounded before JSON parsing.
    private const int MaxMessageBytes = 32768;

    /// <summary>
    /// Makes one connection attempt: it gets a bearer, connects with it as the Authorization
    /// header, sends a clockPing, then receives until the socket closes. A missing bearer or a
    /// revoked session returns Disconnected after a 5000 ms pause, and any other connect failure
    /// throws to RunAsync.
    /// </summary>
    private async Task<ConnectionExit> ConnectAndPumpAsync(CancellationToken ct)
    {
        SetState(AliceConnectionState.Connecting);
        var bearer = await _bearerProvider(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(bearer))
        {
            // Воркер требует Bearer; без входа гоним короткие паузы.
            SetState(AliceConnectionState.NotAuthenticated);
            await Task.Delay(SessionStandbyRetryMs, ct).ConfigureAwait(false);
            return ConnectionExit.Disconnected;
        }
        var url = BuildConnectionUrl();
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("Alice hub URL пуст");
        var ws = new ClientWebSocket();
        // Required so that HttpStatusCode and HttpResponseHeaders are filled in for the revocation
        // check after a failed handshake.
        ws.Options.CollectHttpResponseDetails = true;
        ws.Options.SetRequestHeader("Authorization", $"Bearer {bearer}");
        // Stored before connecting, so DisposeSocket in RunAsync's finally releases it even when
        // ConnectAsync throws.
        _ws = ws;
        try
        {
            await ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);
        }
        catch (WebSocketException) when (
            AliceAuthenticationRejection.IsRevokedSession(
                ws.HttpStatusCode,
                ws.HttpResponseHeaders))
        {
            _log?.Invoke("[Alice] server session revoked; clearing shared account session");
            // The handler is awaited before the state change, so subscribers see NotAuthenticated
            // only after it has completed.
            await _authenticationRejectedHandler(ct).ConfigureAwait(false);
            SetState(AliceConnectionState.NotAuthenticated);
            await Task.Delay(SessionStandbyRetryMs, ct).ConfigureAwait(false);
            return ConnectionExit.Disconnected;
        }
        SetState(AliceConnectionState.Connected);
        // This is the first message after connecting, and its send result is not checked.
        await SendJsonAsync(
            new { type = "clockPing", clientUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
            ct).ConfigureAwait(false);
        return await ReceiveLoopAsync(ws, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reassembles fragmented messages into frame using one reused 8 KiB buffer and dispatches each
    /// complete text message. Binary messages are read in full and then dropped.
    /// </summary>
    private async Task<ConnectionExit> ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8 * 1024];
        using var frame = new MemoryStream();
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            // The stream is reset for each message but keeps its capacity, so GetBuffer can be
            // longer than the message, which is why the length is passed separately to
            // DispatchAsync.
            frame.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close whose description is exactly session-active means another session
                    // owns the hub; any other close is an ordinary disconnect.
                    var sessionActiveElsewhere = string.Equals(
                        result.CloseStatusDescription,
                        SessionActiveCloseReason,
                        StringComparison.Ordinal);
                    // Uses CancellationToken.None so the close reply is not abandoned when the
                    // loop's token is cancelled.
                    await ws.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure,
                        null,
                        CancellationToken.None).ConfigureAwait(false);
                    return sessionActiveElsewhere
                        ? ConnectionExit.SessionActiveElsewhere
                        : ConnectionExit.Disconnected;
                }
                // Count the entire application message, not each fragment.
                if (frame.Length + result.Count > MaxMessageBytes)
                {
                    // With a cap of 32768, four 8192-byte fragments fit exactly, and a fifth
                    // fragment of any nonzero size triggers MessageTooBig.
                    await ws.CloseOutputAsync(
                        WebSocketCloseStatus.MessageTooBig,
                        "message too large",
                        ct).ConfigureAwait(false);
                    // Aborting right after sending the close frame drops the connection without
                    // waiting for the peer's reply.
                    ws.Abort();
                    return ConnectionExit.Disconnected;
                }
                frame.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            if (result.MessageType != WebSocketMessageType.Text)
                continue;
            await DispatchAsync(
                frame.GetBuffer(),
                (int)frame.Length,
                ct).ConfigureAwait(false);
        }
        // Reached when the socket leaves Open or the token is cancelled without a close frame
        // being read.
        return ConnectionExit.Disconnected;
    }

    /// <summary>
    /// Converts the server deadline to local remaining time using _serverClockOffsetUpperMs, then
    /// runs the command under a linked token that is cancelled at that deadline. The result is
    /// handed to SendResponseAsync, with SendResultAsync as its sender.
    /// </summary>
    private async Task HandleCommandAsync(
        string reqId,
        string intent,
        JsonElement slots,
        long expiresAtServerUnixMs,
        CancellationToken ct)
    {
        _log?.Invoke($"[Alice] command '{intent}'");
        var offset = _serverClockOffsetUpperMs;
        // Example: a deadline of 1,000,000, a local now of 990,000 and an offset of 2,000 give
        // 1,000,000 − 992,000 = 8,000 ms remaining.
        var remainingMs = offset is null
            ? 0 // unsynced: fail closed instead of trusting a client-only deadline
            : expiresAtServerUnixMs
              - (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + offset.Value);
        using var commandCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bool responseSent = false;
        AliceCommandResult result;
        // Reads result at call time and records in responseSent whether a reply went out, so the
        // deadline handler does not send a second one. The sound-only flag is set only on success.
        async Task<bool> SendResultAsync()
        {
            var sent = await SendJsonAsync(
                new AliceCommandResultMsg(
                    reqId,
                    result.Ok,
                    result.Message,
                    result.ErrorCode,
                    result.Ok && _soundOnlyProvider()),
                commandCts.Token).ConfigureAwait(false);
            responseSent = sent;
            return sent;
        }

        try
        {
            // A remaining time outside 1 to 30000 ms is rejected as TIMEOUT without running, so 0
            // and 45000 ms both fail.
            if (remainingMs <= 0 || remainingMs > 30000)
            {
                result = AliceCommandResult.Failure("Команда устарела", "TIMEOUT");
            }
            else
            {
                // The deadline cancels commandCts, which also cancels the response send that uses
                // its token.
                commandCts.CancelAfter(TimeSpan.FromMilliseconds(remainingMs));
                result = await _commands.ExecuteAsync(intent, slots, commandCts.Token)
                    .ConfigureAwait(false);
            }
            await result.SendResponseAsync(SendResultAsync, commandCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (
            commandCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Only the command deadline lands here; cancellation of the outer token propagates to
            // the caller.
            _log?.Invoke("[Alice] command deadline elapsed");
            if (!responseSent)
            {
                // Sent with the outer token, because commandCts is already cancelled.
                await SendJsonAsync(
                    new AliceCommandResultMsg(
                        reqId,
                        false,
                        "Команда не успела выполниться",
                        "TIMEOUT",
                        false),
                    ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns false instead of throwing when no socket is open. The socket is captured once, and
    /// its state is checked again after taking _sendLock because it may have closed while this call
    /// was waiting.
    /// </summary>
    private async Task<bool> SendJsonAsync<T>(T message, CancellationToken ct)
    {
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open) return false;
        // Serialization happens before taking the lock, which keeps the locked section to the send
        // itself.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (ws.State != WebSocketState.Open) return false;
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Асинхронно запрашивает у сервера новый код (опциональный UX).</summary>
    public Task RequestPairingCodeAsync(CancellationToken ct = default) =>
        SendJsonAsync(new { type = "pairingCodeRequest" }, ct);

    /// <summary>
    /// Sends a request tagged with a fresh reqId and waits up to 10 seconds for its completion
    /// source to receive a count, and the entry is removed on every exit. If the send finds no open
    /// socket, the wait ends with a TimeoutException or with DisposeSocket's IOException.
    /// </summary>
    public async Task<int> UnbindDevicesAsync(
        CancellationToken ct = default)
    {
        if (State != AliceConnectionState.Connected)
            throw new InvalidOperationException(
                "Нет подключения к Яндекс.Алисе");
        var requestId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the awaiting code off the thread that completes the
        // source.
        var completion = new TaskCompletionSource<int>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // A collision on a fresh GUID key is treated as a failure rather than overwriting another
        // request's entry.
        if (!_pendingUnbindRequests.TryAdd(requestId, completion))
            throw new InvalidOperationException(
                "Не удалось создать запрос отвязки");
        try
        {
            await SendJsonAsync(new
            {
                type = "unbindDevicesRequest",
                reqId = requestId,
            }, ct).ConfigureAwait(false);
            return await completion.Task
                .WaitAsync(TimeSpan.FromSeconds(10), ct)
                .ConfigureAwait(false);
        }
        finally
        {
            _pendingUnbindRequests.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Uses the same request-and-wait pattern for a single binding, where a completion value of 1
    /// means true and any other value means false. Binding ids that are blank or longer than 64
    /// characters are rejected before anything is sent.
    /// </summary>
    public async Task<bool> UnbindDeviceAsync(
        string bindingId,
        CancellationToken ct = default)
    {
        if (State != AliceConnectionState.Connected)
            throw new InvalidOperationException(
                "Нет подключения к Яндекс.Алисе");
        if (string.IsNullOrWhiteSpace(bindingId) || bindingId.Length > 64)
            throw new ArgumentException(
                "Некорректный идентификатор привязки", nameof(bindingId));
        var requestId = Guid.NewGuid().ToString("N");
        var completion = new TaskCompletionSource<int>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pendingUnbindRequests.TryAdd(requestId, completion))
            throw new InvalidOperationException(
                "Не удалось создать запрос отвязки");
        try
        {
            await SendJsonAsync(new
            {
                type = "unbindDeviceRequest",
                reqId = requestId,
                bindingId,
            }, ct).ConfigureAwait(false);
            return await completion.Task
                .WaitAsync(TimeSpan.FromSeconds(10), ct)
                .ConfigureAwait(false) == 1;
        }
        finally
        {
            _pendingUnbindRequests.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Replaces any query on the hub URL with instanceId and name, each percent-escaped; for
    /// example, a name of A B becomes name=A%20B.
    /// </summary>
    private string BuildConnectionUrl()
    {
        var hubUrl = _hubUrlProvider();
        if (string.IsNullOrWhiteSpace(hubUrl))
            throw new InvalidOperationException("Alice hub URL пуст");
        // Identity goes into the escaped query, never into the URL path.
        var b = new UriBuilder(hubUrl)
        {
            Query =
                "instanceId=" + Uri.EscapeDataString(_studioInstanceIdProvider())
              + "&name=" + Uri.EscapeDataString(_studioNameProvider()),
        };
        return b.Uri.ToString();
    }

    /// <summary>
    /// Returns an empty string for a missing or non-string property, so callers need no null or
    /// type checks.
    /// </summary>
    private static string GetString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) ||
            el.ValueKind != JsonValueKind.String)
            return "";
        return el.GetString() ?? "";
    }

    /// <summary>
    /// Skips publishing when the state is unchanged, and invokes each subscriber separately so that
    /// one subscriber's exception does not prevent the rest from running.
    /// </summary>
    private void SetState(AliceConnectionState state)
    {
        if (State == state) return;
        State = state;
        foreach (var sub in StateChanged?.GetInvocationList() ?? [])
        {
            try
            {
                ((Action<AliceConnectionState>)sub).Invoke(state);
            }
            catch (Exception ex)
            {
                // A faulty UI handler must not abort the receive loop.
                LogBestEffort("[Alice] StateChanged subscriber failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Used where a throwing log delegate would otherwise escape SetState or a finally block.
    /// </summary>
    private void LogBestEffort(string message)
    {
        // Logging is observability, not part of Alice's recovery control flow.
        try { _log?.Invoke(message); }
        catch (Exception) { }
    }
    /// <summary>
    /// Sets _ws to null before disposing, so later sends find no socket, then fails every pending
    /// unbind wait with an IOException. The entries stay in the dictionary until their callers'
    /// finally blocks remove them.
    /// </summary>
    private void DisposeSocket()
    {
        var ws = _ws;
        _ws = null;
        ws?.Dispose();
        foreach (var pending in _pendingUnbindRequests.Values)
            pending.TrySetException(new IOException(
                "Соединение с Яндекс.Алисой закрыто"));
    }

    /// <summary>
    /// Only the first call proceeds. It marks the client disposed under the lock so that Start
    /// throws, stops the loop, then clears leftover lifecycle fields and releases the socket and
    /// the send semaphore.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_lifecycleLock)
        {
            if (_disposed) return;
            _disposed = true;
        }
        // The close handshake may block for up to the OS timeout. Never hold an
        // application lock across that await, or StopAsync cannot update state.
        await StopAsync().ConfigureAwait(false);
        lock (_lifecycleLock)
        {
            // Clears anything StopOwnedLoopAsync left behind, such as when its ReferenceEquals
            // check did not match.
            _cts?.Dispose();
            _cts = null;
            _runLoop = null;
            _stopTask = null;
        }
        DisposeSocket();
        _sendLock.Dispose();
    }

    private readonly AliceCommandRegistry _commands;
    private readonly Func<CancellationToken, Task<string?>> _bearerProvider;
    private readonly Func<string> _hubUrlProvider;
    private readonly Func<string> _studioInstanceIdProvider;
    private readonly Func<string> _studioNameProvider;
    private readonly Func<bool> _soundOnlyProvider;
    private readonly Func<CancellationToken, Task> _authenticationRejectedHandler;
    private readonly Action<string>? _log;
    private CancellationTokenSource? _cts;
    private Task? _runLoop;
    private Task? _stopTask;
    private ClientWebSocket? _ws;
    private readonly Lock _lifecycleLock = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<int>>
        _pendingUnbindRequests = new(StringComparer.Ordinal);
    private volatile bool _disposed;
    /// <summary>
    /// Null until a clock offset is known, and while it is null HandleCommandAsync rejects every
    /// command as TIMEOUT.
    /// </summary>
    private long? _serverClockOffsetUpperMs;

    /// <summary>
    /// Shared serializer options that write property names in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}

/// <summary>
/// The device list type carried by PairingStateChanged.
/// </summary>
public sealed record AliceBoundDevice(
    string Id,
    string Identifier,
    DateTimeOffset BoundAt);
