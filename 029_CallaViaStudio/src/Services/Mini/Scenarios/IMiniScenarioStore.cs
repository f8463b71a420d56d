/*
 * Declares the seams of the Mini scenario store. They are a publisher that reads attributes, moves
 * a new file into place or replaces one, an observer told when staging is validated, and a
 * workspace cleaner. Save modes, outcomes and store error codes are declared here too.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using CallaVia.Studio.Domain.Mini.Scenarios;

namespace CallaVia.Studio.Services.Mini.Scenarios;

internal interface IMiniScenarioAtomicPublisher
{
    bool TryGetAttributes(string path, out FileAttributes attributes);
    void MoveCreateNew(string sourcePath, string targetPath);
    void Replace(string sourcePath, string targetPath);
}

internal interface IMiniScenarioAtomicWriteObserver
{
    void OnStagingValidated();
}

internal interface IMiniScenarioWorkspaceCleaner
{
    void Delete(string workspaceRoot);
}

/// <summary>
/// A save either creates a new file, replaces an existing one, or upserts an autosave the store
/// owns.
/// </summary>
internal enum MiniScenarioSaveMode
{
    CreateNew,
    ReplaceExisting,
    UpsertOwnedAutosave,
}

internal enum MiniScenarioSaveOutcome
{
    Saved,
    Unchanged,
}

internal enum MiniScenarioStoreErrorCode
{
    NoDraft,
    InvalidTarget,
    TargetExists,
    TargetMissing,
    SourceNotFound,
    ResourceChanged,
    ResourceMetadataConflict,
    WorkspaceFailure,
    PublishFailed,
    PublishConflict,
    StoreDisposing,
}
