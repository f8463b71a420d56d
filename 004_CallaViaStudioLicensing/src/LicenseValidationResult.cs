namespace CallaVia.Studio.Licensing;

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
