namespace CallaVia.Studio.Domain.Serialization;

/// <summary>Domain port used while reading one durable snapshot.</summary>
public interface IProjectSnapshotProtector
{
    /// <summary>Returns a protected copy of a known current snapshot.</summary>
    ProjectDto ProtectSnapshot(ProjectDto snapshot);
}
