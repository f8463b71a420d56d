/*
 * Asks a fixed download host whether a newer Studio build exists, fetches that build's changelog
 * and installer, and starts the installer. CheckAsync reads a tiny version text and passes it to
 * UpdateDecision.Evaluate. The two download methods accept caller-supplied URLs only when they
 * match that host and an exact path built from the version. Every response is checked again after
 * redirects. Text bodies are size-capped both by header and while streaming. The installer must
 * match checksum.sha256 and begin with MZ before it replaces any file.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.Update;

/// <summary>
/// Holds no per-call state beyond the client, version and runtime identifier captured in the
/// constructor.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private const string LatestVersionUrl = "https://dl.callavia.example/studio/latest/version";
    /// <summary>
    /// The reader allocates one extra byte, so a body of 65 bytes or more is caught without reading
    /// the rest.
    /// </summary>
    private const int MaxLatestVersionBytes = 64;
    private const int MaxChecksumBytes = 512;
    // Чтобы гигантский changelog.md (Content-Length или поток) не забил память десктопа (TOCTOU).
    private const int MaxChangelogBytes = 256 * 1024;
    /// <summary>
    /// Shared by the version check and the changelog download, and applied through linked token
    /// sources because the default client has no timeout of its own.
    /// </summary>
    private static readonly TimeSpan LatestVersionTimeout = TimeSpan.FromSeconds(30);
    private readonly HttpClient _http;
    private readonly string _runtimeIdentifier;

    public UpdateService(HttpClient? http = null, Version? currentVersion = null, string? runtimeIdentifier = null)
    {
        // With an infinite client timeout, each call's deadline comes only from its token, so the
        // installer download, which uses just the caller's token, is never cut off by the client.
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // Falls back from the argument to the assembly version, then to 0.0.0 when the assembly
        // has none.
        CurrentVersion = currentVersion ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        _runtimeIdentifier = runtimeIdentifier ?? RuntimeIdentifier.Current;
    }

    public Version CurrentVersion { get; }

    public async Task<UpdateDecision> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(LatestVersionTimeout);
            // The linked token fires on either caller cancellation or the 30-second timer, and the
            // catch filters below tell the two apart.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            using var response = await _http
                .GetAsync(LatestVersionUrl, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // RequestMessage.RequestUri is the final address after any redirects the handler
            // followed, so a redirect off the host or path fails here.
            if (!IsTrustedStudioUri(response.RequestMessage?.RequestUri, "latest/version"))
                throw new InvalidDataException("CDN перенаправил latest/version на недоверенный адрес");
            // The pattern matches only a present header above the cap; a missing header falls
            // through to the streaming cap in ReadLatestVersionAsync.
            if (response.Content.Headers.ContentLength is > MaxLatestVersionBytes)
                throw new InvalidDataException("latest/version превышает допустимый размер");
            var latestVersion = await ReadLatestVersionAsync(response, linkedCts.Token).ConfigureAwait(false);
            return UpdateDecision.Evaluate(CurrentVersion, _runtimeIdentifier, latestVersion);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only caller cancellation escapes; a timer cancellation falls to the next handler
            // instead.
            throw;
        }
        catch (OperationCanceledException ex)
        {
            DiagnosticsLogger.Warn("Update", $"проверка обновления превысила таймаут: {ex.Message}");
            // A timeout becomes a no-update decision that carries a reason, rather than an
            // exception.
            return new UpdateDecision(false, CurrentVersion, null, null, "проверка превысила таймаут");
        }
        catch (Exception ex)
        {
            // Status errors, redirect or size rejections and any failure inside Evaluate all end
            // as a no-update decision carrying the exception message.
            DiagnosticsLogger.Warn("Update", $"проверка обновления не удалась: {ex.Message}");
            return new UpdateDecision(false, CurrentVersion, null, null, $"проверка не удалась: {ex.Message}");
        }
    }

    public async Task<string?> DownloadChangelogAsync(string notesUrl, Version version, CancellationToken ct = default)
    {
        var normalizedVersion = version.ToString(3);
        // A malformed or foreign URL returns null without a request and without logging.
        if (!Uri.TryCreate(notesUrl, UriKind.Absolute, out var uri) ||
            !IsTrustedStudioUri(uri, $"{normalizedVersion}/changelog.md"))
            return null;

        try
        {
            using var timeoutCts = new CancellationTokenSource(LatestVersionTimeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            using var response = await _http
                .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            if (!IsTrustedStudioUri(response.RequestMessage?.RequestUri, $"{normalizedVersion}/changelog.md"))
                throw new InvalidDataException("CDN перенаправил changelog.md на недоверенный адрес");
            if (response.Content.Headers.ContentLength is > MaxChangelogBytes)
                throw new InvalidDataException("changelog.md превышает допустимый размер");

            await using var stream = await response.Content.ReadAsStreamAsync(linkedCts.Token).ConfigureAwait(false);
            // Byte-order-mark detection lets a UTF-16 or UTF-8-with-BOM file decode correctly,
            // with UTF-8 as the default.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: false);
            var buffer = new char[4096];
            var markdown = new StringBuilder();
            int n;
            // ReadAsync возвращает 0 по EOF → цикл заканчивается; отмена по ct и ранний отказ по переполнению.
            while ((n = await reader.ReadAsync(buffer.AsMemory(), linkedCts.Token).ConfigureAwait(false)) > 0)
            {
                markdown.Append(buffer, 0, n);
                // Counts the UTF-8 size of all text so far, not the characters, so a missing or
                // understated Content-Length still cannot exceed 256 KiB.
                if (Encoding.UTF8.GetByteCount(markdown.ToString()) > MaxChangelogBytes)
                    throw new InvalidDataException("changelog.md превышает допустимый размер");
            }
            // Normalisation receives the version so the markdown can be shaped for that release.
            return ChangelogMarkdown.Normalize(markdown.ToString(), version);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The timer's cancellation is not rethrown; it reaches the general catch and yields
            // null.
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn("Update", $"не удалось загрузить changelog.md: {ex.Message}");
            return null;
        }
    }

    // Качает в %TEMP%. Имя файла = последний сегмент URL — CDN отдаёт объекты
    // с именем версии. Перед сохранением сверяются размер, SHA-256 из
    // checksum.sha256 и заголовок Windows PE.
    public async Task<string?> DownloadInstallerAsync(
        UpdatePlatform platform,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        try
        {
            if (!Uri.TryCreate(platform.Url, UriKind.Absolute, out var uri))
            {
                DiagnosticsLogger.Error("Update", $"URL инсталлятора невалиден: {platform.Url}");
                return null;
            }
            // For a path ending in /1.4.2/callavia-studio-1.4.2-windows-x64.exe this gives the
            // bare file name, which then supplies the version and the expected paths.
            var fileName = Path.GetFileName(uri.LocalPath);
            // Имя = <version>/callavia-studio-<version>-windows-x64.exe, иначе отказ.
            if (!TryGetInstallerVersion(fileName, out var installerVersion) ||
                !IsTrustedStudioUri(uri, $"{installerVersion}/{fileName}") ||
                !Uri.TryCreate(platform.ChecksumUrl, UriKind.Absolute, out var checksumUri) ||
                !IsTrustedStudioUri(checksumUri, $"{installerVersion}/checksum.sha256"))
            {
                DiagnosticsLogger.Error("Update", $"URL инсталлятора или checksum отклонён: {platform.Url}; {platform.ChecksumUrl}");
                return null;
            }
            // The checksum is fetched before anything touches disk, so a bad or missing checksum
            // creates no files; its exceptions reach the outer catch and yield null.
            var expectedSha256 = await DownloadExpectedSha256Async(checksumUri, installerVersion, fileName, ct).ConfigureAwait(false);
            var temp = Path.Combine(Path.GetTempPath(), "CallaViaUpdates");
            Directory.CreateDirectory(temp);
            var target = Path.Combine(temp, fileName);
            // Writing to a .tmp sibling and moving it afterwards means the target name never holds
            // a partial or unverified file.
            var tmp = target + ".tmp";
            try
            {
                using (var resp = await _http.GetAsync(platform.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    // The install URL is re-validated against its final address, since the request
                    // uses the raw string and may be redirected.
                    if (!IsTrustedStudioUri(resp.RequestMessage?.RequestUri, $"{installerVersion}/{fileName}"))
                    {
                        DiagnosticsLogger.Error("Update", "CDN перенаправил инсталлятор на недоверенный адрес");
                        return null;
                    }
                    var contentLength = resp.Content.Headers.ContentLength;
                    // Without a Content-Length header, the platform's declared size drives
                    // progress, and no exact-length check is made.
                    var total = contentLength ?? platform.Size;

                    await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    await using var dst = File.Create(tmp);
                    // Hashing each chunk as it is written avoids reading the file a second time.
                    using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                    var buffer = new byte[81920];
                    long read = 0;
                    int n;
                    while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                        hash.AppendData(buffer, 0, n);
                        read += n;
                        // Reports 0.5 after 40960 of 81920 bytes; the clamp caps progress at 1
                        // when the server sends more than the declared size, and a non-positive
                        // total skips reporting.
                        if (total > 0) progress?.Report(Math.Clamp((double)read / total, 0, 1));
                    }
                    if (contentLength.HasValue && read != contentLength.Value)
                        throw new InvalidDataException($"размер инсталлятора не совпадает: получено {read}, ожидалось {contentLength.Value}");
                    var actualSha256 = hash.GetHashAndReset();
                    // The expected value is 32 bytes; FixedTimeEquals returns false on a length
                    // mismatch as well as a byte mismatch.
                    if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expectedSha256, actualSha256))
                        throw new InvalidDataException("SHA-256 инсталлятора не совпадает с checksum.sha256");
                }
                // Runs after the using block, so dst is flushed and closed before the file is
                // reopened and moved.
                if (!HasPortableExecutableHeader(tmp))
                    throw new InvalidDataException("загруженный файл не является Windows PE");
                // Overwriting replaces an earlier download of the same file name.
                File.Move(tmp, target, overwrite: true);
                progress?.Report(1);
                return target;
            }
            finally
            {
                // After a successful move the .tmp no longer exists, so this only removes files
                // left by a failure.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
        catch (OperationCanceledException)
        {
            // Unlike the other methods, every cancellation is rethrown here, whatever its source.
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("Update", $"скачивание обновления не удалось: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns false when the file is missing or the process cannot be started, and logs both
    /// cases.
    /// </summary>
    public bool LaunchInstaller(string installerPath)
    {
        try
        {
            if (!File.Exists(installerPath))
            {
                DiagnosticsLogger.Warn("Update", $"инсталлятор не найден: {installerPath}");
                return false;
            }
            // Shell execution lets the operating system open the .exe itself rather than through a
            // redirected child process.
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("Update", $"запуск инсталлятора не удался: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads at most 65 bytes, whatever the headers claim, then throws if the whole buffer was
    /// filled.
    /// </summary>
    private static async Task<string> ReadLatestVersionAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[MaxLatestVersionBytes + 1];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
        }
        if (total > MaxLatestVersionBytes)
            throw new InvalidDataException("latest/version превышает допустимый размер");
        // Strips a decoded byte-order mark and surrounding whitespace, so "1.4.2\r\n" becomes
        // "1.4.2".
        return Encoding.UTF8.GetString(buffer, 0, total)
            .Trim('\uFEFF', ' ', '\t', '\r', '\n');
    }

    /// <summary>
    /// Requires HTTPS, the one host (case-insensitive), port 443, an exact case-sensitive /studio/
    /// path, and no query or fragment.
    /// </summary>
    private static bool IsTrustedStudioUri(Uri? uri, string expectedRelativePath)
        => uri is { Scheme: "https" } &&
           string.Equals(uri.Host, "dl.callavia.example", StringComparison.OrdinalIgnoreCase) &&
           uri.IsDefaultPort &&
           string.Equals(uri.AbsolutePath, $"/studio/{expectedRelativePath}", StringComparison.Ordinal) &&
           string.IsNullOrEmpty(uri.Query) &&
           string.IsNullOrEmpty(uri.Fragment);

    private static bool TryGetInstallerVersion(string fileName, out string version)
    {
        version = "";
        const string prefix = "callavia-studio-";
        const string runtime = "-windows-x64.exe";
        if (!fileName.StartsWith(prefix, StringComparison.Ordinal) ||
            !fileName.EndsWith(".exe", StringComparison.Ordinal))
        {
            return false;
        }
        var runtimeSuffix = fileName.EndsWith(runtime, StringComparison.Ordinal) ? runtime : null;
        if (runtimeSuffix is null) return false;
        // For "callavia-studio-1.4.2-windows-x64.exe" the length is 37 - 16 - 16 = 5, which takes
        // "1.4.2"; a name with nothing between the prefix and the suffix gives 0 and is rejected.
        var length = fileName.Length - prefix.Length - runtimeSuffix.Length;
        if (length <= 0) return false;
        version = fileName.Substring(prefix.Length, length);
        // The extracted text must also parse as a version, so a name like
        // callavia-studio-beta-windows-x64.exe is rejected.
        return UpdateDecision.TryParseVersion(version, out _);
    }

    /// <summary>
    /// Expects sha256sum-style text holding one hex digest and the installer's file name, and
    /// returns the decoded 32-byte digest.
    /// </summary>
    private async Task<byte[]> DownloadExpectedSha256Async(
        Uri checksumUri,
        string installerVersion,
        string installerFileName,
        CancellationToken ct)
    {
        using var response = await _http
            .GetAsync(checksumUri, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (!IsTrustedStudioUri(response.RequestMessage?.RequestUri, $"{installerVersion}/checksum.sha256"))
            throw new InvalidDataException("CDN перенаправил checksum.sha256 на недоверенный адрес");
        if (response.Content.Headers.ContentLength is > MaxChecksumBytes)
            throw new InvalidDataException("checksum.sha256 превышает допустимый размер");
        var checksumText = await ReadBoundedTextAsync(response, MaxChecksumBytes, "checksum.sha256", ct)
            .ConfigureAwait(false);
        // A null separator array splits on any whitespace, so single spaces, double spaces and
        // tabs all yield the same two fields.
        var parts = checksumText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Strips the leading asterisk that sha256sum writes for binary mode, so "*name.exe"
        // matches "name.exe".
        var filename = parts.Length is 2 ? parts[1].StartsWith('*') ? parts[1][1..] : parts[1] : "";
        // Needs exactly two fields, a file name equal to the installer's, and a digest of 64
        // characters, the hex length of SHA-256.
        if (parts.Length is not 2 ||
            !filename.Equals(installerFileName, StringComparison.Ordinal) ||
            parts[0].Length is not (MaxLatestVersionBytes))
        {
            throw new InvalidDataException("checksum.sha256 имеет неверный формат или имя файла");
        }
        try
        {
            // Upper- and lower-case hex both decode; any other character raises FormatException,
            // which is rewrapped below.
            return Convert.FromHexString(parts[0]);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("checksum.sha256 содержит невалидный SHA-256", ex);
        }
    }

    /// <summary>
    /// Generalises the latest/version reader: it reads up to maxBytes + 1 bytes, throws naming the
    /// resource when over, and trims like the version text.
    /// </summary>
    private static async Task<string> ReadBoundedTextAsync(
        HttpResponseMessage response, int maxBytes, string resourceName, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[maxBytes + 1];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
        }
        if (total > maxBytes)
            throw new InvalidDataException($"{resourceName} превышает допустимый размер");
        return Encoding.UTF8.GetString(buffer, 0, total).Trim('\uFEFF', ' ', '\t', '\r', '\n');
    }

    private static bool HasPortableExecutableHeader(string path)
    {
        using var stream = File.OpenRead(path);
        // ReadByte returns -1 at end of stream, so an empty or one-byte file fails, and the second
        // byte is read only when the first is M.
        return stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';
    }

}
