/*
 * Runs a background accept loop, started in the constructor, that serves one client at a time on a
 * per-user named pipe. Each exchange is a four-byte length, a JSON request body and a one-byte
 * acknowledgement. A second launch calls TrySendAsync, and the primary calls StartServer and later
 * Attach. Deliver and Attach share _handler and _pending under _gate, so requests that arrive
 * before Attach are queued and handed over in arrival order. Dispose cancels the loop and waits
 * briefly for it.
 */
using System.IO.Pipes;
using System.Text.Json;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Startup;

/// <summary>
/// A named pipe through which a second launch passes its startup file to the primary instance.
/// Requests that arrive before a handler is attached are kept and delivered on attach.
/// </summary>
internal sealed class SingleInstanceFileOpenRelay : IDisposable
{
    internal const string DefaultPipeName = "CallaVia.Studio.FileOpen";
    /// <summary>
    /// A body with a zero, negative or larger length is dropped without an acknowledgement.
    /// </summary>
    private const int MaximumRequestBytes = 64 * 1024;
    private const byte Acknowledged = 1;
    /// <summary>
    /// Bounds a client's whole exchange, and each connection's read and reply on the server.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Guards _handler and _pending between the accept loop's thread and the caller of Attach.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Queue<SingleInstanceLaunchRequest> _pending = new();
    private Action<SingleInstanceLaunchRequest>? _handler;
    private readonly Task _loop;

    private SingleInstanceFileOpenRelay(string pipeName)
    {
        _pipeName = pipeName;
        // The loop starts here on the thread pool, so handlers are called from a pool thread.
        _loop = Task.Run(AcceptLoopAsync);
    }

    /// <summary>
    /// A null or empty name falls back to the default, the same rule TrySendAsync uses, so both
    /// sides meet on one pipe.
    /// </summary>
    internal static SingleInstanceFileOpenRelay StartServer(string? pipeName)
        => new(string.IsNullOrEmpty(pipeName) ? DefaultPipeName : pipeName);

    /// <summary>Delivers the queued requests, then every later one, to <paramref name="handler"/>.</summary>
    internal void Attach(Action<SingleInstanceLaunchRequest> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        SingleInstanceLaunchRequest[] queued;
        lock (_gate)
        {
            _handler = handler;
            // The queue is copied and cleared under the lock, and the handler runs outside it so a
            // slow handler does not block Deliver.
            queued = _pending.ToArray();
            _pending.Clear();
        }
        foreach (var request in queued)
            handler(request);
    }

    internal static async Task<bool> TrySendAsync(
        SingleInstanceLaunchRequest request,
        TimeSpan? timeout,
        string? pipeName)
    {
        ArgumentNullException.ThrowIfNull(request);
        // One token covers connect, write and read together, with five seconds when no timeout is
        // given.
        using var cancellation = new CancellationTokenSource(timeout ?? DefaultTimeout);
        try
        {
            await using var client = new NamedPipeClientStream(
                ".",
                string.IsNullOrEmpty(pipeName) ? DefaultPipeName : pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(cancellation.Token).ConfigureAwait(false);
            var body = JsonSerializer.SerializeToUtf8Bytes(request);
            // The length goes first as four bytes in BitConverter's machine order, which
            // ReadRequestAsync decodes the same way. For a 200-byte body the client sends 4 + 200
            // bytes, then waits for one reply byte.
            await client.WriteAsync(BitConverter.GetBytes(body.Length), cancellation.Token).ConfigureAwait(false);
            await client.WriteAsync(body, cancellation.Token).ConfigureAwait(false);
            await client.FlushAsync(cancellation.Token).ConfigureAwait(false);
            var reply = new byte[1];
            // True only if exactly one byte came back and it equals Acknowledged. A server that
            // closes without replying yields zero bytes and false.
            return await client.ReadAsync(reply, cancellation.Token).ConfigureAwait(false) == 1 &&
                reply[0] == Acknowledged;
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException
            or TimeoutException or UnauthorizedAccessException)
        {
            // A missing server, a timeout or an I/O error ends as false rather than an exception.
            return false;
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A fresh server instance is made for each connection and disposed at the end of
                // the iteration. The loop awaits each exchange, so connections are served one
                // after another.
                await using var server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                // Linked to _stop, so either a stalled client or Dispose ends this connection.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(DefaultTimeout);
                var request = await ReadRequestAsync(server, timeout.Token).ConfigureAwait(false);
                // A bad length or a JSON null body skips the reply. Disposing the server closes
                // the pipe and the client gets false.
                if (request is null)
                    continue;
                // Delivery runs before the acknowledgement, so a client's true means the request
                // was handled or queued.
                Deliver(request);
                await server.WriteAsync(new[] { Acknowledged }, timeout.Token).ConfigureAwait(false);
                await server.FlushAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                // Only cancellation from Dispose ends the loop. A per-connection timeout falls to
                // the next catch, is logged, and the loop goes on.
                return;
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException
                or JsonException or UnauthorizedAccessException)
            {
                DiagnosticsLogger.Warn(nameof(SingleInstanceFileOpenRelay), "File-open request dropped: " + exception.GetType().Name);
            }
        }
    }

    private static async Task<SingleInstanceLaunchRequest?> ReadRequestAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[sizeof(int)];
        // A client that closes early makes this throw EndOfStreamException, an IOException, which
        // the loop logs.
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        var length = BitConverter.ToInt32(header);
        if (length is <= 0 or > MaximumRequestBytes)
            return null;
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<SingleInstanceLaunchRequest>(body);
    }

    private void Deliver(SingleInstanceLaunchRequest request)
    {
        Action<SingleInstanceLaunchRequest>? handler;
        lock (_gate)
        {
            // The check and the enqueue share the lock with Attach, so each request is either in
            // the copied queue or sees the attached handler.
            handler = _handler;
            if (handler is null)
            {
                _pending.Enqueue(request);
                return;
            }
        }
        // Handler exceptions are logged so they neither stop the loop nor prevent the
        // acknowledgement.
        try { handler(request); }
        catch (Exception exception) { DiagnosticsLogger.Error(nameof(SingleInstanceFileOpenRelay), exception); }
    }

    public void Dispose()
    {
        // A second Dispose returns here because the token is already cancelled.
        if (_stop.IsCancellationRequested)
            return;
        _stop.Cancel();
        // Waits at most two seconds, and faults from the loop are swallowed.
        try { _loop.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        _stop.Dispose();
    }
}
