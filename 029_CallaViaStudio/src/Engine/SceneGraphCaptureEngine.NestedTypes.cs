/*
 * Supports GPU recovery admission and output start/stop lifecycles for the engine. A recovery
 * admission passes validation only if this engine owns it, it is the instance currently stored,
 * disposal has not been requested, and no output cleanup failure has been recorded. Reopening
 * clears the stored admission, and only while the sealed flag is set. The lease classes and the
 * encoder start-cancellation wrapper run their release or cancellation at most once, using an
 * Interlocked exchange or a lock, so repeated or concurrent calls do nothing. The NDI classes hold
 * mutable per-output state: configuration, sender, pump, leases, metrics and terminal failure
 * details.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.Services;
using CallaVia.Studio.Camera;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Browser;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.WebRtc;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    internal void ReopenGpuRecoveryAdmission(GpuRecoveryAdmission admission)
    {
        // Validation, the sealed check and the clear all run under _pipelineLock, so no other
        // locked operation can swap the admission between the check and the write.
        using (_pipelineLock.EnterScope())
        {
            ValidateGpuRecoveryAdmissionLocked(admission);
            if (!_gpuRecoveryAdmissionSealed)
                throw new InvalidOperationException("Recovery admission requires a sealed engine lifecycle barrier.");
            // The volatile write lets code that reads this field outside the lock see the cleared
            // value.
            System.Threading.Volatile.Write(ref _gpuRecoveryAdmission, null);
        }
    }

    /// <summary>
    /// Callers must already hold _pipelineLock. An admission that has been replaced or cleared
    /// fails the ReferenceEquals check even when its Owner matches.
    /// </summary>
    private void ValidateGpuRecoveryAdmissionLocked(GpuRecoveryAdmission admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        ObjectDisposedException.ThrowIf(_engineDisposeRequested, this);
        if (!ReferenceEquals(admission.Owner, this) || !ReferenceEquals(_gpuRecoveryAdmission, admission))
            throw new InvalidOperationException("Recovery admission belongs to another engine or transaction.");
        // Once a cleanup failure is recorded, every validation throws with that failure as the
        // inner exception.
        var cleanupFailure = Volatile.Read(ref _gpuRecoveryCleanupFailure);
        if (cleanupFailure is not null)
            throw new InvalidOperationException("An output cleanup failed; GPU ownership is not proven retired.", cleanupFailure);
    }

    private void RecordGpuRecoveryCleanupFailure(Exception failure, object? owner)
    {
        // Only the first failure is stored; later ones leave the field unchanged but are still
        // handed to the quarantine with the owner.
        Interlocked.CompareExchange(ref _gpuRecoveryCleanupFailure, failure, null);
        NativeResourceQuarantine.RetainDeferredNotification(owner, failure, "gpu-recovery-output-cleanup");
    }

    /// <summary>
    /// Any exception from the operation, cancellation included, is logged by type name and
    /// swallowed, so the caller always continues to its cleanup-ownership checks.
    /// </summary>
    private static async Task WaitForGpuRecoveryOperationCompletionAsync(Task operation)
    {
        try { await operation.ConfigureAwait(false); }
        catch (Exception ex)
        {
            DiagnosticsLogger.Log(nameof(SceneGraphCaptureEngine),
                $"Recovery lifecycle operation finished with {ex.GetType().Name}; checking cleanup ownership.");
        }
    }

    /// <summary>
    /// The first failure is captured as is; each later one wraps the existing source with the new
    /// failure. Example: A then B gives Aggregate(A, B), and a third failure C gives
    /// Aggregate(Aggregate(A, B), C).
    /// </summary>
    private static void SuppressGpuRecoveryCleanupDispatchLocked(Exception failure,
        ref PreparedGpuPipelineOperation operation)
    {
        operation.pipelineCleanupFailure = ExceptionDispatchInfo.Capture(
            operation.pipelineCleanupFailure is null ? failure :
                new AggregateException(operation.pipelineCleanupFailure.SourceException, failure));
    }

    private sealed record CanvasResolution(int Width, int Height);

    internal sealed class CanvasReconfigurationLease : IDisposable
    {
        private Action? _release;

        internal CanvasReconfigurationLease(object token, Action release, OutputColorPlan targetColorPlan)
        {
            Token = token;
            _release = release;
            TargetColorPlan = targetColorPlan;
        }

        internal object Token { get; }
        internal OutputColorPlan TargetColorPlan { get; }
        internal bool RecoveryRequired { get; set; }

        /// <summary>
        /// Swapping the delegate to null before invoking it runs release at most once, even if
        /// Dispose is called twice or from two threads.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }

    private sealed class TransientLifecycleLease : IDisposable
    {
        private Action? _release;

        internal TransientLifecycleLease(Action release)
        {
            _release = release;
        }

        /// <summary>
        /// Same single-release pattern as CanvasReconfigurationLease.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }

    private sealed class OutputLifecycleTransaction
    {
        private readonly TaskCompletionSource? _startCompletion;
        private readonly Action? _requestStartCancellation;
        private int _startCancellationRequested;

        internal OutputLifecycleTransaction(OutputKind kind, int outputId,
            OutputLifecycleOperation operation, Task completion,
            TaskCompletionSource? startCompletion = null, Action? requestStartCancellation = null)
        {
            Kind = kind;
            OutputId = outputId;
            Operation = operation;
            Completion = completion;
            _startCompletion = startCompletion;
            _requestStartCancellation = requestStartCancellation;
        }

        internal OutputKind Kind { get; }
        internal int OutputId { get; }
        internal OutputLifecycleOperation Operation { get; }
        internal Task Completion { get; }

        internal void RequestStartCancellation()
        {
            // Only Start transactions react. The 0-to-1 exchange means only the first request
            // invokes the callback, and a later request returns early.
            if (Operation != OutputLifecycleOperation.Start ||
                Interlocked.Exchange(ref _startCancellationRequested, 1) != 0) return;
            _requestStartCancellation?.Invoke();
        }

        /// <summary>
        /// TrySetResult makes repeated completion harmless, and a transaction without a completion
        /// source does nothing.
        /// </summary>
        internal void CompleteStart() => _startCompletion?.TrySetResult();
    }

    private readonly record struct NdiSessionConfig(string SourceName, int Width, int Height, int Fps,
        AudioOutputSelection AudioOutputSelection);

    private sealed class NdiStartOperation
    {
        internal readonly NdiSessionConfig Config;
        internal TaskCompletionSource? StopCompletion;
        internal readonly CancellationTokenSource Cancellation = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting continuations off the thread that sets the
        /// result.
        /// </summary>
        internal readonly TaskCompletionSource<bool> Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal NdiStartOperation(NdiSessionConfig config) => Config = config;

        internal void Cancel()
        {
            // Swallowing ObjectDisposedException lets Cancel be called after Release without
            // throwing.
            try { Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        internal void Release() => Cancellation.Dispose();
    }

    private sealed class NdiOutputSession
    {
        internal readonly NdiSessionConfig Config;
        internal readonly int OutputId;
        internal readonly OutputMediaAdmissionGate MediaAdmission;
        internal INdiOutputSender? Sender;
        internal OutputFramePump? Pump;
        internal IDisposable? ReadbackLease;
        internal OutputSinkLease<IGpuOutputSink>? VideoLease;
        internal OutputSinkLease<IAudioOutputSink>? AudioLease;
        internal OutputRuntimeMetricsSession? RuntimeMetrics;
        internal NdiOutputPumpDiagnostics? TerminalPumpDiagnostics;
        internal Exception? TerminalFailure;
        internal bool CleanupFaulted;

        internal NdiOutputSession(NdiSessionConfig config, int outputId,
            OutputRuntimeMetricsSession runtimeMetrics)
        {
            Config = config;
            OutputId = outputId;
            // The gate name comes from the output id; for example, output 3 gives "ndi#3".
            MediaAdmission = new($"ndi#{outputId}");
            RuntimeMetrics = runtimeMetrics;
        }
    }

    private readonly record struct AudioLevelNotification(long Generation, double Level, bool IsTerminal);
    internal readonly record struct ProgramSummaryReport(string Text, bool IsProblem);

    private sealed class PreparedEncoderStartCancellation : IDisposable
    {
        private readonly Lock _gate = new();
        private readonly CancellationTokenSource _cancellation = new();
        private bool _disposed;

        internal PreparedEncoderStartCancellation() => Token = _cancellation.Token;

        internal CancellationToken Token { get; }

        internal void RequestCancellation()
        {
            // The lock pairs with Dispose so Cancel never runs on a disposed source; once
            // disposed, a request is a silent no-op.
            using var _ = _gate.EnterScope();
            if (!_disposed) _cancellation.Cancel();
        }

        public void Dispose()
        {
            using var _ = _gate.EnterScope();
            // A repeated Dispose returns here instead of disposing the source twice.
            if (_disposed) return;
            _disposed = true;
            _cancellation.Dispose();
        }
    }

    /// <summary>
    /// Serves only as an identity token. Validation compares it by reference, both to its Owner and
    /// to the engine's stored admission.
    /// </summary>
    internal sealed class GpuRecoveryAdmission
    {
        internal GpuRecoveryAdmission(SceneGraphCaptureEngine owner) => Owner = owner;
        internal SceneGraphCaptureEngine Owner { get; }
    }
}
