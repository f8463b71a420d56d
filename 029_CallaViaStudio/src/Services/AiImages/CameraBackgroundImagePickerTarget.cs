/*
 * Sets a picked image as the camera background through CameraBackgroundService, from a local file,
 * a downloaded URL or a preset. A downloaded image is copied into a CameraBackgrounds folder under
 * the studio data root, named by the SHA-256 of its content plus its extension, so identical
 * downloads share one stored file. Once a download succeeds, its temp file is deleted on every
 * outcome. A stored copy is removed only when this call created it and the service refused it or
 * an error occurred. Failures other than cancellation are logged and reported as false.
 */
using Avalonia.Media.Imaging;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Services.EditorApi;

namespace CallaVia.Studio.Services.AiImages;

/// <summary>
/// Цель модалки выбора изображения, которая устанавливает выбранную картинку фоном камеры через
/// <see cref="CameraBackgroundService"/>.
/// </summary>
/// <remarks>
/// Не наследует <see cref="ImagePickerTargetBase"/>: тот вставляет картинку в сцену. Здесь
/// скачанная картинка копируется в хранилище фонов камеры под именем по SHA-256 содержимого
/// и выбирается как ручной фон.
/// </remarks>
public sealed class CameraBackgroundImagePickerTarget : IImagePickerTarget, IChromaBackgroundPickerTarget
{
    private readonly IEditorImageDownloader _downloader;
    private readonly CameraBackgroundService _backgrounds;

    public CameraBackgroundImagePickerTarget(
        IEditorImageDownloader downloader,
        CameraBackgroundService backgrounds)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _backgrounds = backgrounds ?? throw new ArgumentNullException(nameof(backgrounds));
    }

    /// <summary>
    /// Select mode, where the scene targets use Replace or Insert.
    /// </summary>
    public ImagePickerMode Mode => ImagePickerMode.Select;

    public Task<bool> ApplyFromFileAsync(string filePath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Blank paths and files that CameraBackgroundFileTypes does not accept are refused without
        // calling the service; an accepted local file is passed as is and is not copied into the
        // background folder.
        if (string.IsNullOrWhiteSpace(filePath) || !CameraBackgroundFileTypes.IsImage(filePath))
        {
            return Task.FromResult(false);
        }

        return _backgrounds.SelectManualImageAsync(filePath);
    }

    public async Task<bool> ApplyFromUrlAsync(string downloadUrl, CancellationToken ct)
    {
        var downloaded = await _downloader.DownloadToTempAsync(downloadUrl, ct)
            .ConfigureAwait(false);

        // A failed or empty download returns false with nothing to clean up.
        if (!downloaded.Success || string.IsNullOrWhiteSpace(downloaded.Value))
        {
            return false;
        }

        var tempPath = downloaded.Value;
        // storedPath and created tell each exit path whether a stored copy belongs to this call
        // and may be removed.
        string? storedPath = null;
        var created = false;
        try
        {
            (storedPath, created) = await StoreDownloadedImageAsync(tempPath, ct).ConfigureAwait(false);
            var applied = await _backgrounds.SelectManualImageAsync(storedPath).ConfigureAwait(false);
            // Отклонённый файл, скопированный этим вызовом, не остаётся в хранилище.
            if (!applied && created)
            {
                TryDelete(storedPath);
                storedPath = null;
            }

            return applied;
        }
        catch (OperationCanceledException)
        {
            // On cancellation a copy made by this call is removed before the exception is rethrown
            // to the caller.
            if (storedPath is not null && created)
            {
                TryDelete(storedPath);
            }
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as the unsupported-type exception from
            // StoreDownloadedImageAsync, is logged and reported as false.
            DiagnosticsLogger.Error("CameraBackgroundPicker", ex);
            if (storedPath is not null && created)
            {
                TryDelete(storedPath);
            }
            return false;
        }
        finally
        {
            // Runs on every exit path, so the temp download never outlives this call; a failed
            // delete is only logged.
            TryDelete(tempPath);
        }
    }

    public Task<bool> ApplyPresetAsync(string presetId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Cancellation is checked only before the call, because the service method takes no token.
        return _backgrounds.SelectPresetAsync(presetId);
    }

    private static async Task<(string Path, bool Created)> StoreDownloadedImageAsync(
        string sourcePath,
        CancellationToken ct)
    {
        // The extension comes from the temp file's path and is appended, lowercased, to the hash
        // name.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        // Проверка типа до хэширования.
        if (!CameraBackgroundFileTypes.IsImage(sourcePath))
        {
            // Throws rather than returning false, so ApplyFromUrlAsync logs it in its general
            // catch.
            throw new InvalidDataException("Downloaded camera background is not a supported image.");
        }

        byte[] hash;
        await using (var stream = File.OpenRead(sourcePath))
        {
            // Hashing reads from a stream, so the whole image is never held in memory at once.
            hash = await global::System.Security.Cryptography.SHA256
                .HashDataAsync(stream, ct)
                .ConfigureAwait(false);
        }

        var directory = Path.Combine(StudioDataPaths.Root, "CameraBackgrounds");
        Directory.CreateDirectory(directory);

        var destination = Path.Combine(directory, Convert.ToHexString(hash).ToLowerInvariant() + extension);
        // An existing file with the same hash is reused and reported as not created, so a later
        // failure never deletes a background stored by an earlier call; File.Copy runs with
        // overwrite off.
        var created = !File.Exists(destination);
        if (created)
        {
            File.Copy(sourcePath, destination, false);
        }

        return (destination, created);
    }

    /// <summary>
    /// Exceptions are logged and swallowed, so cleanup never replaces the call's own result or
    /// exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn("CameraBackgroundPicker", $"Не удалось удалить временный файл: {ex.Message}");
        }
    }
}
