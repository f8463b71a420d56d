/*
 * Two immutable value records carry preview pixel probe results: a per-frame receipt with size,
 * timing, discard reason or failure code, and a failure record tagged with its hook and HRESULT.
 */
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows.Diagnostics;

internal readonly record struct PreviewPixelProbeReceipt(
    long SessionId,
    PreviewPixelProbeReceiptKind Kind,
    PreviewFrameIdentity FrameIdentity,
    long ImageId,
    long TargetRevision,
    long Qpc,
    int Width,
    int Height,
    bool CameraComplete,
    PreviewPixelProbeDiscardReason DiscardReason,
    int? FailureHResult);

internal readonly record struct PreviewPixelProbeFailure(
    long SessionId,
    PreviewPixelProbeHookKind Hook,
    long FrameId,
    int HResult,
    long Qpc);
