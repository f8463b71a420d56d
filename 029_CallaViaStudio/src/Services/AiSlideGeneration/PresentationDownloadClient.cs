using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.AiSlideGeneration;

/// <summary>
/// Downloads a completed AI presentation into a CallaVia-owned temporary file. The URL is never
/// logged and the returned file must be disposed by the caller after successful persistence is safe.
/// </summary>
public sealed class PresentationDownloadClient : IPresentationDownloadClient
{
    /// <summary>
    /// 250 MiB = 262,144,000 bytes, enforced both against Content-Length and while streaming.
    /// </summary>
    internal const long MaxDownloadBytes = 250L * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly Func<string> _temporaryFilePathFactory;

    /// <summary>Creates a downloader using normal TLS validation and streaming copying semantics.</summary>
    public PresentationDownloadClient(HttpClient http)
        : this(http, CreateTemporaryFilePath)
    {
    }

    /// <summary>Creates a downloader with an injectable temporary-file factory for lifecycle testing.</summary>
    internal PresentationDownloadClient(HttpClient http, Func<string> temporaryFilePathFactory)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _temporaryFilePathFactory = temporaryFilePathFactory
            ?? throw new ArgumentNullException(nameof(temporaryFilePathFactory));
    }

    /// <summary>Downloads an absolute HTTPS artifact URL. An empty artifact is rejected.</summary>
    public async Task<DownloadedPresentationFile> DownloadAsync(
        Uri downloadUri,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(downloadUri);
        // Only absolute HTTPS URLs without embedded credentials are fetched.
        if (!downloadUri.IsAbsoluteUri
            || downloadUri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(downloadUri.UserInfo))
        {
            throw new AiPresentationDownloadException(
                "Web API вернул небезопасный URL скачивания презентации.");
        }

        // The path is created before the try so every failure path can delete a partially written
        // file.
        var filePath = _temporaryFilePathFactory();
        try
        {
            // Reading headers only lets the size checks reject a file before its body is streamed.
            using var response = await _http
                .GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new AiPresentationDownloadException(
                    $"Не удалось скачать презентацию (HTTP {(int)response.StatusCode}).");

            // Content-Length may be absent; these checks then pass and the streaming loop enforces
            // the same limits.
            if (response.Content.Headers.ContentLength is <= 0)
            {
                throw new AiPresentationDownloadException("Web API вернул пустой файл презентации.");
            }

            if (response.Content.Headers.ContentLength is > MaxDownloadBytes)
            {
                throw new AiPresentationDownloadException(
                    "Файл презентации превышает допустимый размер.");
            }

            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // CreateNew fails if the path already exists, so an existing file is never
            // overwritten.
            await using var destination = new FileStream(
                filePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81_920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var buffer = new byte[81_920];
            long total = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read == 0)
                    break;

                total += read;
                // Checked before writing, so at most one buffer past the limit is read and none of
                // it reaches disk.
                if (total > MaxDownloadBytes)
                {
                    throw new AiPresentationDownloadException(
                        "Файл презентации превышает допустимый размер.");
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }

            await destination.FlushAsync(ct).ConfigureAwait(false);
            // Catches empty bodies when the server sent no Content-Length.
            if (total == 0)
                throw new AiPresentationDownloadException("Web API вернул пустой файл презентации.");
            return new DownloadedPresentationFile(filePath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is, so callers can tell it apart from download failures.
            TryDelete(filePath);
            throw;
        }
        catch (AiPresentationDownloadException)
        {
            TryDelete(filePath);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as network or disk errors, is wrapped with the original as
            // inner exception after cleanup.
            TryDelete(filePath);
            throw new AiPresentationDownloadException(
                "Не удалось скачать презентацию. Проверьте подключение к интернету.",
                ex);
        }
    }

    private static void TryDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
        catch (Exception ex)
        {
            // Cleanup failures are logged by exception type only, never with the path or URL, and
            // are not rethrown.
            DiagnosticsLogger.Warn("AiGeneration", $"Temporary presentation cleanup failed: {ex.GetType().Name}");
        }
    }

    private static string CreateTemporaryFilePath()
        => Path.Combine(Path.GetTempPath(), $"callavia-ai-{Guid.NewGuid():N}.vlsp");
}

/// <summary>Owns a downloaded VLSP until the caller decides it is safe to remove it.</summary>
public sealed class DownloadedPresentationFile : IAsyncDisposable
{
    private int _disposed;

    /// <summary>Creates ownership for a file already fully copied to local temporary storage.</summary>
    internal DownloadedPresentationFile(string filePath)
    {
        FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    /// <summary>Absolute path to the local VLSP file.</summary>
    public string FilePath { get; }

    /// <summary>Idempotently removes the temporary file.</summary>
    public ValueTask DisposeAsync()
    {
        // Interlocked.Exchange lets only the first of concurrent or repeated DisposeAsync calls
        // attempt deletion.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn("AiGeneration", $"Temporary presentation cleanup failed: {ex.GetType().Name}");
            }
        }

        return ValueTask.CompletedTask;
    }
}

/// <summary>Raised when the presentation cannot be downloaded into a temporary file.</summary>
public sealed class AiPresentationDownloadException(string message, Exception? innerException = null)
    : Exception(message, innerException)
{
}
