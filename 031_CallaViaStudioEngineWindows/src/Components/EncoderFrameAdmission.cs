/*
 * Classifies the outcome of handing one frame to the encoder and turns repeated stalls into a
 * single failure. Static factories on EncoderFrameAdmissionResult build Accepted, Retryable or
 * Terminal results from keyed-mutex codes, FFmpeg codes, managed exceptions or invariant breaks,
 * and attach a GpuFaultClassifier diagnosis. EncoderFrameAdmissionTracker consumes these results
 * with capture timestamps. Frames without surface progress open a retry window that ends in a
 * TimeoutException after five seconds, and terminal results become exceptions, with at most one
 * exception returned until ResetForNewEpoch. ExternalOutputCommitBoundary runs a gate action
 * before a commit action, so a throwing gate prevents the commit.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Immutable description of one admission attempt; the constructor is private, so every instance
/// comes from one of the static factories below.
/// </summary>
internal readonly record struct EncoderFrameAdmissionResult
{
    internal EncoderFrameAdmissionStatus Status { get; }
    internal EncoderFailureOperation Operation { get; }
    internal EncoderFailureDomain Domain { get; }
    internal int NativeCode { get; }
    internal int DeviceRemovedReason { get; }
    /// <summary>
    /// False when the attempt did not advance the output surface; the tracker treats that as a
    /// stall even when the status is Accepted.
    /// </summary>
    internal bool SurfaceProgress { get; }
    internal Exception? ManagedException { get; }
    internal GpuFaultDiagnostic DeviceFault { get; }

    EncoderFrameAdmissionResult(
        EncoderFrameAdmissionStatus status,
        EncoderFailureOperation operation,
        EncoderFailureDomain domain,
        int nativeCode,
        int deviceRemovedReason,
        bool surfaceProgress,
        Exception? managedException,
        GpuFaultDiagnostic deviceFault)
    {
        Status = status;
        Operation = operation;
        Domain = domain;
        NativeCode = nativeCode;
        DeviceRemovedReason = deviceRemovedReason;
        SurfaceProgress = surfaceProgress;
        ManagedException = managedException;
        DeviceFault = deviceFault;
    }

    internal bool IsAccepted
        => Status == EncoderFrameAdmissionStatus.Accepted;

    /// <summary>
    /// Defaults to surface progress; passing false reports an accepted frame that still counts
    /// toward the tracker's stall window.
    /// </summary>
    internal static EncoderFrameAdmissionResult Accepted(
        EncoderFailureOperation operation = EncoderFailureOperation.None,
        bool surfaceProgress = true)
        => new(
            EncoderFrameAdmissionStatus.Accepted,
            operation,
            EncoderFailureDomain.None,
            0,
            0,
            surfaceProgress,
            null,
            default);

    internal static EncoderFrameAdmissionResult FromKeyedMutexResult(
        int nativeResult,
        int deviceRemovedReason)
    {
        // Zero is success for the keyed-mutex acquire and yields an accepted result with surface
        // progress.
        if (nativeResult == 0)
        {
            return Accepted(
                EncoderFailureOperation.AcquireKeyedMutex);
        }

        GpuFaultDiagnostic deviceFault = ClassifyDeviceFault(
            EncoderFailureOperation.AcquireKeyedMutex,
            nativeResult,
            deviceRemovedReason);
        // Only this one native code is retryable, and only when the classifier says no device
        // recovery is needed; every other nonzero code is terminal, as is this code when recovery
        // is required.
        bool bounded = !deviceFault.RequiresRecovery &&
            nativeResult == 0x00000102;
        return new EncoderFrameAdmissionResult(
            bounded
                ? EncoderFrameAdmissionStatus.Retryable
                : EncoderFrameAdmissionStatus.Terminal,
            EncoderFailureOperation.AcquireKeyedMutex,
            EncoderFailureDomain.KeyedMutexHResult,
            nativeResult,
            deviceRemovedReason,
            false,
            null,
            deviceFault);
    }

    /// <summary>
    /// For internal consistency breaks: no native code, no device-removed reason and a default
    /// fault diagnostic.
    /// </summary>
    internal static EncoderFrameAdmissionResult TerminalInvariant(
        EncoderFailureOperation operation)
        => new(
            EncoderFrameAdmissionStatus.Terminal,
            operation,
            EncoderFailureDomain.Invariant,
            0,
            0,
            false,
            null,
            default);

    internal static EncoderFrameAdmissionResult TerminalFfmpeg(
        EncoderFailureOperation operation,
        int nativeResult,
        int deviceRemovedReason)
    {
        // The FFmpeg code is not passed to the classifier (null), so only the device-removed
        // reason shapes the fault; the code is still kept as NativeCode.
        GpuFaultDiagnostic deviceFault = ClassifyDeviceFault(
            operation,
            null,
            deviceRemovedReason);
        return new EncoderFrameAdmissionResult(
            EncoderFrameAdmissionStatus.Terminal,
            operation,
            EncoderFailureDomain.FFmpeg,
            nativeResult,
            deviceRemovedReason,
            false,
            null,
            deviceFault);
    }

    internal static EncoderFrameAdmissionResult TerminalManaged(
        EncoderFailureOperation operation,
        Exception failure,
        int deviceRemovedReason)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // The exception's HResult feeds the classifier and becomes NativeCode, and the exception
        // itself becomes the inner exception built by ToException.
        GpuFaultDiagnostic deviceFault = ClassifyDeviceFault(
            operation,
            failure.HResult,
            deviceRemovedReason);
        return new EncoderFrameAdmissionResult(
            EncoderFrameAdmissionStatus.Terminal,
            operation,
            EncoderFailureDomain.Managed,
            failure.HResult,
            deviceRemovedReason,
            false,
            failure,
            deviceFault);
    }

    internal Exception ToException(string context)
        => new EncoderFrameAdmissionException(context, this);

    /// <summary>
    /// A zero device-removed reason is passed as null, meaning none was observed; the final
    /// classifier argument is always false here.
    /// </summary>
    private static GpuFaultDiagnostic ClassifyDeviceFault(
        EncoderFailureOperation operation,
        int? operationHResult,
        int deviceRemovedReason)
        => GpuFaultClassifier.Classify(
            MapGpuOperation(operation),
            operationHResult,
            deviceRemovedReason == 0 ? null : deviceRemovedReason,
            false);

    /// <summary>
    /// Frame allocation, frame transfer and making a software frame writable all map to
    /// EncoderSubmit; any operation not listed, including None, maps to Unknown.
    /// </summary>
    private static GpuFaultOperation MapGpuOperation(
        EncoderFailureOperation operation)
        => operation switch
        {
            EncoderFailureOperation.AcquireKeyedMutex
                => GpuFaultOperation.AcquireKeyedMutex,
            EncoderFailureOperation.TransferLease
                => GpuFaultOperation.SharedOutput,
            EncoderFailureOperation.AllocateHwFrame or
            EncoderFailureOperation.TransferHwFrame or
            EncoderFailureOperation.MakeSoftwareFrameWritable
                => GpuFaultOperation.EncoderSubmit,
            EncoderFailureOperation.MapQsvFrame
                => GpuFaultOperation.MapReadback,
            EncoderFailureOperation.CopyResource
                => GpuFaultOperation.CopyResource,
            EncoderFailureOperation.ReleaseKeyedMutex
                => GpuFaultOperation.ReleaseKeyedMutex,
            _ => GpuFaultOperation.Unknown,
        };
}

/// <summary>
/// Keeps the whole admission result for handlers; the message prints both codes as eight hex digits
/// and chains any managed exception as the inner exception.
/// </summary>
internal sealed class EncoderFrameAdmissionException : InvalidOperationException
{
    internal EncoderFrameAdmissionException(string context, EncoderFrameAdmissionResult admission)
        : base($"{context}: encoder frame admission ended with {admission.Status} during {admission.Operation} " +
               $"(domain {admission.Domain}, native 0x{admission.NativeCode:X8}, device-removed reason 0x{admission.DeviceRemovedReason:X8}).",
               admission.ManagedException)
    {
        Admission = admission;
    }

    internal EncoderFrameAdmissionResult Admission { get; }
}

internal sealed class EncoderFrameAdmissionTracker
{
    /// <summary>
    /// Five seconds, in the same nanosecond units as the capture timestamps passed to Observe.
    /// </summary>
    private const long RetryBudgetNanoseconds = 5_000_000_000L;

    private readonly string _context;
    private long _retryStartTimestampNs;
    private bool _retryWindowActive;
    /// <summary>
    /// 0 or 1; an int so it can be swapped atomically by Interlocked.Exchange in SignalTerminal.
    /// </summary>
    private int _terminalSignaled;

    internal EncoderFrameAdmissionTracker(string context)
    {
        // A null, empty or whitespace context falls back to a fixed label used in every message.
        _context = string.IsNullOrWhiteSpace(context)
            ? "encoder output"
            : context;
    }

    /// <summary>
    /// Returns an exception only at the moment the stream should fail and null otherwise; once a
    /// terminal exception has been handed out, every call returns null until ResetForNewEpoch.
    /// </summary>
    internal Exception? Observe(
        EncoderFrameAdmissionResult admission,
        long captureTimestampNs)
    {
        if (Volatile.Read(ref _terminalSignaled) != 0)
        {
            return null;
        }

        switch (admission.Status)
        {
            case EncoderFrameAdmissionStatus.Accepted:
                if (admission.SurfaceProgress)
                {
                    // Real progress closes any open retry window, so the next stall starts a fresh
                    // five-second budget.
                    _retryWindowActive = false;
                    return null;
                }
                return ObserveNoSurfaceProgress(
                    admission,
                    captureTimestampNs);
            case EncoderFrameAdmissionStatus.Terminal:
                return SignalTerminal(admission.ToException(_context));
            case EncoderFrameAdmissionStatus.Retryable:
                return ObserveNoSurfaceProgress(
                    admission,
                    captureTimestampNs);
            // A status outside the three known values is treated as terminal.
            default:
                return SignalTerminal(new InvalidOperationException(
                    $"{_context}: unsupported encoder admission status " +
                    $"{admission.Status}."));
        }
    }

    /// <summary>
    /// Clears both the retry window and the terminal latch so failures in a new epoch can be
    /// reported again.
    /// </summary>
    internal void ResetForNewEpoch()
    {
        _retryStartTimestampNs = 0;
        _retryWindowActive = false;
        Volatile.Write(ref _terminalSignaled, 0);
    }

    private Exception? ObserveNoSurfaceProgress(
        EncoderFrameAdmissionResult admission,
        long captureTimestampNs)
    {
        // The first stalled frame only records its timestamp as the window start. Example: start
        // 1,000,000,000 ns; a stall at 6,000,000,000 ns reaches the 5,000,000,000 ns budget and
        // fails, one at 5,999,999,999 ns does not.
        if (!_retryWindowActive)
        {
            _retryStartTimestampNs = captureTimestampNs;
            _retryWindowActive = true;
            return null;
        }
        // A timestamp earlier than the window start fails this test, so no negative elapsed time
        // is used and the window stays open.
        if (captureTimestampNs >= _retryStartTimestampNs &&
            captureTimestampNs - _retryStartTimestampNs >=
                RetryBudgetNanoseconds)
        {
            return SignalTerminal(new TimeoutException(
                $"{_context}: encoder admission produced no fresh surface " +
                $"progress for {RetryBudgetNanoseconds} " +
                $"ns; operation={admission.Operation}, " +
                $"native=0x{admission.NativeCode:X8}."));
        }
        return null;
    }

    private Exception? SignalTerminal(Exception failure)
    {
        // Only the first caller to set the latch gets the exception; any concurrent or later
        // caller gets null.
        if (Interlocked.Exchange(ref _terminalSignaled, 1) != 0)
        {
            return null;
        }
        return failure;
    }
}

/// <summary>
/// Runs the gate immediately before the commit; if the gate throws, the commit never runs.
/// </summary>
internal static class ExternalOutputCommitBoundary
{
    public static void Execute(
        Action finalCapabilityGate,
        Action externalCommit)
    {
        ArgumentNullException.ThrowIfNull(finalCapabilityGate);
        ArgumentNullException.ThrowIfNull(externalCommit);

        finalCapabilityGate();
        externalCommit();
    }
}
