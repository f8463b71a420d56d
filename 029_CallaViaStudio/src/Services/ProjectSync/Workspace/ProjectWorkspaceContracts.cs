/*
 * Declares the contracts the project workspace depends on. They cover committing document
 * mutations against a captured snapshot, watching live output and mutation guards, creating and
 * releasing committed artifacts, and registering saves with a durable outbox. The enums name
 * artifact status, the reasons an artifact is unavailable, live output states and the kinds of
 * block that can stop a mutation.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// Available is the zero value, so a default status reads as Available.
/// </summary>
public enum CommittedProjectArtifactStatus { Available, DurablyOwned, Unavailable }

/// <summary>
/// None is the zero value, which pairs with a status that needs no reason.
/// </summary>
public enum CommittedProjectArtifactUnavailableReason { None, FactoryNotConfigured, FactoryFailed }

public interface ICommittedProjectArtifactFactory {
    CommittedProjectArtifact Create(CommittedProjectArtifactRequest request);
    /// <summary>
    /// Release takes back an artifact that Create returned.
    /// </summary>
    void Release(CommittedProjectArtifact artifact);
}

internal interface IProjectDocumentMutationCommitter {
    /// <summary>
    /// The caller passes the snapshot it expects together with the change to apply. The bool
    /// reports whether the commit went through.
    /// </summary>
    bool TryCommit(ProjectDocumentMutationSnapshot expected, Action apply);
}

public interface IProjectDocumentMutationStateSource {
    ProjectDocumentMutationSnapshot CaptureProjectMutationState();
}

public interface IProjectLiveOutputStateSource {
    IReadOnlyList<ProjectLiveOutputSnapshot> Capture();
    /// <summary>
    /// Returns a lease object, so whoever acquires it must also end it.
    /// </summary>
    ProjectLiveOutputMutationLease TryAcquireMutationLease();
    event EventHandler<ProjectLiveOutputTransitionEventArgs>? Transitioned;
}

public interface IProjectMutationGuard {
    ProjectMutationSnapshot Capture();
    ProjectMutationLeaseAttempt TryAcquire();
}

/// <summary>
/// All three methods work on the same capture. CaptureAsync produces it, RegisterAsync receives it
/// with the artifact and committed content version, and ReconcileAsync receives the same values
/// plus the exception from the failed registration.
/// </summary>
internal interface IProjectSyncDurableSaveOutbox {
    ValueTask<ProjectSyncDurableSaveCapture> CaptureAsync(string canonicalPath, CancellationToken cancellationToken);
    Task RegisterAsync(ProjectSyncDurableSaveCapture capture, CommittedProjectArtifact artifact, long committedContentVersion, CancellationToken cancellationToken);
    Task ReconcileAsync(ProjectSyncDurableSaveCapture capture, CommittedProjectArtifact artifact, long committedContentVersion, Exception registrationFailure, CancellationToken cancellationToken);
}

internal enum ProjectLiveOutputKind { Recording, Streaming, Projection }

/// <summary>
/// Idle is another name for Inactive, the zero value, so a default state reads as Inactive.
/// </summary>
public enum ProjectLiveOutputState { Inactive, Starting, Active, Stopping, Faulted, Idle = Inactive }

public enum ProjectMutationBlockKind { Dirty, Saving, Loading, Closing, LiveOutput, MutationLeaseHeld }

public enum ProjectSaveKind { Save, SaveAs }

/// <summary>
/// Handlers return ValueTask so the caller can await them. When several handlers are subscribed, a
/// plain invoke returns only the last handler's ValueTask.
/// </summary>
public delegate ValueTask ProjectSavedEventHandler(object sender, ProjectSavedEventArgs args);

public enum ProjectSavedLinkDisposition { ExistingPath, IndependentCopy, NewlyLinked }
