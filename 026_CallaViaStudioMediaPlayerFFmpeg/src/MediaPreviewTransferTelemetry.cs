/*
 * Keeps running counters and last-seen values for preview frame transfers, so another thread can
 * read them at any time. Callers record a request with RecordTransferRequest. They then call
 * RecordSuccessfulTransfer on success or RecordScaleFailure on a scaling error, and both transfer
 * methods reject a plan whose ShouldTransfer is false. Counters change through Interlocked and
 * last-value fields through Volatile writes. GetSnapshot reads each field on its own, so a
 * snapshot taken during concurrent recording can mix values from different calls.
 */
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal readonly record struct MediaPreviewTransferTelemetrySnapshot(
    long TransferCount, long TransferBytes,
    long FullResolutionTransferCount, long FullResolutionTransferBytes,
    long ScaleFailureCount, int LastSourceWidth, int LastSourceHeight,
    int LastRequestedPreviewWidth, int LastRequestedPreviewHeight,
    int LastTransferWidth, int LastTransferHeight,
    int LastScaleFailureHResult, D3D11MediaPreviewFailureStage LastScaleFailureStage);
internal sealed class MediaPreviewTransferTelemetry
{
    private long _transferCount;
    private long _transferBytes;
    private long _fullResolutionTransferCount;
    private long _fullResolutionTransferBytes;
    private long _scaleFailureCount;
    private int _lastSourceWidth;
    private int _lastSourceHeight;
    private int _lastRequestedPreviewWidth;
    private int _lastRequestedPreviewHeight;
    private int _lastTransferWidth;
    private int _lastTransferHeight;
    private int _lastScaleFailureHResult;
    /// <summary>
    /// Held as an int so it can use the int overloads of Volatile; GetSnapshot casts it back to
    /// D3D11MediaPreviewFailureStage.
    /// </summary>
    private int _lastScaleFailureStage;

    internal void RecordTransferRequest(MediaPreviewTransferPlan plan, int sourceWidth, int sourceHeight)
    {
        if (!plan.ShouldTransfer) throw new ArgumentException("A transfer request requires a non-empty plan.", nameof(plan));
        // A request only stores the last sizes; counts and byte totals change only when a transfer
        // succeeds.
        Volatile.Write(ref _lastSourceWidth, sourceWidth);
        Volatile.Write(ref _lastSourceHeight, sourceHeight);
        Volatile.Write(ref _lastRequestedPreviewWidth, plan.TransferWidth);
        Volatile.Write(ref _lastRequestedPreviewHeight, plan.TransferHeight);
    }

    internal void RecordSuccessfulTransfer(MediaPreviewTransferPlan plan, int sourceWidth, int sourceHeight)
    {
        if (!plan.ShouldTransfer) throw new ArgumentException("A successful transfer requires a non-empty plan.", nameof(plan));
        Volatile.Write(ref _lastTransferWidth, plan.TransferWidth);
        Volatile.Write(ref _lastTransferHeight, plan.TransferHeight);
        Interlocked.Add(ref _transferBytes, plan.TransferBytes);
        // A transfer counts as full resolution only when both plan dimensions equal the source.
        // For a 1920x1080 source, a 1920x1080 plan adds to both byte totals, while 960x540 adds
        // only to _transferBytes.
        if (plan.TransferWidth == sourceWidth && plan.TransferHeight == sourceHeight)
        {
            Interlocked.Increment(ref _fullResolutionTransferCount);
            Interlocked.Add(ref _fullResolutionTransferBytes, plan.TransferBytes);
        }
        // Incremented after the byte totals, so a concurrent reader may briefly see bytes for a
        // transfer not yet counted.
        Interlocked.Increment(ref _transferCount);
    }

    /// <summary>
    /// With no arguments it records an HResult of 0 and stage Unknown; each call overwrites the
    /// previous failure details.
    /// </summary>
    internal void RecordScaleFailure(int hresult = 0, D3D11MediaPreviewFailureStage stage = D3D11MediaPreviewFailureStage.Unknown)
    {
        Volatile.Write(ref _lastScaleFailureHResult, hresult);
        Volatile.Write(ref _lastScaleFailureStage, (int)stage);
        Interlocked.Increment(ref _scaleFailureCount);
    }

    internal MediaPreviewTransferTelemetrySnapshot GetSnapshot() => new(
        Interlocked.Read(ref _transferCount),
        Interlocked.Read(ref _transferBytes),
        Interlocked.Read(ref _fullResolutionTransferCount),
        Interlocked.Read(ref _fullResolutionTransferBytes),
        Interlocked.Read(ref _scaleFailureCount),
        Volatile.Read(ref _lastSourceWidth),
        Volatile.Read(ref _lastSourceHeight),
        Volatile.Read(ref _lastRequestedPreviewWidth),
        Volatile.Read(ref _lastRequestedPreviewHeight),
        Volatile.Read(ref _lastTransferWidth),
        Volatile.Read(ref _lastTransferHeight),
        Volatile.Read(ref _lastScaleFailureHResult),
        (D3D11MediaPreviewFailureStage)Volatile.Read(ref _lastScaleFailureStage));
}
