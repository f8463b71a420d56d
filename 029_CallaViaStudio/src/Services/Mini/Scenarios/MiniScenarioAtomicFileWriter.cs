/*
 * Writes a scenario document to disk so that the target is only ever changed by moving or
 * replacing a file that has already been fully written, flushed and validated. WriteAsync first
 * checks the target against the save mode. It then reserves a uniquely named hidden staging file
 * in the target's directory, streams the document and its resources into it, and forces it to
 * storage. Next it reopens the file to validate the stored bytes, and finally hands it to a
 * publisher that moves or replaces it into place. The publisher can be swapped and defaults to a
 * file-system singleton. An optional observer is told when staging validation succeeds. The
 * staging file is deleted if anything fails before publication. The file also defines where
 * autosave targets live.
 */
using AggregateException = System.AggregateException;
using ArgumentException = System.ArgumentException;
using ArgumentNullException = System.ArgumentNullException;
using ArgumentOutOfRangeException = System.ArgumentOutOfRangeException;
using CancellationToken = System.Threading.CancellationToken;
using Directory = System.IO.Directory;
using DirectoryNotFoundException = System.IO.DirectoryNotFoundException;
using Enum = System.Enum;
using Exception = System.Exception;
using ExceptionDispatchInfo = System.Runtime.ExceptionServices.ExceptionDispatchInfo;
using File = System.IO.File;
using FileAccess = System.IO.FileAccess;
using FileAttributes = System.IO.FileAttributes;
using FileNotFoundException = System.IO.FileNotFoundException;
using FileShare = System.IO.FileShare;
using FileStream = System.IO.FileStream;
using FileStreamOptions = System.IO.FileStreamOptions;
using FileOptions = System.IO.FileOptions;
using Guid = System.Guid;
using IOException = System.IO.IOException;
using InvalidOperationException = System.InvalidOperationException;
using OperatingSystem = System.OperatingSystem;
using Path = System.IO.Path;
using UnauthorizedAccessException = System.UnauthorizedAccessException;
using UnixFileMode = System.IO.UnixFileMode;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

namespace CallaVia.Studio.Services.Mini.Scenarios;

internal static class MiniScenarioAtomicFileWriter
{
    /// <summary>
    /// Shared by the staging writer and the validation re-read.
    /// </summary>
    private const int BufferSize = 64 * 1024;
    /// <summary>
    /// Each attempt uses a fresh GUID, so the only way to reach this bound is 32 name collisions in
    /// a row.
    /// </summary>
    private const int MaximumOwnedNameAttempts = 32;

    /// <summary>
    /// Order matters: argument and target checks come first, then staging, serialization, a durable
    /// flush, validation of the stored file, a final cancellation check and publication.
    /// Cancellation is not checked once Publish starts. Target problems, staging reservation errors
    /// and publish errors surface as MiniScenarioStoreException with distinct codes.
    /// </summary>
    internal static async Task WriteAsync(
        string targetPath,
        MiniScenarioSaveMode mode,
        ScenarioDocument document,
        MiniScenarioResourceLease resources,
        CancellationToken cancellationToken = default,
        IMiniScenarioAtomicPublisher? publisher = null,
        IMiniScenarioAtomicWriteObserver? observer = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(resources);
        // Rejects integers cast to the enum that match no declared member, for example
        // (MiniScenarioSaveMode)99.
        if (!Enum.IsDefined(mode))
        {
            throw new ArgumentOutOfRangeException(
                nameof(mode),
                mode,
                "Save mode is not defined.");
        }

        publisher ??= MiniScenarioFileAtomicPublisher.Instance;

        cancellationToken.ThrowIfCancellationRequested();

        // Resolving to a full path first means a bare name such as "a.vlss" gets the current
        // directory as its parent. GetDirectoryName is then null only for a root path.
        string target = Path.GetFullPath(targetPath);
        string directory = Path.GetDirectoryName(target) ??
            throw new ArgumentException(
                "Target path must have a parent directory.",
                nameof(targetPath));
        if (!Directory.Exists(directory))
        {
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.InvalidTarget,
                "Target directory does not exist.");
        }
        // This early check fails fast before any bytes are staged. Publish checks again because
        // the target can change while the document is being written.
        ValidateTarget(mode, target, publisher);

