/*
 * Exports a project as a .jpres archive without letting the background work touch the live object
 * graph. ExportAsync serializes the project into a snapshot on the calling thread and hands only
 * that snapshot to a worker task. ExportSnapshotAsync rebuilds a detached project from it, maps
 * the scenes through PptxExportService with native 3D model elements filtered out, then lets
 * JpresNativeModelProjection add those models to the mapped data. The archive is written by
 * JpresAtomicFileWriter into a private temporary file beside the destination. That file is
 * flushed, closed and validated before it replaces or becomes the destination. The result carries
 * the output path, the warning count and a copy of the diagnostics.
 */
using System.IO.Compression;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Services.DocumentImport.Parsing;
using CallaVia.Studio.Serialization;
using CallaVia.Studio.UI.Serialization;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>
/// Counts reserved bytes against a fixed ceiling; a failed Reserve throws IOException and leaves
/// the running total unchanged.
/// </summary>
internal sealed class ImportResourceBudget(long maximumBytes)
{
    private long _used;

    internal void Reserve(long bytes)
    {
        // Comparing against the remaining room instead of computing _used + bytes cannot overflow.
        // With a maximum of 100 and 60 used, Reserve(40) succeeds, Reserve(50) throws because 50 >
        // 40, and a negative request always throws.
        if (bytes < 0 || bytes > maximumBytes - _used)
            throw new IOException("Document resources exceed the import size limit.");

        _used += bytes;
    }

    internal long Used => _used;

    internal void ResetAfterRollback() => _used = 0;
}

internal static class JpresAtomicFileWriter
{
    /// <summary>
    /// Caps how many random staging names are tried before the export gives up.
    /// </summary>
    private const int MaximumOwnedNameAttempts = 32;

    internal static async Task WriteAsync(
        string destinationPath,
        Func<Stream, CancellationToken, Task> write,
        Action<string> validate,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(validate);

        // The path is made absolute first, so the directory is never derived from a bare file
        // name. A null directory, as for a root path, is rejected.
        string destination = Path.GetFullPath(destinationPath);
        string directory = Path.GetDirectoryName(destination)
            ?? throw new ArgumentException("Путь экспорта должен содержать родительский каталог.", nameof(destinationPath));
        // The staging file lives in the destination's own directory, so the final Replace or Move
        // stays on the same volume.
        Directory.CreateDirectory(directory);
        string? stagingPath = null;
        FileStream? stagingStream = null;
        bool ownsStaging = false;
        try
        {
            (stagingPath, stagingStream) = CreateOwnedStaging(
                directory, Path.GetFileName(destination));
            // Set only after this call has created the file, so cleanup never deletes a file it
            // did not create.
            ownsStaging = true;
            await write(stagingStream, ct).ConfigureAwait(false);
            // The stream is flushed to disk and closed before validation and the swap, because
            // both need the finished file. Clearing the variable keeps finally from disposing it
            // twice.
            stagingStream.Flush(flushToDisk: true);
            await stagingStream.DisposeAsync().ConfigureAwait(false);
            stagingStream = null;
            // A cancellation that arrives during the write stops the export here, before the
            // destination is touched.
            ct.ThrowIfCancellationRequested();
            validate(stagingPath);

            // Replace is used when a destination already exists, and Move without overwrite when
            // it does not. If a file appears between the check and the Move, the Move throws and
            // finally removes the staging file.
            if (File.Exists(destination))
                File.Replace(stagingPath, destination, destinationBackupFileName: null);
            else
                File.Move(stagingPath, destination, overwrite: false);

            // The staging name no longer exists after the swap, so ownership is dropped to stop
            // finally from deleting anything.
            ownsStaging = false;
            stagingPath = null;
        }
        finally
        {
            if (stagingStream is not null) await stagingStream.DisposeAsync().ConfigureAwait(false);
            // On any failure, this deletes the staging file, but only if this call owns it.
            DeleteOwnedStaging(ownsStaging ? stagingPath : null);
        }
    }

    private static (string Path, FileStream Stream) CreateOwnedStaging(
        string directory,
        string destinationFileName)
    {
        for (int attempt = 0; attempt < MaximumOwnedNameAttempts; attempt++)
        {
            string stagingPath = Path.Combine(
                directory,
                $".{destinationFileName}.{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew fails instead of opening a file that already exists, and
                // FileShare.None keeps other processes out while the archive is written.
                var stagingStream = new FileStream(
                    stagingPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 64 * 1024,
                    FileOptions.Asynchronous | FileOptions.WriteThrough);
                return (stagingPath, stagingStream);
            }
            catch (IOException) when (File.Exists(stagingPath))
            {
                // The new name already belonged to an unrelated concurrent file.
                // Generate another version-4 Guid; never mutate or delete that file.
            }
        }

        // Reached only after every attempt collided with an existing file; other IOExceptions
        // propagate from the first attempt.
        throw new IOException("Не удалось зарезервировать временный файл экспорта.");
    }

