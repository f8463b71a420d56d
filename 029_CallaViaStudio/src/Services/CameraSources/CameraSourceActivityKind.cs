namespace CallaVia.Studio.Services.CameraSources;

/// <summary>
/// A camera opens for live capture, preview, or calibration. Persisted showing restore uses a
/// preview request and is deliberately not a separate camera activity kind.
/// </summary>
internal enum CameraSourceActivityKind
{
    /// <summary>
    /// Showing also covers restored preview requests; there is no separate restore kind.
    /// </summary>
    Active,
    Showing,
    Calibration
}
