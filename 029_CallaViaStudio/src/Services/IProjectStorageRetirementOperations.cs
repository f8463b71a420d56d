namespace CallaVia.Studio.Services;

/// <summary>
/// Optional recorder surface for pending storage retirement. Headless tests can
/// provide a stub; the default Studio recorder exposes the same count internally.
/// </summary>
internal interface IProjectStorageRetirementOperations
{
    /// <summary>
    /// Number of storage retirements that have not completed yet; tests may stub it.
    /// </summary>
    int PendingStorageRetirementCount { get; }

    /// <summary>
    /// Retries every pending retirement; stops when the cancellation token fires.
    /// </summary>
    Task RetryStorageRetirementsAsync(CancellationToken cancellationToken);
}
