/*
 * Saves an editor project as a .vlsp file in one of two ways. ExportNativeAsync uses
 * ProjectArchiveOperations when a storage context is supplied. Without one, it serializes a
 * project snapshot on the calling thread and saves it with ProjectArchiveService on the thread
 * pool. ExportAsync instead maps the scenes to an editor presentation through PptxExportService,
 * builds the archive bytes with VlspExportBuilder and writes them to disk. Progress is reported as
 * (scene, total), and the native path reports only the start and finish points.
 */
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Serialization;
using CallaVia.Studio.Services.DocumentImport.Parsing;
using CallaVia.Studio.UI.Serialization;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>Экспорт редакторского проекта в .vlsp.</summary>
public sealed class VlspExportService
{
    internal Task ExportNativeAsync(
        ProjectStorageContext? storageContext,
        CallaVia.Studio.Domain.Project.Project project, string outputPath,
        CancellationToken ct = default, IProgress<(int Scene, int Total)>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ct.ThrowIfCancellationRequested();
        var sceneCount = project.Scenes.Count;
        progress?.Report((0, sceneCount));
        if (storageContext is not null)
        {
            return SaveNativeWithContextAsync(
                new ProjectArchiveOperations(
                    new UIElementSerializer(), new UIElementFactory(),
                    new TempFolderManager(null), StreamingSecretPersistence.Shared),
                storageContext, project, outputPath, sceneCount, ct, progress);
        }
        // The snapshot is built before Task.Run, so the live project is read only on the caller's
        // thread. The background save works from the DTO alone. Each scene's serializer gets that
        // scene's slide size.
        var snapshot = project.ToDtoWithCancellation(
            elementSerializer: new UIElementSerializer(),
            sceneSerializerFactory: scene => new UIElementSerializer
            {
                SlideWidth = scene.Metadata.Size.Width,
                SlideHeight = scene.Metadata.Size.Height
            }, ct);
        // The resource base is captured here so the background task never touches the project.
        var resourceBase = project.ResourceBasePath;
        return Task.Run(async () =>
        {
            var service = new Domain.Services.ProjectArchiveService(
                new Domain.Serialization.ProjectSerializer(
                    null, true, StreamingSecretPersistence.Shared),
                m => DiagnosticsLogger.Warn("ProjectArchive", m));
            await service.SaveAsync(
                outputPath, snapshot, resourceBase, ct: ct).ConfigureAwait(false);
            // Completion is reported only after the archive save returns without throwing.
            progress?.Report((sceneCount, sceneCount));
        }, ct);
    }

    private static async Task SaveNativeWithContextAsync(
        ProjectArchiveOperations operations,
        ProjectStorageContext storageContext,
        CallaVia.Studio.Domain.Project.Project project, string outputPath,
        int sceneCount, CancellationToken ct,
        IProgress<(int Scene, int Total)>? progress)
    {
        // Cancels the save when either the caller cancels or the storage context's lifetime ends.
        // The linked source is disposed once the save finishes.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            ct, storageContext.LifetimeToken);
        await operations.SaveAsync(storageContext, project, outputPath,
            cancellation.Token).ConfigureAwait(false);
        progress?.Report((sceneCount, sceneCount));
    }

    /// <summary>
    /// Сохраняет проект в editor-.vlsp через модель редактора.
    /// </summary>
    public async Task ExportAsync(CallaVia.Studio.Domain.Project.Project project,
        string outputPath, CancellationToken ct = default,
        IProgress<(int Scene, int Total)>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrEmpty(outputPath);

        var log = new DiagnosticsImportLog();
        var exportService = new CallaVia.Studio.Services.DocumentImport.
            PptxExportService();
        // Scene images are embedded, previews are skipped, named elements are included and
        // export-only scenes are rasterized. The caller's progress reporter is passed through with
        // a base of two thirds.
        var (presentation, overlays, resources) = exportService.MapToEditorModel(
            project.Scenes, project.Title, log, project.ResourceBasePath,
            embedSceneImages: true, skipPreview: true, includeNamedElements: true,
            ct: ct, rasterizeExportOnlyScenes: true, progress: progress, baseProgress: 2.0 / 3.0);
        // Teleprompter text is not carried by the mapping, so it is copied onto the presentation
        // separately.
        presentation.TeleprompterText = project.TeleprompterText;

        // The whole archive is built in memory first, so the output file is written only after the
        // build succeeds.
        var artifact = await new VlspExportBuilder().BuildAsync(presentation, overlays, resources, ct);
        await File.WriteAllBytesAsync(outputPath, artifact.Bytes, ct);
        // The log records the title, the archive size in bytes and the destination path.
        log.LogInformation("editor-.vlsp экспортирован: «{0}», {1} байт → {2}",
            project.Title, artifact.Bytes.Length, outputPath);
    }
}
