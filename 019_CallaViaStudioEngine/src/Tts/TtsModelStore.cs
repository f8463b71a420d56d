/*
 * Downloads the files of a TTS model bundle and caches them, each bundle in its own subfolder of a
 * base directory. The constructor picks that directory: the one passed in, or on Windows a shared
 * CommonApplicationData folder seeded once from the roaming copy, or otherwise the roaming folder.
 * IsDownloaded and EnsureDownloadedAsync use the same size tolerance, so a file counts as present
 * once it reaches MinAcceptableBytes of its estimate. Each download tries the mirrors in order and
 * writes to a ".tmp" file that is moved into place, so a partial file never takes the final name.
 */
using System.Net;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Tts;

/// <summary>
/// Скачивание и кеширование моделей Supertonic TTS из HuggingFace.
/// Каждый бандл в своей подпапке: Tts/{bundle_id}/*.onnx
/// </summary>
public sealed class TtsModelStore
{
    private readonly string _baseDir;
    /// <summary>
    /// One client is shared by every store. Its 30-minute timeout applies to each request, which
    /// leaves room for large model files.
    /// </summary>
    private static readonly HttpClient SharedClient = new HttpClient(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.All
    }) { Timeout = TimeSpan.FromMinutes(30) };

    public TtsModelStore(string? baseDir = null)
    {
        // On Windows the store is shared under %ProgramData%; models already present in the
        // roaming ApplicationData folder are copied over when the shared folder does not exist yet.
        string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "CallaViaStudio", "Models", "Tts");
        _baseDir = baseDir
            ?? (OperatingSystem.IsWindows()
                ? Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CallaVia", "Shared", "Models", "Tts"])
                : roaming);
        // Seeds the shared folder only when no directory was passed, the platform is Windows, the
        // shared folder does not exist yet and the roaming folder does.
        if (baseDir == null && OperatingSystem.IsWindows() && !Directory.Exists(_baseDir) && Directory.Exists(roaming))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_baseDir)!);
            DataDirectoryMigration.CopyIfMissing(roaming, _baseDir);
        }
        Directory.CreateDirectory(_baseDir);
    }

    public string BaseDirectory => _baseDir;

    public string GetBundleDirectory(SupertonicModelEntry entry)
        => Path.Combine(_baseDir, entry.BundleId);

    public bool IsDownloaded(SupertonicModelEntry entry)
    {
        string dir = GetBundleDirectory(entry);
        if (!Directory.Exists(dir)) return false;
        foreach (var f in entry.Files)
        {
            string p = Path.Combine(dir, f.FileName);
            if (!File.Exists(p)) return false;
            // Example thresholds: an estimate of 100,000 gives min(50,000, 95,904) = 50,000; 6,000
            // gives min(3,000, 1,904) = 1,904; 2,000 gives a negative minimum, which is raised to
            // 1,024.
            long min = MinAcceptableBytes(f.EstimatedBytes);
            if (new FileInfo(p).Length < min) return false;
        }
        return true;
    }

    /// <summary>Минимум для файла: меньшее из 50% ожидания и (ожидание − 4 КБ), но не меньше 1 КБ.</summary>
    private static long MinAcceptableBytes(long estimatedBytes)
        => Math.Max(1024, Math.Min(estimatedBytes / 2, estimatedBytes - 4096));

    /// <summary>Скачать все файлы бандла. progress: 0..1 по всем файлам.</summary>
    public async Task<string> EnsureDownloadedAsync(SupertonicModelEntry entry,
        IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        string dir = GetBundleDirectory(entry);
        Directory.CreateDirectory(dir);
        // Clamping to 1 avoids dividing by zero when every estimate is zero or the bundle lists no
        // files.
        long totalBytes = entry.Files.Sum(f => f.EstimatedBytes);
        if (totalBytes <= 0) totalBytes = 1;
        long doneBytes = 0;

        foreach (var f in entry.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string path = Path.Combine(dir, f.FileName);
            string? fileDir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(fileDir)) Directory.CreateDirectory(fileDir);

            long minOk = MinAcceptableBytes(f.EstimatedBytes);
            if (File.Exists(path))
            {
                var existing = new FileInfo(path);
                // A file already at or above the threshold is not downloaded again, and its
                // estimated size still counts toward progress.
                if (existing.Length >= minOk)
                {
                    doneBytes += f.EstimatedBytes;
                    progress?.Report((float)doneBytes / totalBytes);
                    continue;
                }
            }

            Exception? last = null;
            bool ok = false;
            foreach (var url in f.MirrorUrls)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Downloading into ".tmp" means an interrupted transfer leaves the real path
                // either missing or at its earlier contents.
                string tmp = path + ".tmp";
                try
                {
                    using var resp = await SharedClient
                        .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                        .ConfigureAwait(false);
                    resp.EnsureSuccessStatusCode();
                    await using (var fs = File.Create(tmp))
                    {
                        await resp.Content.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
                    }
                    File.Move(tmp, path, overwrite: true);
                    ok = true;
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is not caught and propagates. Any other error is logged, the
                    // partial ".tmp" file is deleted on a best-effort basis, and the next mirror
                    // is tried.
                    last = ex;
                    DiagnosticsLogger.Warn("TtsModelStore",
                        $"{f.FileName}: зеркало {url} не сработало ({ex.Message}) — пробуем следующее");
                    try
                    {
                        if (File.Exists(tmp)) File.Delete(tmp);
                    }
                    catch { /* ignore */ }
                }
            }

            // When every mirror fails, this throws with the last error as the inner exception, and
            // with a null inner exception if there were no mirrors. Files already fetched stay on
            // disk.
            if (!ok)
                throw new InvalidOperationException(
                    $"Не удалось скачать {f.FileName} бандла {entry.BundleId} ни с одного зеркала", last);

            // Progress advances by the estimated size, not by the bytes actually written, so it
            // reaches 1.0 only after the last file.
            doneBytes += f.EstimatedBytes;
            progress?.Report((float)doneBytes / totalBytes);
            last = null;
        }

        return dir;
    }
}
