namespace CallaVia.Studio.Licensing;

/// <summary>
/// Represents a licence fetched from the hosted account API.
/// It is an administrative view and never contains a local activation lease.
/// </summary>
/// <param name="Id">Server-side licence identifier.</param>
/// <param name="Name">Order/licence display name provided by the server.</param>
/// <param name="ProductName">Product name shown in the UI.</param>
/// <param name="ProductCode">Stable product code used to match addons packs.</param>
/// <param name="IsActive">Whether the server considers the licence active.</param>
/// <param name="IsSuspended">Whether the licence is temporarily suspended.</param>
/// <param name="IsExpired">Whether the server considers the licence expired.</param>
/// <param name="ExpiresAt">Licence expiration timestamp, or <see langword="null"/> for a non-expiring licence.</param>
/// <param name="MachinesCount">Number of bound activation machines.</param>
/// <param name="MaxMachines">Maximum activation machines, when returned by the API.</param>
public sealed record AccountLicense(
    string Id,
    string Name,
    string ProductName,
    string ProductCode,
    bool IsActive,
    bool IsSuspended,
    bool IsExpired,
    DateTimeOffset? ExpiresAt,
    int MachinesCount,
    int? MaxMachines)
{
    /// <summary>
    /// Gets a value indicating whether the account view permits activation.
    /// The private server remains authoritative during login/activation.
    /// </summary>
    public bool CanActivate => IsActive && !IsSuspended && !IsExpired;

    /// <summary>Gets a compact user-facing title.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? ProductName : $"{Name} — {ProductName}";
}
