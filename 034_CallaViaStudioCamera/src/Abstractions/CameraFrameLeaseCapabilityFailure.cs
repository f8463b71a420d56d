/*
 * Enumerates two failure reasons, backed by explicit int values 0 and 1.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public enum CameraFrameLeaseCapabilityFailure : int {
    BorrowedMemoryLeaseRequired = 0,
    MissingLeaseOwner = 1,
}
