/*
 * Sync types used by the view models, along with dispatcher and progress contracts.
 */
namespace CallaVia.Studio.ViewModels.ProjectSync;

public enum CloudSyncConflictChoice { SlotOne, SlotTwo }

public enum CloudSyncRevisionOrigin { Cloud, ThisDevice, OtherCopy }

/// <summary>
/// Has the same eleven members in the same order as ProjectSyncUiState, so a cast between the two
/// maps each state to the one with the same name.
/// </summary>
public enum CloudSyncVisualState {
    Unlinked,
    Checking,
    Synced,
    LocalPending,
    Syncing,
    RemoteAvailable,
    Conflict,
    Offline,
    Error,
    PausedLiveOutput,
    Detached
}

/// <summary>
/// CheckAccess tells whether the caller is on the UI thread; Post queues an action there.
/// </summary>
public interface ICloudSyncUiDispatcher {
    bool CheckAccess();
    void Post(Action action);
}

internal interface IProjectSyncOpenProgressPresenter {
    /// <summary>
    /// Show receives a cancel callback and returns a disposable session whose status can be
    /// updated.
    /// </summary>
    IProjectSyncOpenProgressSession Show(string status, Action cancel);
}

internal interface IProjectSyncOpenProgressSession : IDisposable {
    void SetStatus(string status);
}
