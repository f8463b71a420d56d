namespace CallaVia.Studio.Services;

/// <summary>
/// Takes one snapshot of the current system metrics.
/// </summary>
internal interface ISystemMetricsSampler
{
    /// <summary>
    /// Each call returns a fresh snapshot; the token cancels sampling.
    /// </summary>
    ValueTask<SystemMetricsSnapshot> SampleAsync(CancellationToken cancellationToken);
}
