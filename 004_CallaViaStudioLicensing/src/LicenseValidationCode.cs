namespace CallaVia.Studio.Licensing;

/// <summary>
/// Outcomes of lease validation; Valid is the zero value, so a default instance reads as Valid.
/// </summary>
public enum LicenseValidationCode
{
    Valid,
    Missing,
    Malformed,
    UnsupportedVersion,
    InvalidSignature,
    FingerprintMismatch,
    NotYetValid,
    Expired,
    UnboundNotAllowed,
    Inactive,
    Suspended,
    Revoked,
    HeartbeatLost,
    MachineLimit,
    NotFound,
    ActivationRequired,
    ServerRejected,

    // Names the app's status text reads; each is the outcome the verifier and server mapping set.
    TokenMissing = Missing,
    MalformedLicense = Malformed,
    TokenExpired = Expired,
    MachineBindingRequired = UnboundNotAllowed,
    LicenseInactive = Inactive,
    LicenseSuspended = Suspended,
    TokenRevoked = Revoked,
    MachineNotRegistered = HeartbeatLost,
    MachineDeactivationRequired = MachineLimit,
    LicenseUnknown = NotFound
}
