namespace CallaVia.Studio.Services.ProjectSync.Runtime;

/// <summary>
/// Outcome of one single-flight run: the value when it ran, or why it did not (another run was in
/// flight, in BusyState, or runs are suspended).
/// </summary>
internal readonly record struct ProjectSyncSingleFlightResult<T>(
    ProjectSyncSingleFlightStatus Status, T Value, ProjectSyncOperationState BusyState)
{
    internal static ProjectSyncSingleFlightResult<T> Completed(T value) => new(ProjectSyncSingleFlightStatus.Completed, value, default);
    internal static ProjectSyncSingleFlightResult<T> Busy(ProjectSyncOperationState state) => new(ProjectSyncSingleFlightStatus.Busy, default!, state);
    internal static ProjectSyncSingleFlightResult<T> Suspended() => new(ProjectSyncSingleFlightStatus.Suspended, default!, default);
}
