namespace CallaVia.Studio.Engine.Windows.Diagnostics;

/// <summary>
/// Immutable per-registration preview pixel-probe snapshot: one registration's
/// immutable <see cref="SessionId"/> and monotonic accounting.
/// </summary>
internal readonly record struct PreviewPixelProbeSnapshot(
    long SessionId,
    bool AdmissionClosed,
    bool ReceiptAdmissionClosed,
    bool DisposeRequested,
    int ActiveCallbacks,
    long RenderCallbacks,
    long StageCallbacks,
    long ReceiptCallbacks,
    long Failures,
    PreviewPixelProbeFailure? FirstFailure);
