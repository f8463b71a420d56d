namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>Snapshot of visibility-bound generations and frame ownership / release ordering.</summary>
/// <param name="ResidentBytes">Resident bytes of retained owners; CPU slot accounting is buffer capacity (payload length for non-slot owners) so allocator capacity may exceed payload length; GPU frame slots are counted without driver/decoder allocation byte estimates because CUDA/zmq allocations/frees are async; individual over-age leases are visible in MaxFrameLeaseAgeMilliseconds, including combined publication.</param>
/// <param name="OldGenerationResidentBytes">Old generation resident bytes.</param>
/// <param name="OldGenerationGpuFrameSlots">Old generation GPU slots.</param>
/// <param name="SlotsBlockedByOldGeneration">Slots blocked after move to another generation.</param>
/// <param name="ActiveFrameLeases">All content/slot frame leases owned by cleanup/recovery, including combined publication.</param>
/// <param name="MaxFrameLeaseAgeMilliseconds">Oldest lease age, including combined publication, not only retired-slot acquisition age.</param>
/// <param name="RetainedOwners">Unreleased retained owners.</param>
/// <param name="RetiredOwners">Unreleased retired owners.</param>
public readonly record struct CameraFrameLifetimeSnapshot(long ResidentBytes, long OldGenerationResidentBytes, int OldGenerationGpuFrameSlots, int SlotsBlockedByOldGeneration, int ActiveFrameLeases, double MaxFrameLeaseAgeMilliseconds, int RetainedOwners, int RetiredOwners)
{
    /// <summary>Measurement scope for resident memory snapshots.</summary>
    public const string MeasurementScope = "CPU slot capacity bytes; GPU frame slots counted without driver/decoder allocation byte estimates; storage/session generations, not publication sequence";
}
