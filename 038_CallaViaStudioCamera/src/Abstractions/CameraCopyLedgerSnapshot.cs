namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// An immutable snapshot of the explicit ledger. Payload bytes count every
/// channel a backend actually wrote.
/// </summary>
public readonly record struct CameraCopyLedgerSnapshot(
    CameraRouteClass RouteClasses,
    long PublishedFrames,
    CameraCopyCounter CpuCopy,
    CameraCopyCounter CpuConversion,
    CameraCopyCounter H2D,
    CameraCopyCounter D2D,
    CameraCopyCounter D2H)
{
    /// <summary>
    /// The measurement boundary, stated so a reader cannot mistake it for a
    /// hardware counter. Explicit frame operations never include OS page walks,
    /// driver buffers, SDK staging inside a vendor call, or GPU shader writes
    /// whose destination size the process did not compute.
    /// </summary>
    public const string MeasurementScope =
        "CallaVia explicit frame operations; destination payload bytes; " +
        "excludes OS, driver, SDK and decoder internals and GPU shader writes";

    /// <summary>The route set, decomposed for display without re-deriving flags.</summary>
    public string[] RouteClassNames
    {
        // Builds a fresh array on every read, so callers may keep or change it without touching
        // the snapshot.
        get
        {
            // Names are added in a fixed order, GPU_RESIDENT first and READBACK last, whatever
            // order the flags were set in.
            var names = new List<string>();
            // Each flag is tested on its own, so a mixed route set yields several names; an empty
            // set yields an empty array, not null.
            if ((RouteClasses & CameraRouteClass.GpuResident) != 0)
            {
                names.Add("GPU_RESIDENT");
            }

            if ((RouteClasses & CameraRouteClass.HostLeased) != 0)
            {
                names.Add("HOST_LEASED");
            }

            if ((RouteClasses & CameraRouteClass.HostCopied) != 0)
            {
                names.Add("HOST_COPIED");
            }

            if ((RouteClasses & CameraRouteClass.CpuDecoded) != 0)
            {
                names.Add("CPU_DECODED");
            }

            if ((RouteClasses & CameraRouteClass.GpuDecoded) != 0)
            {
                names.Add("GPU_DECODED");
            }

            if ((RouteClasses & CameraRouteClass.Readback) != 0)
            {
                names.Add("READBACK");
            }

            // Flags outside these six produce no name and are dropped silently.
            return names.ToArray();
        }
    }
}
