namespace CallaVia.Studio.Camera.Sources;

/// <summary>Terminal condition of an exclusive owned capture session.</summary>
public enum CameraCaptureTerminationKind
{
    /// <summary>The session ended without an explicit stop or fault.</summary>
    Completed = 0,
    /// <summary>Capture was stopped inside the active ownership scope.</summary>
    Stopped = 1,
    /// <summary>Capture was cancelled by its owner and cannot be used afterward.</summary>
    Cancelled = 2,
    /// <summary>A device or actor layer recorded interruption of the operation.</summary>
    Interrupted = 3,
    /// <summary>The capture driver faulted and cannot be used afterward.</summary>
    Faulted = 4,
}
