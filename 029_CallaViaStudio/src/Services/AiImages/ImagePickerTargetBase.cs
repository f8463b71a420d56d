/*
 * Shared pipeline for targets that put a picked image into the project. A URL is downloaded to a
 * temp file, or a local file is used directly. The file is then checked as SVG if needed, prepared
 * by ImportedStillImage, imported into project resources by MediaImportService, and handed to the
 * subclass's ApplyImportedOnUiThread through the dispatch delegate. The resource base path
 * captured at construction is compared before import, after preparation and again on the UI
 * thread, and the pipeline stops if it has changed. If applying fails, a resource registered by
 * the import is released, and a downloaded temp file is deleted unless the import linked to it.
 */
using Avalonia.Media.Imaging;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Services;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Services.EditorApi;

namespace CallaVia.Studio.Services.AiImages;

/// <summary>
/// Общая основа целей применения картинки: скачать во временный файл → импортировать
/// через <see cref="MediaImportService"/> в ресурсы проекта → применить на UI-потоке →
/// при необходимости удалить временный файл.
/// </summary>
public abstract class ImagePickerTargetBase : IImagePickerTarget
{
    private readonly IEditorImageDownloader _downloader;
    private readonly IResourceManager _resources;
    private readonly string _resourceBasePath;
    private readonly Action<Action> _dispatch;

