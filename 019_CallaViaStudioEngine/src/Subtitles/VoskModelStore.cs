/*
 * Makes an unpacked speech model available on local disk, downloading it on demand from a
 * per-model list of mirrors tried in order. EnsureDownloadedAsync returns at once when the model
 * folder already holds am and conf subfolders. Otherwise it wipes any partial folder, then for
 * each mirror streams the archive to disk, unpacks it into the base directory, renames a
 * differently named result folder and checks the structure again. Download progress runs from 0 to
 * 0.7, and 1 is reported once unpacking finishes. Cancellation passes straight through; any other
 * mirror failure is recorded and the next mirror tried, and only when all fail is one combined
 * error thrown.
 */
using SharpCompress.Readers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Скачивает + распаковывает Vosk model архив по требованию.
/// Кэш в %ProgramData%/CallaVia/Shared/Models/vosk/ (CommonApplicationData).
/// </summary>
public sealed class VoskModelStore
{
    /// <summary>
    /// Root under which archives are saved and unpacked; each model lives in a subfolder named by
    /// GetModelName.
    /// </summary>
    private readonly string _baseDir;

    // URL'ы в порядке предпочтения. Extension задаётся явно в таблице и определяет
    // способ распаковки (.zip или .7z).
    private readonly record struct MirrorUrl(string Url, string Extension);

    /// <summary>
    /// Mirrors per model in the order they are tried; the extension in each entry, not the link,
    /// picks the unpacker and the archive's file name.
    /// </summary>
    private static readonly Dictionary<VoskModelType, MirrorUrl[]> Mirrors = new()
    {
        // alphacephei — оригинальный источник, оставлен как последний fallback.
        [VoskModelType.SmallRu] =
        [
            new("https://huggingface.co/rhasspy/vosk-models/resolve/main/ru/vosk-model-small-ru-0.22.zip", ".zip"),
            new("https://models.example/vosk-models/stt/ru/vosk-model-small-ru-0.22.7z", ".7z"),
            new("https://alphacephei.com/vosk/models/vosk-model-small-ru-0.22.zip", ".zip"),
        ],
        [VoskModelType.BigRu] =
        [
            new("https://models.example/vosk-models/stt/ru/vosk-model-ru-0.42.7z", ".7z"),
            new("https://alphacephei.com/vosk/models/vosk-model-ru-0.42.zip", ".zip"),
        ],
        [VoskModelType.SmallEn] =
        [
            new("https://huggingface.co/rhasspy/vosk-models/resolve/main/en/vosk-model-small-en-us-0.15.zip", ".zip"),
            new("https://models.example/vosk-models/stt/en-us/vosk-model-small-en-us-0.15.7z", ".7z"),
            new("https://alphacephei.com/vosk/models/vosk-model-small-en-us-0.15.zip", ".zip"),
        ],
        [VoskModelType.BigEn] =
        [
            new("https://models.example/vosk-models/stt/en-us/vosk-model-en-us-0.22.7z", ".7z"),
            new("https://alphacephei.com/vosk/models/vosk-model-en-us-0.22.zip", ".zip"),
        ],
    };

    public VoskModelStore(string? baseDir = null)
    {
        _baseDir = baseDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CallaVia", "Shared", "Models", "vosk");
    }

    public string BaseDirectory => _baseDir;

    /// <summary>
    /// Unknown values throw here, whereas GetEstimatedSize falls back to 100 MiB.
    /// </summary>
    public static string GetModelName(VoskModelType model) => model switch
    {
        VoskModelType.SmallRu => "vosk-model-small-ru-0.22",
        VoskModelType.BigRu => "vosk-model-ru-0.42",
        VoskModelType.SmallEn => "vosk-model-small-en-us-0.15",
        VoskModelType.BigEn => "vosk-model-en-us-0.22",
        _ => throw new ArgumentOutOfRangeException(nameof(model)),
    };

    /// <summary>
    /// Used only as the progress denominator when the server sends no Content-Length; for example
    /// 45L * 1024 * 1024 = 47185920 bytes.
    /// </summary>
    public static long GetEstimatedSize(VoskModelType model) => model switch
    {
        VoskModelType.SmallRu => 45L * 1024 * 1024,
        VoskModelType.BigRu => 1500L * 1024 * 1024,
        VoskModelType.SmallEn => 40L * 1024 * 1024,
        VoskModelType.BigEn => 1560L * 1024 * 1024,
        _ => 100L * 1024 * 1024,
    };

    public string GetModelDirectory(VoskModelType model) => Path.Combine(_baseDir, GetModelName(model));

    public bool IsDownloaded(VoskModelType model)
    {
        string dir = GetModelDirectory(model);
        if (!Directory.Exists(dir)) return false;
        // A folder counts as complete only when both am and conf exist, so a half-unpacked folder
        // is treated as missing.
        return Directory.Exists(Path.Combine(dir, "am")) && Directory.Exists(Path.Combine(dir, "conf"));
    }

