/*
 * Takes a media file from a URL or a local path and works out whether it is an image, audio or
 * video. It imports the file into the project's resources and then hands the result to a subclass
 * hook that runs through the dispatch delegate. URL input is first downloaded to a temporary file.
 * Both entry points meet in ImportAndApplyAsync, which releases a registered resource when
 * applying does not succeed and deletes the downloaded copy unless the import links to it.
 * SceneMediaInsertTarget's hook builds a new element, centred on a point, and adds it to a scene
 * through the undoable scene operations.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Services;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.EditorApi;

namespace CallaVia.Studio.Services.MediaPicker;

/// <summary>Общий пайплайн applyFromUrl/applyFromFile для вставки и замены фона/медиа.</summary>
public abstract class MediaPickerTargetBase : IMediaPickerTarget
{
    private readonly IEditorMediaDownloader _downloader;
    private readonly IResourceManager _resources;
    /// <summary>
    /// DispatchApplyAsync completes only when this delegate invokes its callback, so a delegate
    /// that drops the callback leaves the returned task pending forever.
    /// </summary>
    private readonly Action<Action> _dispatch;

    public abstract MediaPickerMode Mode { get; }
    public abstract MediaPickerKind? KindFilter { get; }

    protected abstract bool ApplyImportedOnUiThread(MediaImportResult import, MediaPickerKind kind);

    protected MediaPickerTargetBase(
        IEditorMediaDownloader downloader,
        Project project,
        IResourceManager resources,
        Action<Action> dispatch)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        Project = project ?? throw new ArgumentNullException(nameof(project));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
    }

    protected Project Project { get; }

    /// <summary>
    /// Passed to TryGetKind as the tie-breaker for ambiguous types; by default it equals
    /// KindFilter, which is null for the insert target.
    /// </summary>
    protected virtual MediaPickerKind? PreferredAmbiguousKind => KindFilter;

    public async Task<bool> ApplyFromUrlAsync(string downloadUrl, string? fileName, string? contentType, CancellationToken ct)
    {
        // Files of an unknown kind, or of a kind other than the filter, are rejected before any
        // download starts.
        if (!MediaPickerFileTypes.TryGetKind(contentType, fileName, PreferredAmbiguousKind, out var kind) ||
            KindFilter.HasValue && KindFilter.Value != kind)
        {
            return false;
        }

        var download = await _downloader.DownloadToTempAsync(downloadUrl, kind, fileName, ct).ConfigureAwait(false);
        // A failed download or an empty temp path ends with false, and nothing is imported.
        if (!download.Success || string.IsNullOrWhiteSpace(download.Value))
        {
            return false;
        }

        // The downloaded temp file belongs to this pipeline, so it is marked for deletion after
        // import.
        return await ImportAndApplyAsync(download.Value!, fileName, kind, deleteSourceAfterImport: true, ct)
            .ConfigureAwait(false);
    }

    public Task<bool> ApplyFromFileAsync(string filePath, CancellationToken ct)
    {
        if (!MediaPickerFileTypes.TryGetKind(null, filePath, PreferredAmbiguousKind, out var kind) ||
            KindFilter.HasValue && KindFilter.Value != kind)
        {
            return Task.FromResult(false);
        }

        // A user's own file is passed with deletion off, so the original is never removed.
        return ImportAndApplyAsync(filePath, null, kind, deleteSourceAfterImport: false, ct);
    }

    /// <summary>
    /// Inside one batch, a linked import stores its path as SourceUrl; otherwise it stores the
    /// project's ResourceBasePath together with SourcePath. SourceName is set in both cases.
    /// </summary>
    protected static void SetSource(MediaProperties properties, Project project, MediaImportResult import)
    {
        using var _ = properties.BeginBatch();
        if (import.IsLinked)
        {
            properties.SourceUrl = import.Path;
        }
        else
        {
            properties.ResourceBasePath = project.ResourceBasePath;
            properties.SourcePath = import.Path;
        }

        properties.SourceName = import.SourceName;
    }

    private async Task<bool> ImportAndApplyAsync(
        string sourcePath,
        string? sourceName,
        MediaPickerKind kind,
        bool deleteSourceAfterImport,
        CancellationToken ct)
    {
        // A mutable copy, so the delete can be cancelled once the import turns out to link to the
        // source file.
        var deleteSource = deleteSourceAfterImport;
        var import = default(MediaImportResult);
        var applied = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            import = await new MediaImportService(52428800L)
                .ImportAsync(
                    sourcePath,
                    _resources,
                    Project.ResourceBasePath,
                    kind switch
                    {
                        MediaPickerKind.Image => ResourceType.Image,
                        MediaPickerKind.Audio => ResourceType.Audio,
                        _ => ResourceType.Video,
                    },
                    sourceName)
                .ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();

            // A linked import still points at the source file, so deleting it would break the
            // reference.
            if (deleteSourceAfterImport && import.IsLinked)
            {
                deleteSource = false;
            }

            // The applied flag drives the cleanup in finally. A false result, an exception or a
            // cancellation all leave it false.
            applied = await DispatchApplyAsync(import, kind, ct).ConfigureAwait(false);
            return applied;
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of becoming false; the finally block still
            // runs its cleanup.
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("MediaPicker", ex);
            return false;
        }
        finally
        {
            // If ImportAsync threw, import is still default and nothing is released. Otherwise a
            // registered resource that never got applied is released here.
            if (!applied && import.RegisteredResourceId is { } resourceId)
            {
                await _resources.ReleaseResourceAsync(resourceId).ConfigureAwait(false);
            }

            if (deleteSource)
            {
                // A failed delete is only logged as a warning and does not change the returned
                // result.
                try
                {
                    File.Delete(sourcePath);
                }
                catch (Exception ex)
                {
                    DiagnosticsLogger.Warn("MediaPicker", $"Не удалось удалить временный файл: {ex.Message}");
                }
            }
        }
    }

    private Task<bool> DispatchApplyAsync(MediaImportResult import, MediaPickerKind kind, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting continuation from running inline
        // inside the dispatched callback.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatch(() =>
        {
            // The callback may run some time after it is queued, so cancellation is checked again
            // at that point.
            if (ct.IsCancellationRequested)
            {
                completion.TrySetCanceled(ct);
                return;
            }

            try
            {
                // Exceptions from the hook are logged and turned into false, so the task always
                // completes.
                completion.TrySetResult(ApplyImportedOnUiThread(import, kind));
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error("MediaPicker", ex);
                completion.TrySetResult(false);
            }
        });
        return completion.Task;
    }
}

/// <summary>
/// Insert target with no kind filter: any image, audio or video becomes a new scene element.
/// </summary>
public sealed class SceneMediaInsertTarget : MediaPickerTargetBase
{
    private readonly IUndoableSceneOperations _undoableOps;
    /// <summary>
    /// When null, the project's current scene is read at apply time, not at construction.
    /// </summary>
    private readonly Scene? _targetScene;
    private readonly Vector2D? _center;
    /// <summary>
    /// Optional check made at apply time; a false result rejects the insert.
    /// </summary>
    private readonly Func<bool>? _canApply;

    public SceneMediaInsertTarget(
        IEditorMediaDownloader downloader,
        Project project,
        IResourceManager resources,
        IUndoableSceneOperations undoableOps,
        Action<Action> dispatch,
        Scene? targetScene = null,
        Vector2D? center = null,
        Func<bool>? canApply = null)
        : base(downloader, project, resources, dispatch)
    {
        _undoableOps = undoableOps ?? throw new ArgumentNullException(nameof(undoableOps));
        _targetScene = targetScene;
        _center = center;
        _canApply = canApply;
    }

    public override MediaPickerMode Mode => MediaPickerMode.Insert;

    public override MediaPickerKind? KindFilter => null;

    protected override bool ApplyImportedOnUiThread(MediaImportResult import, MediaPickerKind kind)
    {
        var scene = _targetScene ?? Project.CurrentScene;
        // Fails if the scene was removed from the project while the import was running.
        if (scene is null || !Project.Scenes.Contains(scene) || _canApply?.Invoke() == false)
        {
            return false;
        }

        var properties = new MediaProperties();
        SetSource(properties, Project, import);

        var type = kind switch
        {
            MediaPickerKind.Image => ElementType.Image,
            MediaPickerKind.Audio => ElementType.Audio,
            _ => ElementType.Video,
        };
        // Audio gets a 960×120 box; image and video get 960×540.
        var bounds = kind == MediaPickerKind.Audio
            ? new Rect2D(0, 0, 960, 120)
            : new Rect2D(0, 0, 960, 540);
        var element = new Domain.Elements.SceneElement(
            Guid.NewGuid().ToString(),
            type,
            Center(bounds, _center ?? new Vector2D(scene.Metadata.Size.Width / 2d, scene.Metadata.Size.Height / 2d)),
            properties) { ZIndex = UndoableSceneOperations.TopZIndex(scene) };
        _undoableOps.AddElement(scene, element);
        return true;
    }

    /// <summary>
    /// Moves the box so that its midpoint sits on the given point and keeps its size.
    /// </summary>
    private static Rect2D Center(Rect2D bounds, Vector2D center) =>
        new(center.X - bounds.Width / 2d, center.Y - bounds.Height / 2d, bounds.Width, bounds.Height);
}