    protected ImagePickerTargetBase(
        IEditorImageDownloader downloader,
        CallaVia.Studio.Domain.Project.Project project,
        IResourceManager resources,
        Action<Action> dispatch)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        Project = project ?? throw new ArgumentNullException(nameof(project));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        // Snapshot taken when the picker opens; IsResourceContextCurrent compares the project's
        // current base path against it.
        _resourceBasePath = project.ResourceBasePath;
        _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
    }

    public abstract ImagePickerMode Mode { get; }

    protected CallaVia.Studio.Domain.Project.Project Project { get; }

    public async Task<bool> ApplyFromUrlAsync(string downloadUrl, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            return false;
        }

        var downloaded = await _downloader.DownloadToTempAsync(downloadUrl, ct).ConfigureAwait(false);
        if (!downloaded.Success || string.IsNullOrWhiteSpace(downloaded.Value))
        {
            DiagnosticsLogger.Warn("ImagePicker", $"{GetType().Name}: скачивание не удалось — {downloaded.ErrorMessage}");
            return false;
        }

        // Downloads are temp copies, so they are deleted after import; files passed to
        // ApplyFromFileAsync are never deleted by this class.
        return await ImportAndApplyAsync(downloaded.Value, deleteSourceAfterImport: true, ct)
            .ConfigureAwait(false);
    }

    public Task<bool> ApplyFromFileAsync(string filePath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Task.FromResult(false);
        }

        return ImportAndApplyAsync(filePath, deleteSourceAfterImport: false, ct);
    }

    /// <summary>
    /// Подставляет результат импорта в <see cref="ImageProperties"/>: внешняя ссылка
    /// (<see cref="MediaImportResult.IsLinked"/>) — только ImagePath, вложенный ресурс —
    /// через SetResourceAndPath.
    /// </summary>
    protected static void SetImageSource(ImageProperties properties, CallaVia.Studio.Domain.Project.Project project, MediaImportResult import)
    {
        // A linked import refers to the file where it lies and only sets ImagePath; an embedded
        // resource is set with the project's current base path.
        if (import.IsLinked)
        {
            properties.ImagePath = import.Path;
        }
        else
        {
            properties.SetResourceAndPath(project.ResourceBasePath, import.Path);
        }
    }

    /// <summary>
    /// Импортирует файл в ресурсы проекта и применяет результат на UI-потоке.
    /// </summary>
    private async Task<bool> ImportAndApplyAsync(string sourcePath, bool deleteSourceAfterImport, CancellationToken ct)
    {
        var deleteSource = deleteSourceAfterImport;
        // Stays default until the import succeeds, so the finally block sees no
        // RegisteredResourceId when an earlier step failed.
        MediaImportResult import = default;
        var applied = false;

        try
        {
            ct.ThrowIfCancellationRequested();
            if (!IsResourceContextCurrent())
            {
                return false;
            }

            // A broken SVG throws here, off the UI thread, before anything is imported, and the
            // general catch reports it as false.
            if (SvgImageDocument.IsSvgPath(sourcePath))
            {
                // Проверяем, что SVG разбирается, до импорта.
                await Task.Run(() =>
                {
                    using var input = File.OpenRead(sourcePath);
                    using var document = SvgImageDocument.Load(input);
                }, ct).ConfigureAwait(false);
            }

            using var prepared = await ImportedStillImage
                .PrepareAsync(sourcePath, ct)
                .ConfigureAwait(false);
            // Checked again because preparation is asynchronous and the base path may have changed
            // meanwhile.
            if (!IsResourceContextCurrent())
            {
                return false;
            }

            // Files that preparation converted get no size limit; all others are limited to 50 MB,
            // that is 52,428,800 bytes.
            var importService = new MediaImportService(
                prepared.IsConverted ? long.MaxValue : 50L * 1024 * 1024);
            import = await importService.ImportAsync(
                prepared.Path,
                _resources,
                _resourceBasePath).ConfigureAwait(false);
            // Cancellation after a successful import still throws, and because applied stays
            // false, finally releases the new resource.
            ct.ThrowIfCancellationRequested();

            if (deleteSourceAfterImport && import.IsLinked)
            {
                // Связанный импорт ссылается на временный файл — не удаляем его.
                deleteSource = false;
                DiagnosticsLogger.Warn(
                    "ImagePicker",
                    $"{GetType().Name}: временный файл оказался linked и сохранён");
            }

            // applied comes only from the UI-thread result; a false here also triggers the release
            // in finally.
            applied = await DispatchApplyAsync(import, prepared.Path, ct).ConfigureAwait(false);
            return applied;
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller, but only after finally has released resources and
            // deleted the temp file.
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("ImagePicker", ex);
            return false;
        }
        finally
        {
            // Only a resource registered by this call is released, so a failed apply leaves no
            // unused resource in the project.
            if (!applied && import.RegisteredResourceId is { } resourceId)
            {
                // При неудаче освобождаем импортированный ресурс.
                await _resources.ReleaseResourceAsync(resourceId).ConfigureAwait(false);
            }

            if (deleteSource)
            {
                try
                {
                    File.Delete(sourcePath);
                }
                catch (Exception ex)
                {
                    DiagnosticsLogger.Warn("ImagePicker", $"{GetType().Name}: временный файл не удалён — {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Передаёт применение на UI-поток и возвращает его результат; отмена до запуска
    /// отменяет задачу, исключение даёт <c>false</c>.
    /// </summary>
    private Task<bool> DispatchApplyAsync(
        MediaImportResult import,
        string sourcePath,
        CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the code awaiting this task from running inline
        // inside the dispatched UI callback.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatch(() =>
        {
            // If cancellation arrives before the callback runs, nothing is applied and the task is
            // cancelled, which ImportAndApplyAsync rethrows.
            if (ct.IsCancellationRequested)
            {
                tcs.TrySetCanceled(ct);
                return;
            }

            try
            {
                // The third context check, made on the UI thread right before the subclass changes
                // the project.
                tcs.TrySetResult(IsResourceContextCurrent()
                    && ApplyImportedOnUiThread(import, sourcePath));
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error("ImagePicker", ex);
                tcs.TrySetResult(false);
            }
        });
        return tcs.Task;
    }

    private bool IsResourceContextCurrent()
    {
        // Compared ordinally, so a path that differs only in letter case counts as a change; each
        // mismatch logs a warning.
        var current = string.Equals(
            Project.ResourceBasePath,
            _resourceBasePath,
            StringComparison.Ordinal);
        if (!current)
        {
            DiagnosticsLogger.Warn(
                "ImagePicker",
                "Контекст ресурсов изменился после открытия выбора изображения");
        }

        return current;
    }

    /// <summary>
    /// Применяет импортированную картинку на UI-потоке; возвращает, удалось ли применение.
    /// </summary>
    protected abstract bool ApplyImportedOnUiThread(
        MediaImportResult import,
        string sourcePath);
}