        string? stagingPath = null;
        FileStream? stagingStream = null;
        // True only while this call has created the staging file and not yet published it. The
        // finally block deletes the file only in that state.
        bool ownsStaging = false;
        // Records the in-flight exception so that a later dispose failure cannot replace it.
        Exception? primaryFailure = null;
        try
        {
            (stagingPath, stagingStream) = CreateOwnedStaging(
                directory,
                Path.GetFileName(target));
            ownsStaging = true;

            await VlScenarioWriter.WriteAsync(
                stagingStream,
                document,
                resources,
                cancellationToken).ConfigureAwait(false);
            // FlushAsync pushes buffered bytes to the OS. Flush(flushToDisk: true) then asks the
            // OS to commit them to storage before the file is validated and published.
            await stagingStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            stagingStream.Flush(flushToDisk: true);
            // The stream was opened with FileShare.None, so it must be closed before
            // ValidateStagingAsync can reopen the file. Nulling it stops the finally block from
            // disposing it again.
            await stagingStream.DisposeAsync().ConfigureAwait(false);
            stagingStream = null;

            await ValidateStagingAsync(stagingPath, cancellationToken)
                .ConfigureAwait(false);
            // The observer is called after validation and before the last cancellation check, so a
            // cancellation after this point still stops publication.
            observer?.OnStagingValidated();
            cancellationToken.ThrowIfCancellationRequested();
            Publish(stagingPath, target, mode, publisher);
            // Once published, the staging name no longer refers to a file this call owns, so
            // cleanup must not delete anything.
            ownsStaging = false;
            stagingPath = null;
        }
        catch (Exception exception)
        {
            primaryFailure = exception;
            throw;
        }
        finally
        {
            // Disposal runs first, and deletion runs in an inner finally so the staging file is
            // removed even if disposal throws. A dispose failure is rethrown only when no primary
            // failure is already propagating.
            Exception? disposeFailure = null;
            try
            {
                if (stagingStream is not null)
                {
                    await stagingStream.DisposeAsync().ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                disposeFailure = exception;
            }
            finally
            {
                // Passing null when ownership has been given up makes the delete a no-op.
                DeleteOwnedStaging(ownsStaging ? stagingPath : null);
            }

            if (disposeFailure is not null && primaryFailure is null)
            {
                // Rethrows the dispose failure while keeping its original stack trace.
                ExceptionDispatchInfo.Capture(disposeFailure).Throw();
            }
        }
    }