    /// <summary>
    /// Гарантированно возвращает path до распакованной модели. Множественные mirror'ы:
    /// если первый падает по network/500/лимит — пробуем следующий. Только
    /// OperationCanceledException пробрасывается немедленно (юзер нажал Cancel).
    ///
    /// Перед загрузкой неполная папка модели удаляется; на ошибке mirror'а удаляется
    /// его архив. Если все mirror'ы провалились — aggregate error со списком ошибок.
    /// </summary>
    public async Task<string> EnsureDownloadedAsync(
        VoskModelType model,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        string modelDir = GetModelDirectory(model);
        if (IsDownloaded(model))
        {
            progress?.Report(1f);
            return modelDir;
        }

        if (!Mirrors.TryGetValue(model, out var candidates) || candidates.Length == 0)
            throw new InvalidOperationException($"Нет mirror URL'ов для {model}");

        // Неполная папка модели (нет am/ или conf/) — сносим, чтобы распаковка шла начисто.
        try
        {
            // Failures here are swallowed; leftover files are then overwritten, since both
            // unpackers run with overwrite enabled.
            if (Directory.Exists(modelDir))
                Directory.Delete(modelDir, recursive: true);
        }
        catch (Exception) { /* race fine — следующий mirror переподтянет */ }

        var errors = new List<string>();
        string name = GetModelName(model);
        long estimated = GetEstimatedSize(model);
        // The base directory must exist before File.Create writes the archive into it.
        Directory.CreateDirectory(_baseDir);

        for (int i = 0; i < candidates.Length; i++)
        {
            var mirror = candidates[i];
            string url = mirror.Url;
            string extension = mirror.Extension;
            // The archive sits beside the model folders, named model name plus extension, e.g.
            // vosk-model-small-ru-0.22.zip.
            string archivePath = Path.Combine(_baseDir, name + extension);

            try
            {
                await DownloadAsync(url, archivePath, estimated, progress, cancellationToken).ConfigureAwait(false);
                await ExtractAsync(archivePath, extension, cancellationToken).ConfigureAwait(false);
                // Progress reaches 1 before the structure check, so if this mirror still fails,
                // the next one reports again from near zero.
                progress?.Report(1f);

                // Архив может распаковаться в папку с другим именем. Normalize — найдем
                // подходящую папку в baseDir'е содержащую am/ + conf/ → переименуем в modelDir.
                if (!IsDownloaded(model))
                {
                    // A folder whose name shares a prefix with the model name and holds am and
                    // conf is taken as the unpacked result.
                    string? found = TryFindModelFolder(name);
                    if (found is not null && !string.Equals(found, modelDir, StringComparison.OrdinalIgnoreCase))
                    {
                        // A failed move is ignored; the check below decides whether this mirror
                        // counts as a success.
                        try { Directory.Move(found, modelDir); } catch (Exception) { /* ok */ }
                    }
                }

                // Throwing here sends control to the catch below, which records the error and
                // moves on to the next mirror.
                if (!IsDownloaded(model))
                    throw new InvalidOperationException(
                        "После extract не найдена структура " + modelDir + "/am/, /conf/");

                return modelDir;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Each error line reads like "#2 <url>: <message>", numbered from one in mirror
                // order.
                errors.Add($"#{i + 1} {url}: {ex.Message}");
                // Подчищаем частично-скачанный архив чтобы следующий mirror не наткнулся на него.
                try { if (File.Exists(archivePath)) File.Delete(archivePath); } catch (Exception) { /* можно игнорить */ }
            }
        }

        throw new InvalidOperationException(
            $"Все {candidates.Length} mirror'ов отвалились для {model}. " +
            $"Скачай {name} вручную и укажи путь в Settings → Vosk → Manual install. " +
            $"Errors:\n" + string.Join("\n", errors));
    }

    private static async Task DownloadAsync(string url, string outputPath, long estimated, IProgress<float>? progress, CancellationToken cancellationToken)
    {
        long downloadedBytes = 0;
        if (File.Exists(outputPath)) File.Delete(outputPath);

        // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks
        // instead of buffered whole in memory.
        using var response = await SharedClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode} {response.StatusCode}");

        // Without a Content-Length header the per-model estimate stands in as the total.
        long total = response.Content.Headers.ContentLength ?? estimated;
        await using var src = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var dst = File.Create(outputPath);
        byte[] buf = new byte[81920];
        long lastLog = Environment.TickCount64;

