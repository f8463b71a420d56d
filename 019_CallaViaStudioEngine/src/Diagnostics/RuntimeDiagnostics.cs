/*
 * Classifies runtime diagnostic events by component, origin and template family, and names the
 * diagnostic log's failures, lifecycle states and storage failure reasons. Every enum starts at
 * zero except RuntimeLogStorageFailureReason, which begins at InvalidRoot = 1, so a default value
 * of that type matches no named reason.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal enum RuntimeDiagnosticComponent
{
    Other,
    FFmpeg,
    RecordingService,
    AudioMixer,
    Mcp,
    Logger
}

internal enum RuntimeDiagnosticEventOrigin
{
    Serilog,
    InitializationFailure
}

internal enum RuntimeDiagnosticLogFailure
{
    None,
    InitializationFailed,
    StorageUnavailable,
    ProducerFailed,
    ShutdownFailed,
    SinkCreateFailed
}

internal enum RuntimeDiagnosticLogLifecycle
{
    Uninitialized,
    Initializing,
    Ready,
    Failed,
    Shutdown,
    Starting,
    Active,
    Faulted,
    Closed
}

internal enum RuntimeDiagnosticTemplateFamily
{
    Unknown,
    Message,
    ErrorMessage,
    Error,
    Other
}

internal enum RuntimeLogStorageFailureReason
{
    InvalidRoot = 1,
    FileLockingUnavailable,
    StoreBusy,
    BudgetExhausted,
    ScanLimitExceeded,
    UnexpectedEntry,
    InvalidManifest,
    StorageUnavailable,
    UnsafeEntry,
    DirectoryCreateFailed,
    InvariantCultureCheckFailed,
    PrewarmFailed
}
