/*
 * Lists the sync states shown in the UI; every alias shares the value of an earlier member, so it
 * adds a name and never a new state.
 */
namespace CallaVia.Studio.Services.ProjectSync.Runtime;

public enum ProjectSyncUiState {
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
    Detached,
    // Names the workspace controller uses for the states above.
    Synchronized = Synced,
    /// <summary>
    /// Both aliases equal LocalPending, so a switch cannot use two of these names as separate case
    /// labels.
    /// </summary>
    UnpushedLocal = LocalPending,
    LocalAheadRemote = LocalPending,
    Publishing = Syncing,
    Paused = RemoteAvailable,
    RecoveryRequired = Error,
    BlockedRecording = PausedLiveOutput,
}
