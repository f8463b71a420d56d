/*
 * Holds counts of buffer get and release calls and their outcomes, outstanding packet leases and
 * their peak, and bytes allocated on the owner thread.
 */
namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal readonly record struct WasapiNativeCaptureProgress(
    long GetBufferCallCount,
    long AcquiredPacketLeaseCount,
    long BufferEmptyResultCount,
    long InvalidPacketLeaseResultCount,
    long GetBufferFailureCount,
    long ReleaseBufferCallCount,
    long ReleasedPacketLeaseCount,
    long ReleaseBufferFailureCount,
    long OutstandingPacketLeaseCount,
    long PeakOutstandingPacketLeaseCount,
    long OwnerThreadAllocatedBytes);
