/*
 * Immutable value record whose equality compares every field: id, backend, stage, reservation
 * reason, age, timeout count and failure details.
 */
namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// FailureHResult is nullable, so an entry may carry no HResult code.
/// </summary>
public readonly record struct CameraNativeRetirementEntry(
    long Id,
    CameraNativeBackend Backend,
    CameraNativeRetirementStage Stage,
    CameraDeviceReservationReason DeviceReservationReason,
    double RetirementAgeMilliseconds,
    long TimeoutCount,
    string FailureType,
    int? FailureHResult);
