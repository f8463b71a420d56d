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

    // From the lease enum LicenseValidationResult.cs held, with its numbers (grouped by tens).
    /// <summary>Authentication succeeded but the fingerprint did not match local hardware.</summary>
    MachineMismatch = 20,

    /// <summary>The binding field is not the expected encoded length or format.</summary>
    MachineBindingInvalid = 21,

    /// <summary>The issue time is later than local time plus the allowed clock skew.</summary>
    IssuedInFuture = 31,

    /// <summary>The expiration timestamp is earlier than or equal to the issue timestamp.</summary>
    InvalidTimeWindow = 32,

    /// <summary>The signed lifetime window exceeds the maximum permitted duration.</summary>
    LifetimeExceeded = 33,

    /// <summary>The lease authenticates correctly but does not include Core.</summary>
    EntitlementMissing = 40,

    /// <summary>The lease is too short for the 108-byte signed v2 layout.</summary>
    LeaseTooShort = 41,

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
