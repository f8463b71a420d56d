namespace CallaVia.Studio.Licensing;

/// <summary>
/// Enumerates stable machine-readable outcomes for signed lease validation.
/// Numeric grouping is reserved by tens to make new server-aligned codes easy to
/// append without disturbing clients that already interpret older codes.
/// </summary>
public enum LicenseValidationCode
{
    /// <summary>The signed lease is valid for the current machine and time.</summary>
    Valid = 0,

    /// <summary>A required lease value is empty, malformed, or has the wrong prefix.</summary>
    Missing = 10,

    /// <summary>An authentication tag or signature is malformed or present with the wrong length.</summary>
    Malformed = 11,

    /// <summary>The signed lease schema version is unsupported by this client.</summary>
    UnsupportedVersion = 12,

    /// <summary>Authentication succeeded but the fingerprint did not match local hardware.</summary>
    MachineMismatch = 20,

    /// <summary>The binding field is not the expected encoded length or format.</summary>
    MachineBindingInvalid = 21,

    /// <summary>The lease has passed its signed expiration time by more than the allowed clock skew.</summary>
    Expired = 30,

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
}

/// <summary>
/// Represents the result of validating a device-bound software lease.
/// Success carries the parsed lease; failure carries a local diagnostic code and,
/// when available, the server-normalized code returned by the license server.
/// </summary>
/// <param name="IsValid">Local authentication and validation outcome.</param>
/// <param name="Code">Detailed diagnostic code from the validator.</param>
/// <param name="Lease">Parsed lease on success; <c>null</c> on failure.</param>
/// <param name="ServerCode">Optional server validation code from API responses.</param>
public sealed record LicenseValidationResult(
    bool IsValid,
    LicenseValidationCode Code,
    LicenseLease? Lease,
    string? ServerCode = null)
{
    /// <summary>Creates a successful validation result carrying the parsed signed lease.</summary>
    public static LicenseValidationResult Success(LicenseLease lease) =>
        new(true, LicenseValidationCode.Valid, lease, null);

    /// <summary>
    /// Creates a failed validation result.
    /// </summary>
    /// <param name="code">Detailed local validation code.</param>
    /// <param name="serverCode">Optional normalized server validation code.</param>
    public static LicenseValidationResult Failure(
        LicenseValidationCode code,
        string? serverCode = null) =>
        new(false, code, null, serverCode);
}
