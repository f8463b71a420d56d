/*
 * Runs one miniaudio playback or capture device on dedicated worker tasks and restarts it through
 * NativeAudioRecovery. Start and Stop go through the recovery object, which calls StartCore and
 * StopCore. Each of these queues native setup or teardown on a long-running task and waits up to
 * two seconds for it, recording any failure the task raises. The PCM callback passes buffers to
 * the supplied process delegate only while admission is active, and otherwise zeroes the output. A
 * backend stop event closes admission and, unless a stop was requested, records the outage and
 * asks recovery to restart. A thread-static owner marker makes lifecycle calls from inside the
 * callback throw.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using static MiniAudioEx.Native.MiniAudioNative;

namespace CallaVia.Studio.Engine.MiniAudio;

internal sealed partial class NativeAudioDevice : IDisposable
{
    /// <summary>
    /// Set to this device only while ProcessData runs on the callback thread, then restored to the
    /// previous value; RejectCallbackControl compares against it.
    /// </summary>
    [ThreadStatic] private static NativeAudioDevice? _callbackOwner;

    private readonly NativeAudioRecovery _recovery;
    private readonly string? _endpointId;
    private readonly AudioEndpointCaptureKind? _captureKind;
    private readonly Action<IntPtr, IntPtr, uint> _process;
    private readonly Action? _onDrained;
    /// <summary>
    /// Held in fields so the same delegate instances stay reachable; Uninitialize keeps them alive
    /// until the device has been uninitialized.
    /// </summary>
    private readonly MiniAudioEx.Native.ma_device_data_proc _callback;
    private readonly MiniAudioEx.Native.ma_stop_proc _stoppedCallback;
    private readonly TimeSpan _operationTimeout = TimeSpan.FromSeconds(2);
    private NativeAudioContext? _context;
    private MiniAudioEx.Native.ma_device_ptr _device;
    private MiniAudioEx.Native.ma_device_id_ptr _deviceId;
    private GCHandle _owner;
    private bool _deviceInitialized;
    private Task? _operation;
    private readonly NativeAudioAdmission _admission = new();
    private readonly NativeAudioFailureState _failures = new();
    /// <summary>
    /// 0 or 1; a value of 1 stops backend stop events from requesting recovery.
    /// </summary>
    private int _stopRequested;
    /// <summary>
    /// Incremented by each StartCore and read atomically; the first start yields 1.
    /// </summary>
    private long _generation;

    internal NativeAudioDevice(
        string? endpointId,
        AudioEndpointCaptureKind? captureKind,
        Action<IntPtr, IntPtr, uint> process,
        Action? onDrained = null)
    {
        // Called only so that unsupported platforms throw at construction.
        NativeAudioContext.GetBackend();
        _endpointId = endpointId;
        _captureKind = captureKind;
        _process = process;
        _onDrained = onDrained;
        _callback = OnData;
        _stoppedCallback = OnStopped;
        // Recovery drives the start and stop routines and observes state through the IsActive and
        // Failure probes.
        _recovery = new(
            StartCore,
            StopCore,
            () => IsActive,
            () => Failure,
            ReportRecoveryFailure);
    }

    internal bool IsActive => _admission.IsActive;
    internal Exception? Failure => _failures.Current;
    internal long Generation => Interlocked.Read(in _generation);

    internal void Start()
    {
        RejectCallbackControl();
        _recovery.Start();
    }

    private void StartCore()
    {
        _failures.ResetAfterDrain();
        Volatile.Write(ref _stopRequested, 0);
        Interlocked.Increment(ref _generation);
        _admission.BeginStart();
        _operation = Task.Factory.StartNew(
            InitializeAndStart,
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
        try
        {
            // Start errors must reach recovery. If the worker finished but admission is no longer
            // active, for example after a stop event during startup, the recorded failure is
            // thrown.
            CompleteOperation(propagateFailure: true);
            if (!IsActive) throw Failure ?? new InvalidOperationException("Native audio stopped during startup.");
        }
        catch
        {
            // Closing admission and setting the stop flag keep a late stop event from requesting
            // recovery for a start that already failed.
            _admission.Close();
            Volatile.Write(ref _stopRequested, 1);
            throw;
        }
    }

    internal void Stop()
    {
        RejectCallbackControl();
        _recovery.Stop();
    }

    private void StopCore()
    {
        // Admission closes first so callbacks output silence, and the stop flag suppresses
        // recovery; a pending start is then awaited without rethrowing.
        _admission.Close();
        Volatile.Write(ref _stopRequested, 1);
        CompleteOperation(propagateFailure: false);
        // Teardown runs only if a context, device allocation or GC handle is still held.
        if (_context != null || _device.pointer != IntPtr.Zero || _owner.IsAllocated)
        {
            _operation = Task.Factory.StartNew(
                Uninitialize,
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
            CompleteOperation(propagateFailure: true);
        }
        // Not reached if a wait times out or teardown throws.
        _onDrained?.Invoke();
    }

    private void CompleteOperation(bool propagateFailure)
    {
        var operation = _operation;
        if (operation == null) return;
        // On timeout _operation stays set, so the next call waits on the same task again.
        if (!((IAsyncResult)operation).AsyncWaitHandle.WaitOne(_operationTimeout))
            throw new TimeoutException("Native audio operation is still owned; retry cleanup after the worker has drained.");
        _operation = null;
        try
        {
            operation.GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            // Failures are recorded even when they are not rethrown.
            _failures.Record(error);
            if (propagateFailure) throw;
        }
        finally
        {
            operation.Dispose();
        }
    }

    private void Uninitialize()
    {
        if (_deviceInitialized)
        {
            // The device is uninitialized before its memory is freed, and the context is disposed
            // only after that.
            ma_device_uninit(_device);
            _deviceInitialized = false;
        }
        _device.Free();
        _deviceId.Free();
        _context?.Dispose();
        _context = null;
        if (_owner.IsAllocated) _owner.Free();
        GC.KeepAlive(_callback);
        GC.KeepAlive(_stoppedCallback);
    }

    private void OnData(MiniAudioEx.Native.ma_device_ptr device, IntPtr output, IntPtr input, uint frameCount)
        => ProcessData(output, input, frameCount);

    private void ProcessData(IntPtr output, IntPtr input, uint frameCount)
    {
        var previous = _callbackOwner;
        _callbackOwner = this;
        try
        {
            // Playback (no capture kind) must receive an output buffer; the throw goes to the
            // catch, which closes admission.
            if (_captureKind == null && output == IntPtr.Zero)
                throw new InvalidDataException("Native playback callback has no output buffer.");
            if (!IsActive)
            {
                ClearOutput(output, frameCount);
                return;
            }
            _process(output, input, frameCount);
        }
        catch (Exception error)
        {
            _admission.Close();
            var failure = new InvalidOperationException("Native audio PCM callback failed.", error);
            ReportRecoveryFailure(failure);
            ClearOutput(output, frameCount);
        }
        finally
        {
            _callbackOwner = previous;
        }
    }

    private static unsafe void ClearOutput(IntPtr output, uint frameCount)
    {
        // Clears frameCount × 2 × 4 bytes, so 480 frames clear 3840 bytes.
        if (output != IntPtr.Zero)
            NativeMemory.Clear((void*)output, (nuint)frameCount * 2u * sizeof(float));
    }

    private void OnStopped(MiniAudioEx.Native.ma_device_ptr device)
        => OnNativeFailure(new NativeAudioUnavailableException("The native audio backend stopped unexpectedly."));

    private void OnNativeFailure(Exception failure)
    {
        _admission.Close();
        // Other failures are only recorded, while an unavailable backend also triggers recovery
        // unless a stop was requested.
        if (failure is not NativeAudioUnavailableException unavailable)
        {
            ReportRecoveryFailure(failure);
            return;
        }
        if (Volatile.Read(ref _stopRequested) != 0) return;
        ReportFailure(unavailable);
        // RequestRecovery runs on a pool thread, not on the thread that delivered the stop event.
        ThreadPool.QueueUserWorkItem(static owner => owner._recovery.RequestRecovery(), this, preferLocal: false);
    }

    private void ReportRecoveryFailure(Exception failure)
    {
        _failures.Record(failure);
        // Logging is moved to the thread pool, away from the thread that reported the failure.
        ThreadPool.QueueUserWorkItem(static error =>
            DiagnosticsLogger.Error("NativeAudioDevice", error), failure, preferLocal: false);
    }

    private void ReportFailure(NativeAudioUnavailableException failure)
    {
        // Logs only when the failure state accepts this outage.
        if (_failures.TryRecordUnavailable(failure))
            ThreadPool.QueueUserWorkItem(static error =>
                DiagnosticsLogger.Error("NativeAudioDevice", error), failure, preferLocal: false);
    }

    private void RejectCallbackControl()
    {
        if (ReferenceEquals(_callbackOwner, this))
            throw new InvalidOperationException("Native audio lifecycle operations cannot run inside a PCM callback.");
    }

    public void Dispose()
    {
        RejectCallbackControl();
        _recovery.Dispose();
    }
}
