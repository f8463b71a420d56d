namespace CallaVia.Studio.Services;

/// <summary>
/// Captures the state that an active recording failure must restore, independently
/// of the target project which has been intentionally quarantined.
/// </summary>
internal interface IProjectRollbackSnapshotFactory
{
    /// <summary>
    /// Returns a Project to restore from after an active recording failure, kept apart from the
    /// quarantined target project.
    /// </summary>
    CallaVia.Studio.Domain.Project.Project CreateRollbackSnapshot(
        CallaVia.Studio.Domain.Project.Project project);
}
