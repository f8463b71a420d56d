/*
 * Runs WASAPI capture on one background thread that opens, runs and reopens native sessions, and
 * reports the first session start back to Start. Start publishes the worker under the lifecycle
 * lock and then blocks on _startupCompleted. The worker sets that event after its first session
 * has started and published its format, or in its finally block when it exits before then. A
 * failure before that point is stored in _startupFailure and rethrown to the Start caller; later
 * failures go to CaptureFaulted. _stopRequested ends the loop after a session returns, and
 * _stopEvent cuts the reconnect wait short.
 */
using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal sealed partial class WasapiCaptureBackend
{
    /// <summary>
    /// Starts the capture worker and waits until its first native session runs; a startup failure
    /// or timeout is thrown here, later failures surface through CaptureFaulted.
    /// </summary>
    internal void Start()
    {
        Thread worker;
        lock (_lifecycleLock)
        {
            ObjectDisposedException.ThrowIf(
                Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _synchronizationPrimitivesDisposed) != 0, this);
            // The exchange tests and claims the started flag in one atomic step, so a second Start
            // throws even when it races from another thread. A startup timeout or failure below
            // resets the flag.
            if (Interlocked.Exchange(ref _started, 1) != 0)
            {
                throw new InvalidOperationException("WASAPI backend was started more than once.");
            }

            _activeStartCalls++;
            worker = new Thread(RunWorker) { IsBackground = true, Name = "CallaVia-WasapiCapture" };
            _beforeWorkerPublicationHandler?.Invoke();
            Volatile.Write(ref _worker, worker);
            _afterWorkerPublicationHandler?.Invoke();
        }

        try
        {
            // The worker starts outside the lock, so the startup wait does not hold the lifecycle
            // lock.
            worker.Start();
            // A timeout leaves the worker possibly still running, so it is told to stop and is not
            // joined. The caller gets WorkerStartupTimeout instead.
            if (!_startupCompleted.Wait(_startupTimeout))
            {
                Volatile.Write(ref _startupTimedOut, 1);
                Interlocked.Exchange(ref _started, 0);
                SignalStop();
                throw new WasapiCaptureUnavailableException(
                    _identity, WasapiCaptureFailureReason.WorkerStartupTimeout, 0,
                    $"WASAPI capture did not start within {_startupTimeout.TotalSeconds:0.#} s.");
            }

            // The event was set but a startup failure was stored, so the worker has given up. Join
            // waits for the worker to finish, and then the failure is rethrown with its original
            // stack trace.
            if (Volatile.Read(ref _startupFailure) is { } failure)
            {
                Interlocked.Exchange(ref _started, 0);
                worker.Join();
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
        finally
        {
            // Runs on success, timeout and failure alike, balancing the _activeStartCalls
            // increment made under the lock.
            CompleteStartOperation();
        }
    }

    /// <summary>
    /// Opens and runs native sessions until a stop; a removed or invalidated endpoint is reported
    /// and reopened after the reconnect interval.
    /// </summary>
    private void RunWorker()
    {
        var startupSignalled = false;
        try
        {
            while (TryBeginSessionStart())
            {
                IWasapiNativeCaptureSession? session = null;
                try
                {
                    try
                    {
                        session = _factory.Open(_identity, _stopEvent, _generationCounter, _nativeEvidence);
                        session.Start();
                    }
                    finally
                    {
                        // The start-state flag is cleared in a finally, so it drops whether Open
                        // or Start succeeded or threw.
                        Volatile.Write(ref _sessionStartState, 0);
                    }

                    // The format is published before the startup signal, so Format already holds
                    // it when Start returns.
                    Volatile.Write(ref _format, session.Format);
                    _formatHandler?.Invoke(session.Format);
                    // Startup is signalled by the first session only; reconnected sessions skip
                    // this.
                    if (!startupSignalled)
                    {
                        startupSignalled = true;
                        _startupCompleted.Set();
                    }

                    session.Run(_packetHandler);
                    session.Stop();
                }
                catch (Exception ex) when (startupSignalled && IsRecoverableRuntimeFailure(ex))
                {
                    // This point is reached only after startup and only for recoverable failures.
                    // They are reported and the loop goes on to reconnect. A failure before
                    // startup, or an unrecoverable one, skips this and ends the worker through the
                    // outer catch.
                    CaptureFaulted?.Invoke(FindUnavailableFailure(ex)!);
                }
                finally
                {
                    session?.Dispose();
                }

                // A stop requested while Run was active ends the worker without waiting out the
                // reconnect interval.
                if (Volatile.Read(ref _stopRequested) != 0)
                {
                    break;
                }

                // The stream boundary is announced and the generation advanced before reopening,
                // so packets from the next session carry a new generation (Run reads Current on
                // entry).
                _streamBoundaryHandler?.Invoke();
                _generationCounter.Advance();
                // WaitOne returns true when _stopEvent is set during the interval, which ends the
                // worker; false means the interval elapsed and another session is tried.
                if (_stopEvent.WaitOne(_reconnectInterval))
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Before startup the exception is left for Start to rethrow. After startup it is
            // terminal: it is reported as the WasapiCaptureUnavailableException it contains, or
            // wrapped as FatalRuntimeFailure when it contains none.
            if (!startupSignalled)
            {
                Volatile.Write(ref _startupFailure, ex);
            }
            else
            {
                Volatile.Write(ref _terminalFailure, ex);
                CaptureFaulted?.Invoke(FindUnavailableFailure(ex) ?? new WasapiCaptureUnavailableException(
                    _identity, WasapiCaptureFailureReason.FatalRuntimeFailure, ex.HResult, GetPrimaryFailure(ex).Message, ex));
            }
        }
        finally
        {
            // Releases a Start that is still waiting when the worker exits without having
            // signalled. This is skipped once the primitives are disposed, because setting a
            // disposed event would throw.
            if (!startupSignalled && Volatile.Read(ref _synchronizationPrimitivesDisposed) == 0)
            {
                _startupCompleted.Set();
            }

            _workerCompletedHandler?.Invoke();
        }
    }
}