        // Per-chunk stall timeout — без него ReadAsync мог висеть вечно на зависшем сервере.
        // 30s per chunk ловит только реальные зависания даже на медленном канале.
        while (true)
        {
            // A fresh linked source per read fires either on the caller's token or after 30
            // seconds without that read completing.
            using var chunkCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            chunkCts.CancelAfter(TimeSpan.FromSeconds(30));
            int n;
            // The filter tells a stall from caller cancellation: only when the caller's token is
            // untouched does the timeout become an ordinary error the mirror loop catches. Its
            // message gives MB and percent, e.g. 10 MiB of 40 MiB reads "10MB (25%)", with
            // Math.Max keeping the divisor at least 1.
            try
            {
                n = await src.ReadAsync(buf.AsMemory(), chunkCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Per-chunk timeout (не user cancel) → быстрый fallback на next mirror.
                throw new InvalidOperationException(
                    $"Зависло на {downloadedBytes / (1024 * 1024)}MB ({(downloadedBytes * 100 / Math.Max(total, 1))}%)");
            }
            // A zero-byte read marks the end of the body.
            if (n <= 0) break;
            await dst.WriteAsync(buf.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
            downloadedBytes += n;
            // Download fills the first 70% of progress: 20 MiB of a 40 MiB body reports 0.35, and
            // Math.Min holds it at 0.7 when the estimate is smaller than the real body.
            progress?.Report(Math.Min(0.7f, (float)downloadedBytes / total * 0.7f));
            if (Environment.TickCount64 - lastLog > 2000) lastLog = Environment.TickCount64;
        }
        await dst.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One client shared by every download, forcing HTTP/1.1 exactly and decompressing any
    /// supported content encoding, with a 60-minute overall timeout.
    /// </summary>
    private static readonly HttpClient SharedClient = new HttpClient(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.All,
    })
    {
        Timeout = TimeSpan.FromMinutes(60),
        DefaultRequestVersion = HttpVersion.Version11,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact,
    };

    /// <summary>
    /// Unpacks into the base directory, not the model folder, so the archive's own top-level folder
    /// decides where the model lands; the archive is deleted whether or not unpacking succeeds.
    /// </summary>
    private async Task ExtractAsync(string archivePath, string extension, CancellationToken cancellationToken)
    {
        try
        {
            if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
            {
                // The token passed to Task.Run only prevents the work from starting; an unpack
                // already running goes on to the end.
                await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, _baseDir, overwriteFiles: true), cancellationToken).ConfigureAwait(false);
            }
            else if (string.Equals(extension, ".7z", StringComparison.OrdinalIgnoreCase))
            {
                await Task.Run(() => Extract7z(archivePath, _baseDir), cancellationToken).ConfigureAwait(false);
            }
            else
                throw new InvalidOperationException("Unsupported archive extension: " + extension);
        }
        finally { try { File.Delete(archivePath); } catch { } }
    }

    private static void Extract7z(string archivePath, string outputDir)
    {
        using var archive = SharpCompress.Archives.SevenZip.SevenZipArchive.Open(archivePath);
        using var reader = archive.ExtractAllEntries();
        var opts = new SharpCompress.Common.ExtractionOptions { ExtractFullPath = true, Overwrite = true };
        var targetDir = Path.GetFullPath(outputDir);
        while (reader.MoveToNextEntry())
        {
            // Directory entries are skipped; ExtractFullPath creates the needed folders when files
            // are written.
            if (reader.Entry.IsDirectory) continue;
            var key = reader.Entry.Key;
            if (!string.IsNullOrEmpty(key))
            {
                // Each entry path is resolved against the output directory and must equal it or
                // sit beneath it; a key like ../x resolves outside and aborts the whole
                // extraction, leaving entries already written on disk.
                var fullPath = Path.GetFullPath(Path.Combine(outputDir, key));
                if (!fullPath.Equals(targetDir, StringComparison.Ordinal)
                    && !fullPath.StartsWith(targetDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"7z entry escapes target directory (zip-slip blocked): '{key}'");
            }
            reader.WriteEntryToDirectory(outputDir, opts);
        }
    }

    /// Ищет распакованную модель в baseDir'е: папка с am/ + conf/, имя которой начинается
    /// с имени модели (или является его префиксом).
    private string? TryFindModelFolder(string modelName)
    {
        // Returns null when the base directory is absent, and also when no subfolder matches.
        if (!Directory.Exists(_baseDir)) return null;
        foreach (var candidate in Directory.GetDirectories(_baseDir))
        {
            if (!Directory.Exists(Path.Combine(candidate, "am")) ||
                !Directory.Exists(Path.Combine(candidate, "conf"))) continue;
            var name = Path.GetFileName(candidate);
            // Matching runs both ways, so vosk-model-small-ru and vosk-model-small-ru-0.22-x both
            // match vosk-model-small-ru-0.22; the first hit in directory order wins.
            if (name.StartsWith(modelName, StringComparison.OrdinalIgnoreCase) ||
                modelName.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                return candidate;
        }
        return null;
    }
}
