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

/// <summary>
/// None is the healthy state and every other value names the stage that failed.
/// </summary>
internal enum RuntimeDiagnosticLogFailure
{
    None,
    InitializationFailed,
    StorageUnavailable,
    ProducerFailed,
    ShutdownFailed
}

/// <summary>
/// Failed and Shutdown both end the log lifecycle; Failed records that it broke.
/// </summary>
internal enum RuntimeDiagnosticLogLifecycle
{
    Uninitialized,
    Initializing,
    Ready,
    Failed,
    Shutdown
}

internal enum RuntimeDiagnosticTemplateFamily
{
    Unknown,
    Message,
    ErrorMessage
}

internal enum RuntimeLogStorageFailureReason
{
    InvalidRoot,
    FileLockingUnavailable,
    StoreBusy,
    BudgetExhausted,
    ScanLimitExceeded,
    UnexpectedEntry,
    InvalidManifest,
    StorageUnavailable
}
