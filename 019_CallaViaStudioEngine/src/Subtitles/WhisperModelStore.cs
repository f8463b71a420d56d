/*
 * Makes sure Whisper GGML model files are present in one models directory and reports where each
 * one is. There are two download routes. EnsureDownloadedAsync streams a model from Whisper.net's
 * GGML downloader into a ".part" file and then moves it into place.
 * EnsureDownloadedFromMirrorsAsync tries caller-supplied URLs in order through DownloadDirectAsync
 * and the shared HttpClient. Both treat an existing file of about a million bytes or more as
 * already valid and delete anything smaller before downloading again. Progress is reported as a
 * fraction from 0 to 1, measured against Content-Length or an estimated size and capped at 1.
 */
namespace CallaVia.Studio.Engine.Subtitles;

public sealed class WhisperModelStore
{
    private readonly string _modelsDirectory;

    public WhisperModelStore(string? modelsDirectory = null)
    {
        // Without an explicit directory, models go under the machine-wide common application data
        // folder, so every user account on the machine resolves to the same files.
        _modelsDirectory = modelsDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CallaVia", "Shared", "Models", "whisper");
    }

    public string ModelsDirectory => _modelsDirectory;

    public string GetModelPath(SubtitleModelType model)
        => Path.Combine(_modelsDirectory, FileName(model));

    public bool IsDownloaded(SubtitleModelType model)
    {
        var path = GetModelPath(model);
        // A file that exists but holds no more than 1,000,000 bytes counts as not downloaded.
        // EnsureDownloadedAsync then deletes it and fetches it again.
        if (!File.Exists(path)) return false;
        // Size check — GGML .bin > 1MB minimum
        var length = new FileInfo(path).Length;
        return length > 1_000_000;
    }

    /// <summary>
    /// Returns the actual byte length even when the file is below the validity threshold. It
    /// returns 0 only when the file is absent.
    /// </summary>
    public long GetModelSize(SubtitleModelType model)
    {
        var path = GetModelPath(model);
        return File.Exists(path) ? new FileInfo(path).Length : 0L;
    }

