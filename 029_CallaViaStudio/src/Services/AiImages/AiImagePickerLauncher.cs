/*
 * Opens the image-picker window for one of two targets: replacing the picture of an existing image
 * element, or setting a camera background. It also gives the window a preview loader for its
 * tiles. Each open builds a target object, wraps it with the generation, media and stock clients
 * in a view model, and shows the window. Preview loading sends a URL either to the editor
 * downloader or to a dedicated HttpClient. That client fetches only HTTPS thumbnails from
 * Wikimedia or Wikipedia subdomains and checks status, content type and a 15 MB size cap. Posting
 * to the Avalonia UI thread is passed down as a dispatch delegate so a target can apply its result
 * there.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.AiImages;

namespace CallaVia.Studio.Services.AiImages;

/// <summary>
/// Точка входа UI→сервисный слой для AI-картинок: открывает модалку выбора изображения для замены
/// картинки элемента сцены или для фона камеры и загружает превью плиток.
/// </summary>
public sealed class AiImagePickerLauncher
{
    /// <summary>Предел размера тела ответа для внешней миниатюры (15 МБ).</summary>
    private const long MaxThumbBytes = 15L * 1024 * 1024;

    /// <summary>User-Agent для запросов миниатюр со стоковых хостов.</summary>
    internal const string StockThumbnailUserAgent =
        "CallaVia-Studio/1.0 (+https://mediastudio.example)";

    private readonly IImageGenerationClient _imageGen;
    private readonly IMediaLibraryClient _media;
    private readonly IStockSearchClient _stock;
    private readonly IEditorImageDownloader _downloader;
    /// <summary>
    /// Used only for external thumbnails; one instance lives as long as the launcher and is reused
    /// by every preview request.
    /// </summary>
    private readonly HttpClient _thumbHttp;

    public AiImagePickerLauncher(
        IImageGenerationClient imageGen,
        IMediaLibraryClient media,
        IStockSearchClient stock,
        IEditorImageDownloader downloader)
    {
        // Redirects are not followed, so a 3xx answer reaches the status check in
        // FetchExternalThumbAsync as a non-success and is never fetched from another host.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // A thumbnail request that gets no response within 30 seconds fails with a timeout, which
        // LoadPreviewAsync turns into a placeholder.
        client.Timeout = TimeSpan.FromSeconds(30);
        _thumbHttp = client;

        _imageGen = imageGen ?? throw new ArgumentNullException(nameof(imageGen));
        _media = media ?? throw new ArgumentNullException(nameof(media));
        _stock = stock ?? throw new ArgumentNullException(nameof(stock));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
    }

    /// <summary>Открывает модалку в режиме замены для выделенной image-карточки сцены.</summary>
    public void OpenForReplace(
        MainViewModel main,
        Scene scene,
        SceneElement element,
        IElementProperties properties,
        Avalonia.Controls.Window? owner)
    {
        // Null arguments make the call a silent no-op rather than an exception, unlike
        // OpenForCameraBackground.
        if (main is null || scene is null || element is null || properties is null)
        {
            return;
        }

        // Also returns silently when no project is loaded with its resource manager and operation
        // scopes, when the element is not an image, or when the passed properties are not
        // ImageProperties matching the element's own Properties.
        if (main.Project?.Project is null
            || main.Project.ResourceManager is null
            || main.Project.OperationScopes is null
            || element.Type != ElementType.Image
            || properties is not ImageProperties imageProperties
            || element.Properties != properties)
        {
            return;
        }

        // Posts work onto the Avalonia UI thread without waiting for it; the replace target uses
        // this to change the element there.
        Action<Action> dispatch = action => Dispatcher.UIThread.Post(action);
        var target = new ImageElementReplaceTarget(
            _downloader,
            main.Project.Project,
            main.Project.ResourceManager,
            main.Project.OperationScopes,
            scene,
            element,
            imageProperties,
            dispatch);
        OpenWindow(target, owner, dispatch);
    }

    /// <summary>
    /// Открывает модалку выбора изображения для фона камеры (см. <see cref="CameraBackgroundService"/>).
    /// </summary>
    public void OpenForCameraBackground(CameraBackgroundService backgrounds, Avalonia.Controls.Window? owner)
    {
        ArgumentNullException.ThrowIfNull(backgrounds);
        Action<Action> dispatch = action => Dispatcher.UIThread.Post(action);
        // This target gets no dispatch delegate; it hands files straight to the background
        // service.
        var target = new CameraBackgroundImagePickerTarget(_downloader, backgrounds);
        OpenWindow(target, owner, dispatch);
    }

    /// <summary>Создаёт ViewModel и показывает модалку поверх <paramref name="owner"/>.</summary>
    private void OpenWindow(IImagePickerTarget target, Avalonia.Controls.Window? owner, Action<Action> dispatch)
    {
        // LoadPreviewAsync is passed as a delegate, so every tile preview goes through this
        // launcher's host rules and size cap.
        var viewModel = new AiImagePickerViewModel(
            _imageGen, _media, _stock, target, LoadPreviewAsync, dispatch);

        var window = new AiImagePickerWindow { DataContext = viewModel };
        // With an owner the window is modal over it, but the returned task is not awaited, so this
        // method returns as soon as the window opens; without an owner it opens as an ordinary
        // window.
        if (owner is not null)
        {
            window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }

    /// <summary>
    /// The match is on a suffix that includes the leading dot, case-insensitively, so a bare domain
    /// with no subdomain does not match.
    /// </summary>
    private static bool IsAllowedThumbHost(string host) =>
        // поддомены wikimedia.org и wikipedia.org
        host.EndsWith(".wikimedia.org", StringComparison.OrdinalIgnoreCase)
        || host.EndsWith(".wikipedia.org", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the body bytes or null, and each rejection is logged with the host only. Network
    /// errors and cancellation are not caught here; they propagate to LoadPreviewAsync, which turns
    /// them into null.
    /// </summary>
    private async Task<byte[]?> FetchExternalThumbAsync(string url, CancellationToken ct)
    {
        // Только https и разрешённые хосты; прочие URL не доходят до сети.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl) ||
            parsedUrl.Scheme != Uri.UriSchemeHttps ||
            !IsAllowedThumbHost(parsedUrl.Host))
        {
            DiagnosticsLogger.Warn("AiImagePicker",
                "Stock thumbnail URL was rejected by the trusted-host policy.");
            return null;
        }

        // Only headers are awaited first, so status, content type and declared length are checked
        // before any body is downloaded.
        using var request = CreateExternalThumbnailRequest(parsedUrl);
        using var resp = await _thumbHttp
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            DiagnosticsLogger.Warn("AiImagePicker",
                $"Stock thumbnail request to {parsedUrl.Host} returned {(int)resp.StatusCode}.");
            return null;
        }

        var contentType = resp.Content.Headers.ContentType?.MediaType;
        if (contentType is null ||
            !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            DiagnosticsLogger.Warn("AiImagePicker",
                $"Stock thumbnail from {parsedUrl.Host} returned an invalid content type.");
            return null;
        }

        // A declared length above the cap is refused at once; a missing length passes here and is
        // bounded by ReadCappedAsync while reading.
        var contentLength = resp.Content.Headers.ContentLength;
        if (contentLength is > MaxThumbBytes)
        {
            DiagnosticsLogger.Warn("AiImagePicker",
                $"Stock thumbnail from {parsedUrl.Host} exceeds the size limit.");
            return null;
        }
        return await ReadCappedAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a GET with the fixed User-Agent without sending it; the caller owns and disposes the
    /// message.
    /// </summary>
    internal static HttpRequestMessage CreateExternalThumbnailRequest(Uri uri)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd(StockThumbnailUserAgent);
        return request;
    }

    /// <summary>
    /// Загружает превью плитки: с собственных хостов — через загрузчик редактора, с прочих —
    /// через <see cref="FetchExternalThumbAsync"/>. Любая ошибка оставляет плейсхолдер.
    /// </summary>
    private async Task<Bitmap?> LoadPreviewAsync(string url, CancellationToken ct)
    {
        try
        {
            byte[]? bytes;
            // URLs on the studio's own host suffix go through the editor downloader without the
            // https and host checks. Everything else, including strings that do not parse as
            // absolute URIs, goes to FetchExternalThumbAsync, which rejects the unparsable ones.
            if (Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl)
                && parsedUrl.Host.EndsWith(".mediastudio.example", StringComparison.OrdinalIgnoreCase))
            {
                var download = await _downloader.DownloadBytesAsync(url, ct).ConfigureAwait(false);
                // A failed download yields null and so the placeholder.
                bytes = download.Success ? download.Value : null;
            }
            else
            {
                bytes = await FetchExternalThumbAsync(url, ct).ConfigureAwait(false);
            }

            if (bytes is null)
            {
                return null;
            }

            // Decode failures from the loader land in the general catch below and also give null.
            return ImageBitmapLoader.Load(bytes);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch
        {
            // Missing or corrupt thumbnail just leaves the placeholder; the tile still works.
            return null;
        }
    }

    /// <summary>Читает тело ответа, прерываясь при превышении <see cref="MaxThumbBytes"/>.</summary>
    private static async Task<byte[]?> ReadCappedAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        // Reads in chunks of 81920 bytes; against the 15,728,640-byte cap that allows 192 full
        // chunks before the limit can trip.
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before each write, so the buffer never grows past the cap. For
            // example, a 15,728,641-byte body sent without Content-Length returns null on its last
            // chunk.
            if (buffer.Length + read > MaxThumbBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
