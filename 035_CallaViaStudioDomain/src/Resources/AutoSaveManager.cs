/*
 * Writes a snapshot of a project to autosave.json in a per-presentation temp folder and can read
 * it back as a project. Before saving it can consult an optional write admission: if one is
 * configured and refuses entry, the save fails. Once admitted, the admission's ended token cancels
 * the save along with the caller's token. A save is skipped when the same project instance,
 * presentation id and content version were last saved successfully and the file still exists. The
 * file is written to a .tmp sibling and moved into place, and deletion and age-based cleanup go
 * through TempFolderManager.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Domain.Resources;

public class AutoSaveManager : IAutoSaveManager
{
    private readonly TempFolderManager _tempFolderManager;
    private readonly ProjectSerializer _serializer;
    private readonly IPresentationWriteAdmission? _writeAdmission;
    /// <summary>
    /// -1 means nothing saved yet; read and written through Interlocked.
    /// </summary>
    private long _lastSavedContentVersion = -1;
    /// <summary>
    /// Held weakly so the manager does not keep a project alive; once collected, IsUpToDate reports
    /// false and the next save writes again.
    /// </summary>
    private WeakReference<Project.Project?>? _lastSavedProject;
    private string? _lastSavedPresentationId;

    public bool IsAutoSaveEnabled { get; set; } = true;

    public TimeSpan AutoSaveInterval { get; set; } = TimeSpan.FromMinutes(2);

    public AutoSaveManager(
        TempFolderManager? tempFolderManager = null,
        ProjectSerializer? serializer = null,
        IPresentationWriteAdmission? writeAdmission = null)
    {
        _tempFolderManager = tempFolderManager ?? new TempFolderManager();
        _writeAdmission = writeAdmission;
        _serializer = serializer ?? new ProjectSerializer();
    }

    public async Task<AutoSaveResult> AutoSaveAsync(
        Project.Project project,
        string presentationId,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        ProjectDto snapshot;
        cancellationToken.ThrowIfCancellationRequested();

        CancellationToken endedToken = default;
        // With no admission configured, endedToken stays default and never cancels; the admission
        // is disposed when the method returns, after the background write has finished.
        using var admission = _writeAdmission?.TryEnter(out endedToken);
        if (_writeAdmission is not null && admission is null)
        {
            return AutoSaveResult.Failure("Presentation saving is paused while an output is active.");
        }

        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            endedToken);
        // From here every cancellation check sees both the caller's token and the admission
        // ending.
        cancellationToken = linkedCancellation.Token;

        if (!IsAutoSaveEnabled)
            return AutoSaveResult.Failure("AutoSave is disabled");

        if (project == null)
            return AutoSaveResult.Failure("Project cannot be null");

        if (string.IsNullOrWhiteSpace(presentationId))
            return AutoSaveResult.Failure("Project ID cannot be empty");

        // The version is read before the snapshot is taken. If the project changes during capture,
        // the recorded version is older than the content, so the next call saves again.
        var snapshotVersion = project.ContentVersion;
        if (!force && IsUpToDate(project, presentationId, snapshotVersion, out var upToDateFilePath, out var upToDateFileSize))
            return AutoSaveResult.Unchanged(upToDateFilePath, upToDateFileSize);

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The snapshot is taken on the calling thread before Task.Run; only the captured DTO
            // reaches the background work.
            snapshot = _serializer.CaptureSnapshotWithCancellation(project, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            var (filePath, fileSize) = await Task.Run(async () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var tempFolderPath = await _tempFolderManager.GetOrCreateTempFolderAsync(presentationId).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                var autoSaveFilePath = Path.Combine(tempFolderPath, "autosave.json");
                // Writing to a .tmp file means an existing autosave.json is replaced only by a
                // complete, flushed file.
                var temporaryFilePath = autoSaveFilePath + ".tmp";

                try
                {
                    await using (var destination = new FileStream(
                                     temporaryFilePath,
                                     FileMode.Create,
                                     FileAccess.Write,
                                     FileShare.None,
                                     bufferSize: 64 * 1024,
                                     useAsync: true))
                    {
                        await _serializer.SerializeSnapshotToStreamAsync(snapshot, destination, cancellationToken).ConfigureAwait(false);
                        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // Size is read from the temp file before the move; the move keeps the file, so
                    // it matches the final file.
                    var size = new FileInfo(temporaryFilePath).Length;
                    File.Move(temporaryFilePath, autoSaveFilePath, overwrite: true);
                    return (autoSaveFilePath, size);
                }
                catch
                {
                    // Any failure, including cancellation, removes the partial temp file; delete
                    // errors are swallowed so the original exception propagates.
                    try { File.Delete(temporaryFilePath); } catch (Exception) { /* ignore */ }
                    throw;
                }
            }, cancellationToken).ConfigureAwait(false);

            // The last-save record is updated only after a successful write, forced or not; a
            // failure leaves the previous record in place.
            if (_lastSavedProject == null)
            {
                _lastSavedProject = new WeakReference<Project.Project?>(project);
            }
            else
            {
                _lastSavedProject.SetTarget(project);
            }

            _lastSavedPresentationId = presentationId;
            Interlocked.Exchange(ref _lastSavedContentVersion, snapshotVersion);

            return AutoSaveResult.Success(filePath, fileSize);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming a Failure result.
            throw;
        }
        catch (Exception ex)
        {
            return AutoSaveResult.Failure($"AutoSave failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// All four checks must match and the file must still exist; on any mismatch the out values
    /// stay empty and 0.
    /// </summary>
    private bool IsUpToDate(Project.Project project, string presentationId, long version, out string filePath, out long fileSize)
    {
        filePath = string.Empty;
        fileSize = 0;

        if (_lastSavedProject == null)
            return false;

        if (!_lastSavedProject.TryGetTarget(out var savedProject) || !ReferenceEquals(savedProject, project))
            return false;

        if (!string.Equals(_lastSavedPresentationId, presentationId, StringComparison.Ordinal))
            return false;

        if (Interlocked.Read(ref _lastSavedContentVersion) != version)
            return false;

        var autoSaveInfo = GetAutoSaveInfo(presentationId);
        if (autoSaveInfo == null || !autoSaveInfo.Exists)
            return false;

        {
            filePath = autoSaveInfo.FilePath;
            fileSize = autoSaveInfo.FileSize;
            return true;
        }
    }

    public async Task<Project.Project?> LoadAutoSaveAsync(
        string presentationId,
        IElementFactory? elementFactory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var tempFolderPath = _tempFolderManager.GetTempFolderPath(presentationId);
        var autoSaveFilePath = Path.Combine(tempFolderPath, "autosave.json");

        string json;
        try
        {
            json = await File.ReadAllTextAsync(autoSaveFilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            // A missing file or folder means there is no autosave and yields null; other read
            // errors and any deserialization error propagate.
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception)
        {
            throw;
        }
        var dto = _serializer.DeserializeFromJson(json);
        cancellationToken.ThrowIfCancellationRequested();
        var deserializer = new ProjectDeserializer(elementFactory);
        return deserializer.CreatePresentation(dto);
    }

    /// <summary>
    /// Returns null when there is no folder path, no file, or reading file details throws. Any
    /// result returned has Exists set and carries the UTC last-write time.
    /// </summary>
    public AutoSaveInfo? GetAutoSaveInfo(string presentationId)
    {
        var tempFolderPath = _tempFolderManager.GetTempFolderPath(presentationId);
        if (tempFolderPath == null)
            return null;

        var autoSaveFilePath = Path.Combine(tempFolderPath, "autosave.json");
        if (!File.Exists(autoSaveFilePath))
            return null;

        try
        {
            var fileInfo = new FileInfo(autoSaveFilePath);
            return new AutoSaveInfo
            {
                PresentationId = presentationId,
                FilePath = autoSaveFilePath,
                FileSize = fileInfo.Length,
                LastSaveTime = fileInfo.LastWriteTimeUtc,
                Exists = true
            };
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> DeleteAutoSaveAsync(string presentationId)
    {
        return await _tempFolderManager.CleanupTempFolderAsync(presentationId);
    }

    public async Task<int> CleanupOldAutoSavesAsync(TimeSpan maxAge)
    {
        return await _tempFolderManager.CleanupOldTempFoldersAsync(maxAge);
    }
}