    /// <summary>
    /// Every mode rejects an existing target that is a directory or reparse point. CreateNew
    /// requires the target to be absent and ReplaceExisting requires it to be present.
    /// UpsertOwnedAutosave accepts either state.
    /// </summary>
    private static void ValidateTarget(
        MiniScenarioSaveMode mode,
        string target,
        IMiniScenarioAtomicPublisher publisher)
    {
        bool exists = publisher.TryGetAttributes(target, out FileAttributes attributes);
        if (exists)
        {
            EnsureRegularTarget(attributes);
        }

        if (mode == MiniScenarioSaveMode.CreateNew && exists)
        {
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.TargetExists,
                "Create-new target already exists.");
        }
        if (mode == MiniScenarioSaveMode.ReplaceExisting && !exists)
        {
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.TargetMissing,
                "Replace target does not exist.");
        }
    }

    /// <summary>
    /// Reads the file back from disk, so the contract check covers the bytes as stored rather than
    /// the in-memory document. A validation failure propagates while the staging file is still
    /// owned, so the file is deleted.
    /// </summary>
    private static async Task ValidateStagingAsync(
        string stagingPath,
        CancellationToken cancellationToken)
    {
        await using var input = new FileStream(
            stagingPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        await VlScenarioContractValidator
            .ValidateAsync(input, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Re-checks the target immediately before moving, because it may have changed since
    /// ValidateTarget. Store exceptions pass through unchanged. An IOException is reclassified by
    /// querying the target again: CreateNew with the target now present becomes TargetExists,
    /// ReplaceExisting with the target now gone becomes TargetMissing, and anything else becomes
    /// PublishFailed.
    /// </summary>
    private static void Publish(
        string stagingPath,
        string target,
        MiniScenarioSaveMode mode,
        IMiniScenarioAtomicPublisher publisher)
    {
        try
        {
            switch (mode)
            {
                case MiniScenarioSaveMode.CreateNew:
                    if (publisher.TryGetAttributes(target, out FileAttributes existingAttributes))
                    {
                        EnsureRegularTarget(existingAttributes);
                        throw new MiniScenarioStoreException(
                            MiniScenarioStoreErrorCode.TargetExists,
                            "Create-new target appeared before publication.");
                    }
                    publisher.MoveCreateNew(stagingPath, target);
                    break;
                case MiniScenarioSaveMode.ReplaceExisting:
                    if (!publisher.TryGetAttributes(target, out FileAttributes replaceAttributes))
                    {
                        throw new MiniScenarioStoreException(
                            MiniScenarioStoreErrorCode.TargetMissing,
                            "Replace target disappeared before publication.");
                    }
                    EnsureRegularTarget(replaceAttributes);
                    publisher.Replace(stagingPath, target);
                    break;
                case MiniScenarioSaveMode.UpsertOwnedAutosave:
                    PublishAutosave(stagingPath, target, publisher);
                    break;
                default:
                    throw new InvalidOperationException("Save mode is not supported.");
            }
        }
        catch (MiniScenarioStoreException)
        {
            throw;
        }
        catch (IOException exception) when (mode == MiniScenarioSaveMode.CreateNew &&
            publisher.TryGetAttributes(target, out _))
        {
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.TargetExists,
                "Create-new target appeared before publication.",
                exception);
        }
        catch (IOException exception)
            when (mode == MiniScenarioSaveMode.ReplaceExisting &&
                !publisher.TryGetAttributes(target, out _))
        {
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.TargetMissing,
                "Replace target disappeared during publication.",
                exception);
        }
        catch (IOException exception)
        {
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.PublishFailed,
                "Scenario file could not be published.",
                exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.PublishFailed,
                "Scenario file could not be published.",
                exception);
        }
    }

    /// <summary>
    /// Chooses replace or create from the target's current existence. If that attempt throws an
    /// IOException and the existence has flipped, it retries once with the new state. Example: the
    /// target is absent, so MoveCreateNew is used; another process creates the target and the move
    /// fails; the retry then uses Replace. If the existence has not changed, the original
    /// IOException is rethrown and Publish wraps it as PublishFailed.
    /// </summary>
    private static void PublishAutosave(
        string stagingPath,
        string target,
        IMiniScenarioAtomicPublisher publisher)
    {
        bool initialExists = publisher.TryGetAttributes(
            target,
            out FileAttributes initialAttributes);
        if (initialExists)
        {
            EnsureRegularTarget(initialAttributes);
        }
        try
        {
            PublishAutosaveAttempt(stagingPath, target, initialExists, publisher);
        }
        catch (IOException firstFailure)
        {
            bool currentExists = publisher.TryGetAttributes(
                target,
                out FileAttributes currentAttributes);
            if (currentExists == initialExists)
            {
                throw;
            }
            if (currentExists)
            {
                EnsureRegularTarget(currentAttributes);
            }
            try
            {
                PublishAutosaveAttempt(
                    stagingPath,
                    target,
                    currentExists,
                    publisher);
            }
            catch (IOException secondFailure)
            {
                // Both failures are kept together so the conflict can be diagnosed.
                throw new MiniScenarioStoreException(
                    MiniScenarioStoreErrorCode.PublishConflict,
                    "Autosave target changed during publication.",
                    new AggregateException(firstFailure, secondFailure));
            }
        }
    }

    private static void PublishAutosaveAttempt(
        string stagingPath,
        string target,
        bool targetExists,
        IMiniScenarioAtomicPublisher publisher)
    {
        if (targetExists)
        {
            publisher.Replace(stagingPath, target);
            return;
        }

        publisher.MoveCreateNew(stagingPath, target);
    }

    /// <summary>
    /// Any attribute set containing Directory or ReparsePoint is rejected. For example, Normal
    /// passes, while Directory|Hidden throws InvalidTarget.
    /// </summary>
    private static void EnsureRegularTarget(FileAttributes attributes)
    {
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.InvalidTarget,
                "Target must be a regular file and not a reparse point.");
        }
    }

    /// <summary>
    /// Staging names take the form ".&lt;target name&gt;.&lt;32 hex digits&gt;.tmp" in the target's
    /// directory. CreateNew refuses existing names, so an IOException while the path exists counts
    /// as a collision and is retried with a new GUID. Any other IO or access error becomes
    /// WorkspaceFailure immediately, as does running out of attempts.
    /// </summary>
    private static (string Path, FileStream Stream) CreateOwnedStaging(
        string directory,
        string targetFileName)
    {
        for (int attempt = 0; attempt < MaximumOwnedNameAttempts; attempt++)
        {
            string path = Path.Combine(
                directory,
                $".{targetFileName}.{Guid.NewGuid():N}.tmp");
            try
            {
                FileStream stream = CreateStagingStream(path);
                return (path, stream);
            }
            catch (IOException) when (File.Exists(path))
            {
                continue;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                throw new MiniScenarioStoreException(
                    MiniScenarioStoreErrorCode.WorkspaceFailure,
                    "Owned staging file could not be reserved.",
                    exception);
            }
        }

        throw new MiniScenarioStoreException(
            MiniScenarioStoreErrorCode.WorkspaceFailure,
            "Owned staging file could not be reserved.");
    }

    /// <summary>
    /// On Linux, macOS and FreeBSD the file is created with owner read/write only, so other users
    /// cannot read staged content before publication. WriteThrough asks the OS to send writes
    /// through its caches on every platform.
    /// </summary>
    private static FileStream CreateStagingStream(string path)
    {
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD())
        {
            return new FileStream(
                path,
                new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    BufferSize = BufferSize,
                    Options = FileOptions.WriteThrough | FileOptions.Asynchronous,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
        }

        return new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
    }

    /// <summary>
    /// Deletion errors are swallowed so that cleanup never masks the outcome of the write. In that
    /// case a hidden .tmp file can remain in the directory.
    /// </summary>
    private static void DeleteOwnedStaging(string? stagingPath)
    {
        if (stagingPath is null)
        {
            return;
        }

        try
        {
            File.Delete(stagingPath);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// Default publisher, backed directly by System.IO.
/// </summary>
internal sealed class MiniScenarioFileAtomicPublisher : IMiniScenarioAtomicPublisher
{
    internal static MiniScenarioFileAtomicPublisher Instance { get; } = new();

    private MiniScenarioFileAtomicPublisher()
    {
    }

    /// <summary>
    /// A missing file or missing parent directory yields false with FileAttributes.None. Any other
    /// error, such as denied access, propagates to the caller.
    /// </summary>
    public bool TryGetAttributes(string path, out FileAttributes attributes)
    {
        try
        {
            attributes = File.GetAttributes(path);
            return true;
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or DirectoryNotFoundException)
        {
            attributes = FileAttributes.None;
            return false;
        }
    }

    /// <summary>
    /// With overwrite false, the move throws an IOException when the target exists, which Publish
    /// turns into TargetExists.
    /// </summary>
    public void MoveCreateNew(string sourcePath, string targetPath) =>
        File.Move(sourcePath, targetPath, overwrite: false);

    /// <summary>
    /// The staging file was created with mode 0600. Copying the target's Unix mode onto it first
    /// keeps the target's permissions after File.Replace swaps the staging file in. No backup file
    /// is kept.
    /// </summary>
    public void Replace(string sourcePath, string targetPath)
    {
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD())
        {
            UnixFileMode mode = File.GetUnixFileMode(targetPath);
            File.SetUnixFileMode(sourcePath, mode);
        }
        File.Replace(sourcePath, targetPath, destinationBackupFileName: null);
    }
}

internal sealed class MiniScenarioAutosaveOptions
{
    internal MiniScenarioAutosaveOptions(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        // The root is resolved once, so every target path is absolute whatever the current
        // directory later becomes.
        RootPath = Path.GetFullPath(rootPath);
    }

    internal string RootPath { get; }

    /// <summary>
    /// Uses the hyphenated "D" format, producing "&lt;root&gt;/&lt;36-character
    /// guid&gt;.autosave.vlss". The empty GUID is rejected so that scenarios without an identity
    /// never share one autosave file.
    /// </summary>
    internal string GetTargetPath(Guid scenarioId)
    {
        if (scenarioId == Guid.Empty)
        {
            throw new ArgumentException(
                "Scenario identifier must not be empty.",
                nameof(scenarioId));
        }

        return Path.Combine(RootPath, $"{scenarioId:D}.autosave.vlss");
    }
}
