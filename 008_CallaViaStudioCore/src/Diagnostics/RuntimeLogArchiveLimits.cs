namespace CallaVia.Studio.Core.Diagnostics;

/// <summary>
/// Bounded byte volumes and retention for the MCP runtime log surface.
/// </summary>
public static class RuntimeLogArchiveLimits
{
    public const int MaximumFileBytes = 8 * 1024 * 1024;
    public const int MaximumCatalogFiles = 32;
    /// <summary>
    /// Two identities per catalog file, giving 64 at the current catalog cap of 32.
    /// </summary>
    public const int MaximumFileIdentities =
        MaximumCatalogFiles * 2;
    public const int MaximumSnapshots = 2;
    /// <summary>
    /// Total retained bytes equal two maximum-size files (2 × 8 MiB).
    /// </summary>
    public const int MaximumRetainedBytes = 16 * 1024 * 1024;
    public const int SnapshotRetentionSeconds = 120;
}

/// <summary>
/// Bounded, default-disabled private log-text exposure. Opt-in requires
/// this exact process variable.
/// </summary>
public static class RuntimeLogTextLimits
{
    /// <summary>
    /// Exposure stays off unless this exact variable name is set for the process.
    /// </summary>
    public const string ProcessOptInVariable =
        "CALLAVIA_MCP_PRIVATE_LOG_TEXT";
    public const int DefaultPageSize = 8;
    /// <summary>
    /// Page sizes and character budgets have defaults below their hard caps: 8 of 32 entries and 16
    /// KiB of 32 KiB.
    /// </summary>
    public const int MaximumPageSize = 32;
    public const int DefaultMaximumCharacters = 16 * 1024;
    public const int MaximumCharacters = 32 * 1024;
}
