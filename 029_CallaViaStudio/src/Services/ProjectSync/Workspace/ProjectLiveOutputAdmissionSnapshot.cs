/*
 * Gathers eleven admission and ledger values into one immutable record that is visible only inside
 * its assembly. The constructor copies each argument into an init-only property, and Deconstruct
 * returns all eleven in constructor order. Because it is a record, two snapshots compare equal
 * only when every property matches, and a `with` expression yields an altered copy while leaving
 * the original unchanged.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// Coherent account of presentation/work admission and every durable-output ledger.
/// </summary>
internal sealed record ProjectLiveOutputAdmissionSnapshot
{
    public ProjectLiveOutputAdmissionSnapshot(
        string PresentationWorkAdmission,
        int PendingStartRequests,
        int FinalizationHolds,
        int WorkspaceCloseHolds,
        int ActiveWorkLeases,
        bool MutationLeaseActive,
        int ProviderCount,
        int UnclassifiedProviderCount,
        string Recording,
        string Streaming,
        string Projection)
    {
        this.PresentationWorkAdmission = PresentationWorkAdmission;
        // The four counters are plain ints; nothing here rejects negative values, and zero is
        // accepted for each.
        this.PendingStartRequests = PendingStartRequests;
        this.FinalizationHolds = FinalizationHolds;
        this.WorkspaceCloseHolds = WorkspaceCloseHolds;
        this.ActiveWorkLeases = ActiveWorkLeases;
        this.MutationLeaseActive = MutationLeaseActive;
        this.ProviderCount = ProviderCount;
        this.UnclassifiedProviderCount = UnclassifiedProviderCount;
        this.Recording = Recording;
        this.Streaming = Streaming;
        this.Projection = Projection;
    }

    public string PresentationWorkAdmission { get; init; }
    public int PendingStartRequests { get; init; }
    public int FinalizationHolds { get; init; }
    public int WorkspaceCloseHolds { get; init; }
    public int ActiveWorkLeases { get; init; }
    public bool MutationLeaseActive { get; init; }
    public int ProviderCount { get; init; }
    /// <summary>
    /// UnclassifiedProviderCount is stored independently of ProviderCount; no check here keeps it
    /// at or below the total.
    /// </summary>
    public int UnclassifiedProviderCount { get; init; }
    /// <summary>
    /// Recording, Streaming and Projection are free-form strings that the record neither validates
    /// nor guards against null.
    /// </summary>
    public string Recording { get; init; }
    public string Streaming { get; init; }
    public string Projection { get; init; }

    /// <summary>
    /// Out parameters follow the constructor's order, so reordering one list without the other
    /// would misalign positional deconstruction.
    /// </summary>
    public void Deconstruct(
        out string PresentationWorkAdmission,
        out int PendingStartRequests,
        out int FinalizationHolds,
        out int WorkspaceCloseHolds,
        out int ActiveWorkLeases,
        out bool MutationLeaseActive,
        out int ProviderCount,
        out int UnclassifiedProviderCount,
        out string Recording,
        out string Streaming,
        out string Projection)
    {
        PresentationWorkAdmission = this.PresentationWorkAdmission;
        PendingStartRequests = this.PendingStartRequests;
        FinalizationHolds = this.FinalizationHolds;
        WorkspaceCloseHolds = this.WorkspaceCloseHolds;
        ActiveWorkLeases = this.ActiveWorkLeases;
        MutationLeaseActive = this.MutationLeaseActive;
        ProviderCount = this.ProviderCount;
        UnclassifiedProviderCount = this.UnclassifiedProviderCount;
        Recording = this.Recording;
        Streaming = this.Streaming;
        Projection = this.Projection;
    }
}
