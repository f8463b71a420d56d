/*
 * Locates the Silero VAD model under a machine-wide shared data folder, or a given base directory,
 * and downloads it once. EnsureDownloadedAsync returns at once when a non-empty file exists.
 * Otherwise it streams the HTTP response into a .part file while reporting progress, moves that
 * file over the model path and removes any leftover .part. An empty model file counts as not
 * downloaded.
 */
namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Where the Silero VAD 5.1.2 ONNX model lives (beside the other shared subtitle models) and how it
/// is fetched: one ~2 MB file, written to a temporary name and moved in place when complete.
/// </summary>
public sealed class SileroVadModelStore
{
    private const string ModelUrl = "https://github.com/snakers4/silero-vad/raw/v5.1.2/src/silero_vad/data/silero_vad.onnx";
    /// <summary>
    /// One static client is shared by every store, and its five-minute timeout bounds each request.
    /// </summary>
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromMinutes(5) };

    public SileroVadModelStore(string? baseDir = null)
    {
        BaseDirectory = baseDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CallaVia", "Shared", "Models", "silero-vad");
    }

    public string BaseDirectory { get; }

    public string ModelPath => Path.Combine(BaseDirectory, "silero_vad.onnx");

    public bool IsDownloaded => File.Exists(ModelPath) && new FileInfo(ModelPath).Length > 0;

    public async Task<string> EnsureDownloadedAsync(
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (IsDownloaded)
        {
            progress?.Report(1f);
            return ModelPath;
        }
        Directory.CreateDirectory(BaseDirectory);
        var partial = ModelPath + ".part";
        try
        {
            using var response = await SharedClient
                .GetAsync(ModelUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A non-success status throws before any file is created.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Silero VAD download: HTTP {(int)response.StatusCode} {response.StatusCode}");
            var total = response.Content.Headers.ContentLength;
            // Both streams close at the end of this block, so the file is complete and closed
            // before it is moved.
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = File.Create(partial))
            {
                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    written += read;
                    // Progress is reported only when the length is known. With 2,000,000 bytes
                    // expected and 81,920 written it reports 0.04096, clamped at 1.
                    if (total is > 0) progress?.Report((float)Math.Min(1.0, written / (double)total.Value));
                }
            }
            File.Move(partial, ModelPath, overwrite: true);
        }
        finally
        {
            // This removes the partial file after a failed or cancelled download. After a
            // successful move no .part remains.
            if (File.Exists(partial)) File.Delete(partial);
        }
        progress?.Report(1f);
        return ModelPath;
    }
}