    private static void DeleteOwnedStaging(string? stagingPath)
    {
        if (stagingPath is null) return;
        try
        {
            File.Delete(stagingPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Cleanup must not mask the exception that already ended the export.
        }
    }
}

public sealed record JpresExportResult(string OutputPath, int WarningCount)
{
    public IReadOnlyList<DocumentImportDiagnostic> Diagnostics { get; init; } = [];
}

internal sealed record JpresExportSnapshot(
    ProjectDto Project,
    string ResourceBasePath,
    SceneTransitionSettings DefaultTransition);

public sealed class JpresExportService
{
    public Task<JpresExportResult> ExportAsync(
        Project project,
        string outputPath,
        CancellationToken ct = default,
        IProgress<(int current, int total)>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        // Take the ownership snapshot on the caller's (UI) thread. Every
        // SceneElement is mutable and owned by an AvaloniaObject, so the worker
        // must never touch the live graph even briefly after this method returns.
        JpresExportSnapshot snapshot = CaptureSnapshot(project);
        // If ct is already cancelled, Task.Run returns a cancelled task without running the
        // export.
        return Task.Run(() => ExportSnapshotAsync(snapshot, outputPath, ct, progress), ct);
    }

    internal static JpresExportSnapshot CaptureSnapshot(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var serializer = new ProjectSerializer(new UIElementSerializer(), true, (IProjectSnapshotProtector?)null);
        ProjectDto projectSnapshot = serializer.CaptureSnapshot(project);

        return new JpresExportSnapshot(
            projectSnapshot,
            project.ResourceBasePath,
            new SceneTransitionSettings(
                project.TransitionType,
                project.TransitionDurationMs,
                project.TransitionEasing,
                project.TransitionDirection));
    }

    internal static async Task<JpresExportResult> ExportSnapshotAsync(
        JpresExportSnapshot snapshot,
        string outputPath,
        CancellationToken ct,
        IProgress<(int current, int total)>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        // Builds a fresh project from the DTO, so the worker owns every object it reads.
        var detachedProject = new ProjectDeserializer(new UIElementFactory()).CreatePresentation(snapshot.Project);
        // A null base path becomes empty before it is passed to the mapper.
        detachedProject.ResourceBasePath = snapshot.ResourceBasePath ?? string.Empty;
        detachedProject.TransitionType = snapshot.DefaultTransition.Type;
        detachedProject.TransitionDurationMs = snapshot.DefaultTransition.DurationMs;
        detachedProject.TransitionEasing = snapshot.DefaultTransition.Easing;
        detachedProject.TransitionDirection = snapshot.DefaultTransition.Direction;

        var diagnostics = new DocumentImportDiagnostics(new DiagnosticsImportLog());

        var pptx = new PptxExportService();
        // The predicate leaves out elements with NativeModel3DProperties. The Append call below
        // then adds those models to the effective data.
        var (presentation, effective, resources) = pptx.MapToEditorModel(
            detachedProject.Scenes,
            detachedProject.Title,
            diagnostics,
            detachedProject.ResourceBasePath,
            true,
            false,
            false,
            ct,
            false,
            false,
            progress,
            1d,
            element => element.Properties is not NativeModel3DProperties);

        JpresNativeModelProjection.Append(detachedProject, effective);

        presentation.TeleprompterText = detachedProject.TeleprompterText;

        var jpresBuilder = new JpresExportBuilder();
        // The builder writes into the staging stream, and ValidateArchive checks the staging path
        // before the destination is replaced.
        await JpresAtomicFileWriter.WriteAsync(
            outputPath,
            (stream, cancellationToken) => jpresBuilder.WriteAsync(
                stream,
                detachedProject,
                presentation,
                effective,
                resources,
                diagnostics,
                cancellationToken),
            JpresExportBuilder.ValidateArchive,
            ct).ConfigureAwait(false);
        // Logged only after the file is in place, so a failed export never reports completion.
        diagnostics.LogInformation(
            "Экспорт .jpres завершён: {OutputPath}, предупреждений: {WarningCount}.",
            outputPath,
            diagnostics.WarningCount);

        // Diagnostics are copied into the result, so later logging does not change what the caller
        // sees.
        return new JpresExportResult(outputPath, diagnostics.WarningCount)
        {
            Diagnostics = diagnostics.Snapshot()
        };
    }
}
