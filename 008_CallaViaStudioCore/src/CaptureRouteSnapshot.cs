namespace CallaVia.Studio.Core;

/// <summary>
/// One published capture route. TransitionCount (also passed as Revision) grows with each
/// published change, so receivers can drop stale or repeated reports.
/// </summary>
public record struct CaptureRouteSnapshot
{
    public CaptureRouteSnapshot(
        CaptureRouteBackend Backend,
        CaptureRouteStatus Status,
        CaptureTransferKind Transfer,
        CaptureDeviceRelationship DeviceRelationship,
        CaptureFallbackReason FallbackReason,
        string? ResourceId,
        string? Message,
        long Revision)
    {
        this.Backend = Backend;
        this.Status = Status;
        this.Transfer = Transfer;
        this.DeviceRelationship = DeviceRelationship;
        this.FallbackReason = FallbackReason;
        AdapterIdentity = ResourceId;
        Detail = Message;
        TransitionCount = Revision;
    }

    public CaptureRouteBackend Backend { get; init; }
    public CaptureRouteStatus Status { get; init; }
    public CaptureTransferKind Transfer { get; init; }
    public CaptureDeviceRelationship DeviceRelationship { get; init; }
    public CaptureFallbackReason FallbackReason { get; init; }
    public string? AdapterIdentity { get; init; }
    public string? Detail { get; init; }
    public long TransitionCount { get; set; }

    /// <summary>
    /// GPU frames may be consumed directly only while the route is live and the producer writes on
    /// the consumer's own device.
    /// </summary>
    public readonly bool IsSameDeviceGpuFrameEligible =>
        Status is not (CaptureRouteStatus.Unknown or CaptureRouteStatus.Failed or CaptureRouteStatus.Fallback)
        && DeviceRelationship is CaptureDeviceRelationship.SameDevice
            or CaptureDeviceRelationship.ExactDevice
            or CaptureDeviceRelationship.SharedNotVerified;

    public static CaptureRouteSnapshot Fallback(CaptureFallbackReason reason, string? detail) =>
        new(CaptureRouteBackend.Unknown, CaptureRouteStatus.Fallback, CaptureTransferKind.Unknown,
            CaptureDeviceRelationship.Unknown, reason, null, detail, 0);
}

/// <summary>
/// What a capture source reports; the telemetry numbers it into a snapshot.
/// </summary>
public readonly record struct CaptureRouteObservation
{
    public CaptureRouteObservation(
        CaptureRouteBackend Backend,
        CaptureRouteStatus Status,
        CaptureTransferKind Transfer,
        CaptureDeviceRelationship DeviceRelationship,
        CaptureFallbackReason FallbackReason,
        string? AdapterIdentity = null,
        string? FallbackDetail = null)
    {
        this.Backend = Backend;
        this.Status = Status;
        this.Transfer = Transfer;
        this.DeviceRelationship = DeviceRelationship;
        this.FallbackReason = FallbackReason;
        this.AdapterIdentity = AdapterIdentity;
        Detail = FallbackDetail;
    }

    public CaptureRouteBackend Backend { get; init; }
    public CaptureRouteStatus Status { get; init; }
    public CaptureTransferKind Transfer { get; init; }
    public CaptureDeviceRelationship DeviceRelationship { get; init; }
    public CaptureFallbackReason FallbackReason { get; init; }
    public string? AdapterIdentity { get; init; }
    public string? Detail { get; init; }
}
