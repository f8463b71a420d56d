/*
 * Downloads and checks the model files for a translation pair in a per-pair folder under a shared
 * base directory. IsDownloaded and EnsureDownloadedAsync use the same minimum-size rule, so a file
 * that passes the check is never downloaded again. Missing or too-small files are fetched from
 * each mirror in turn into a .tmp file, which is moved into place only after the copy finishes.
 * Progress advances one file at a time, weighted by the estimated size.
 */
using System.Net;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Subtitles.Nmt;

/// <summary>
/// Хранилище моделей перевода: `%ProgramData%\CallaVia\Shared\Models\nmt\{pairId}\{fileName}` —
/// все пользователи/установки шарят одни файлы. Retry по «зеркалам» (первый → fallback);
/// `.tmp` → move только после полного получения. Запись каждого файла атомарная (tmp+move); файл считается валидным,
/// если его размер не меньше нижней границы от EstimatedBytes.
/// </summary>
public sealed class NmtModelStore
{
    /// <summary>
    /// A single static client is shared by all store instances; the 30-minute timeout applies to
    /// each request.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
    {
        Timeout = TimeSpan.FromMinutes(30),  // per-request ceiling
    };

    private readonly string _baseDir;

    public NmtModelStore(string? baseDir = null)
    {
        // With no directory given, the machine-wide application-data folder is used, so every user
        // sees the same files.
        _baseDir = baseDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CallaVia", "Shared", "Models", "nmt");
    }

    /// <summary>Корневой каталог моделей перевода.</summary>
    public string BaseDirectory => _baseDir;

    /// <summary>Каталог пары (не проверяет наличие).</summary>
    public string GetPairDirectory(NmtPairEntry pair) => Path.Combine(_baseDir, pair.PairId);

    /// <summary>True когда все файлы пары присутствуют и каждый не меньше своей нижней границы (~половина EstimatedBytes, защищает от half-download).</summary>
    public bool IsDownloaded(NmtPairEntry pair)
    {
        var dir = GetPairDirectory(pair);
        if (!Directory.Exists(dir)) return false;
        foreach (var f in pair.Files)
        {
            var path = Path.Combine(dir, f.FileName);
            if (!File.Exists(path)) return false;
            // The lower bound is half the estimate, except for small files, where it is the
            // estimate minus 4096. It is never below 1024. Encoder 51_628_446: half is 25_814_223,
            // which is smaller than 51_624_350, so the bound is 25_814_223. config.json 1376: 1376
            // - 4096 is negative, so the bound becomes 1024.
            var minBytes = Math.Max(1024L, Math.Min(f.EstimatedBytes / 2, f.EstimatedBytes - 4096));
            if (new FileInfo(path).Length < minBytes) return false;
        }
        return true;
    }

    /// <summary>Скачать недостающие файлы пары (retry по зеркалам, прогресс по EstimatedBytes). Возвращает каталог пары.</summary>
    public async Task<string> EnsureDownloadedAsync(NmtPairEntry pair, IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        var dir = GetPairDirectory(pair);
        Directory.CreateDirectory(dir);
        // Progress is measured against the summed per-file estimates, not against the pair's
        // EstimatedTotalBytes.
        var totalBytes = pair.Files.Sum(f => f.EstimatedBytes);
        var doneBytes = 0L;

        foreach (var f in pair.Files)
        {
            var path = Path.Combine(dir, f.FileName);
            var minBytes = Math.Max(1024L, Math.Min(f.EstimatedBytes / 2, f.EstimatedBytes - 4096));
            // A file that is already valid still adds its estimate to the progress, so the
            // reported fraction covers the whole pair.
            if (File.Exists(path) && new FileInfo(path).Length >= minBytes) { doneBytes += f.EstimatedBytes; progress?.Report((float)doneBytes / totalBytes); continue; }
            Exception? last = null;
            var ok = false;
            // Mirrors are tried in listed order, and the loop stops at the first success.
            foreach (var url in f.MirrorUrls)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var tmp = path + ".tmp";
                try
                {
                    using var resp = await SharedClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    resp.EnsureSuccessStatusCode();
                    await using (var fs = File.Create(tmp)) await resp.Content.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
                    // Overwrite replaces a leftover file that was too small to pass the check
                    // above.
                    File.Move(tmp, path, overwrite: true);
                    ok = true; break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    last = ex;
                    DiagnosticsLogger.Warn("NmtModelStore", $"{f.FileName}: зеркало {url} не сработало ({ex.Message}) — пробуем следующее");
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* best-effort cleanup */ }
                }
            }
            // Only the last mirror's exception is kept as the inner exception; the earlier ones
            // appear only in the warning log.
            if (!ok) throw new InvalidOperationException($"Не удалось скачать {f.FileName} пары {pair.PairId} ни с одного зеркала", last);
            doneBytes += f.EstimatedBytes;
            // For ru-en, the report after the encoder alone is 51_628_446 / 113_997_661, about
            // 0.45.
            progress?.Report((float)doneBytes / totalBytes);
        }
        return dir;
    }
}