    public async Task<string> EnsureDownloadedAsync(
        SubtitleModelType model,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var path = GetModelPath(model);
        // A valid file short-circuits the download: progress jumps straight to 1 and no network
        // call is made.
        if (IsDownloaded(model))
        {
            progress?.Report(1f);
            return path;
        }

        // Partial download — likely a leftover file from interrupted previous attempt.
        // Replace it instead of attempting to continue (Whisper.net requires valid header).
        if (File.Exists(path))
            File.Delete(path);

        Directory.CreateDirectory(_modelsDirectory);
        var ggmlType = ToGgmlType(model);
        var estimated = EstimatedSize(model);

        // Downloads to a temporary file that is moved to the final path only when the copy
        // completes, so a cancelled or failed run never leaves a partial file at the final path.
        var tmpPath = path + ".part";
        using var stream = await Whisper.net.Ggml.WhisperGgmlDownloader.Default
            .GetGgmlModelAsync(ggmlType, Whisper.net.Ggml.QuantizationType.NoQuantization, cancellationToken);
        // 81920 = 5 * 16KB
        await using var dst = File.Create(tmpPath);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            total += read;
            // Progress is measured against the estimated size, not the real one. For Tiny the
            // estimate is 75 MiB (78,643,200 bytes), so after 39,321,600 bytes it reports 0.5. If
            // the real file is larger, the value stays at 1 until the end.
            progress?.Report(Math.Min(1f, (float)total / estimated));
        }
        // The temporary file must be flushed and its handle closed before File.Move can rename it.
        // Passing true for overwrite replaces whatever sits at the final path.
        await dst.FlushAsync(cancellationToken);
        await dst.DisposeAsync();
        File.Move(tmpPath, path, true);
        progress?.Report(1f);
        return path;
    }

    /// <summary>
    /// Values outside the listed cases throw ArgumentOutOfRangeException. Because of this,
    /// GetModelPath, IsDownloaded and both download paths also throw for them.
    /// </summary>
    private static string FileName(SubtitleModelType m) => m switch
    {
        SubtitleModelType.Tiny          => "ggml-tiny.bin",
        SubtitleModelType.Base          => "ggml-base.bin",
        SubtitleModelType.Small         => "ggml-small.bin",
        SubtitleModelType.Medium        => "ggml-medium.bin",
        SubtitleModelType.Large         => "ggml-large.bin",
        SubtitleModelType.LargeV2       => "ggml-large-v2.bin",
        SubtitleModelType.LargeV3       => "ggml-large-v3.bin",
        SubtitleModelType.LargeV3Turbo  => "ggml-large-v3-turbo.bin",
        _ => throw new ArgumentOutOfRangeException(nameof(m)),
    };

    /// <summary>
    /// The plain Large option maps to the downloader's LargeV1 type. Every other option maps to the
    /// type of the same name.
    /// </summary>
    private static Whisper.net.Ggml.GgmlType ToGgmlType(SubtitleModelType m) => m switch
    {
        SubtitleModelType.Tiny          => Whisper.net.Ggml.GgmlType.Tiny,
        SubtitleModelType.Base          => Whisper.net.Ggml.GgmlType.Base,
        SubtitleModelType.Small         => Whisper.net.Ggml.GgmlType.Small,
        SubtitleModelType.Medium        => Whisper.net.Ggml.GgmlType.Medium,
        SubtitleModelType.Large         => Whisper.net.Ggml.GgmlType.LargeV1,
        SubtitleModelType.LargeV2       => Whisper.net.Ggml.GgmlType.LargeV2,
        SubtitleModelType.LargeV3       => Whisper.net.Ggml.GgmlType.LargeV3,
        SubtitleModelType.LargeV3Turbo  => Whisper.net.Ggml.GgmlType.LargeV3Turbo,
        _ => throw new ArgumentOutOfRangeException(nameof(m)),
    };

    // Multi-URL fallback download: her mirror sirayla denenir,
    // hata/timeout durumunda sonrakine gecilir.
    public async Task<string> EnsureDownloadedFromMirrorsAsync(
        string fileName,
        IReadOnlyList<string> mirrorUrls,
        long estimatedBytes,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(_modelsDirectory, fileName);
        if (File.Exists(path))
        {
            var size = new FileInfo(path).Length;
            // Uses the same size test as IsDownloaded. A smaller file is treated as left over from
            // an interrupted attempt and is removed before any mirror is tried.
            if (size > 1_000_000) // zaten valid indirilmis
            {
                progress?.Report(1f);
                return path;
            }
            File.Delete(path); // partial indirmeyi sil, retry on download
        }

        var errors = new List<string>();
        // Mirrors are tried strictly in list order, and the first one that produces a large enough
        // file wins. With an empty list the loop never runs, and the method throws with a count of
        // 0.
        for (int i = 0; i < mirrorUrls.Count; i++)
        {
            var url = mirrorUrls[i];
            try
            {
                await DownloadDirectAsync(url, path, estimatedBytes, progress, cancellationToken).ConfigureAwait(false);
                if (new FileInfo(path).Length < 1_000_000)
                    throw new InvalidOperationException("Downloaded file too small (< 1MB) — partial / corrupt");
                progress?.Report(1f);
                return path;
            }
            catch (OperationCanceledException)
            {
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                throw;
            }
            catch (Exception ex)
            {
                // Failures are numbered from 1 in list order and joined with newlines into the
                // final exception message. The partial file is deleted so the next mirror starts
                // from an empty path.
                errors.Add($"#{i + 1} {url}: {ex.Message}");
                try { if (File.Exists(path)) File.Delete(path); } catch { }
            }
        }

        throw new InvalidOperationException(
            $"Все {mirrorUrls.Count} mirror'ов отвалились для {fileName}:\n{string.Join("\n", errors)}");
    }

    // Direct response stream → file. 30s icinde chunk gelmezse indirme
    // stall sayilir ve hata firlatilir (caller sonraki mirror'i dener).
    private static async Task DownloadDirectAsync(
        string url,
        string outputPath,
        long estimated,
        IProgress<float>? progress,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so a multi-gigabyte body is
        // streamed to disk rather than buffered in memory.
        using var response = await SharedClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode} {response.StatusCode}");

        // When the server sends no Content-Length, the caller's estimate becomes the progress
        // denominator.
        var total = response.Content.Headers.ContentLength ?? estimated;
        await using var src = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        await using var dst = File.Create(outputPath);
        var buf = new byte[81920];
        long downloaded = 0;
        long lastLog = Environment.TickCount64;

        while (true)
        {
            // Her chunk icin 30s timeout.
            using var chunkCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A new linked source is made for each read, so the 30-second limit restarts with
            // every chunk instead of covering the whole download, and the caller's token can still
            // cancel it.
            chunkCts.CancelAfter(TimeSpan.FromSeconds(30));
            int n;
            try
            {
                n = await src.ReadAsync(buf.AsMemory(), chunkCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter tells a stall apart from caller cancellation. A stall becomes an
                // ordinary failure, so the mirror loop moves on to the next URL. For example, a
                // stall after 52,428,800 bytes reports "Stalled at 50MB", using integer division.
                throw new InvalidOperationException($"Stalled at {downloaded / (1024 * 1024)}MB");
            }
            // A zero-byte read means the response body has ended.
            if (n <= 0) break;
            await dst.WriteAsync(buf.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
            downloaded += n;
            progress?.Report(Math.Min(1f, (float)downloaded / total));

            if (Environment.TickCount64 - lastLog > 2000)
            {
                lastLog = Environment.TickCount64;
            }
        }
        await dst.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    // Rough estimated model size — progress indicator helper.
    private static long EstimatedSize(SubtitleModelType m) => m switch
    {
        SubtitleModelType.Tiny          => 75L * 1024 * 1024,         //   75MB
        SubtitleModelType.Base          => 142L * 1024 * 1024,        //   142MB
        SubtitleModelType.Small         => 466L * 1024 * 1024,        //   466MB
        SubtitleModelType.Medium        => 1500L * 1024 * 1024,       // 1.5GB
        SubtitleModelType.Large         => 2900L * 1024 * 1024,       // 2.9GB
        SubtitleModelType.LargeV2       => 2900L * 1024 * 1024,       // 2.9GB
        SubtitleModelType.LargeV3       => 2900L * 1024 * 1024,       // 2.9GB
        SubtitleModelType.LargeV3Turbo  => 1500L * 1024 * 1024,       // 1.5GB
        _                               => 500L  * 1024 * 1024,
    };

    /// <summary>
    /// Shared client: SocketsHttpHandler with auto decompression, HTTP/1.1 exact.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
    })
    {
        // Large models can take a long time to fetch, so the timeout is set to an hour. The
        // exact-version policy keeps every request on HTTP/1.1, with no negotiation to another
        // version.
        Timeout = TimeSpan.FromMinutes(60), // Whisper large ~2.9 GB
        DefaultRequestVersion = System.Net.HttpVersion.Version11,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact,
    };
}
