namespace CallaVia.Studio.Licensing;

/// <summary>
/// Implementations return name/value pairs. Blank values are ignored when hashing, and at least one
/// value must be non-blank.
/// </summary>
public interface IMachineIdentitySource
{
    IReadOnlyDictionary<string, string> ReadStableIdentifiers();
}

/// <summary>
/// A machine-only identity source that may expose a stronger preferred binding
/// than the existing activated fingerprint while keeping the previous one
/// verifiable for existing leases.
/// </summary>
public interface IPrimaryMachineIdentitySource
{
    /// <summary>
    /// Takes precedence over ReadStableIdentifiers when the same source implements both.
    /// </summary>
    IReadOnlyDictionary<string, string> ReadPrimaryIdentifiers();
}

/// <summary>
/// Compatibility source for fingerprints created by an earlier Studio build.
/// It must never replace the preferred (newer) identity.
/// </summary>
public interface ILegacyMachineIdentitySource
{
    /// <summary>
    /// Used only as an extra verification candidate, never for the current fingerprint.
    /// </summary>
    IReadOnlyDictionary<string, string> ReadLegacyIdentifiers();
}
