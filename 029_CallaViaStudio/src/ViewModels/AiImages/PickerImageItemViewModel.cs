/*
 * Represents one picker result whose preview bitmap is supplied later through SetPreview. Its
 * insert URL is produced only when ResolveInsertUrlAsync calls the injected delegate. Deletion is
 * optional: CanDelete is true only when a delete delegate was passed in. The item owns whichever
 * bitmap it currently shows. SetPreview disposes the bitmap it replaces, Dispose releases the
 * current one, and after disposal any bitmap handed in is disposed instead of stored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Avalonia.Media.Imaging;

using CallaVia.Studio.Services.EditorApi;

namespace CallaVia.Studio.ViewModels.AiImages;

/// <summary>
/// Одно изображение-результат из стока/лицензионной библиотеки для
/// подстановки в AI Generator Pro. Превью устанавливается извне,
/// конечный URL разрешается только по запросу.
/// </summary>
public sealed class PickerImageItemViewModel : BaseViewModel, IDisposable
{
    private readonly Func<CancellationToken, Task<EditorApiResult<string>>> _resolveInsertUrl;
    private Bitmap? _preview;
    private bool _previewFailed;
    private bool _isSelected;
    private bool _disposed;

    public PickerImageItemViewModel(
        string previewUrl,
        Func<CancellationToken, Task<EditorApiResult<string>>> resolveInsertUrl,
        string? caption = null,
        string? attributionUrl = null,
        Func<CancellationToken, Task<bool>>? deleteAsync = null)
    {
        PreviewUrl = previewUrl;
        // Only the resolver delegate is checked for null; previewUrl and the optional arguments
        // are stored as given.
        _resolveInsertUrl = resolveInsertUrl ?? throw new ArgumentNullException(nameof(resolveInsertUrl));
        Caption = caption;
        AttributionUrl = attributionUrl;
        DeleteAsync = deleteAsync;
    }

    public string PreviewUrl { get; }

    public string? Caption { get; }

    public string? AttributionUrl { get; }

    public Func<CancellationToken, Task<bool>>? DeleteAsync { get; }

    public bool CanDelete => DeleteAsync is not null;

    public Bitmap? Preview
    {
        get => _preview;
        private set => SetProperty(ref _preview, value);
    }

    public bool PreviewFailed
    {
        get => _previewFailed;
        private set => SetProperty(ref _previewFailed, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Разрешает конечный URL для вставки результата в редактор.
    /// </summary>
    public Task<EditorApiResult<string>> ResolveInsertUrlAsync(CancellationToken ct)
        => _resolveInsertUrl(ct);

    public void SetPreview(Bitmap? bitmap)
    {
        // Once the item is disposed it takes ownership of an incoming bitmap only to release it,
        // so the bitmap is neither shown nor leaked.
        if (_disposed)
        {
            bitmap?.Dispose();
            return;
        }

        // A null bitmap marks the preview as failed and keeps whatever preview is already set.
        if (bitmap is null)
        {
            PreviewFailed = true;
            return;
        }

        var previous = _preview;
        Preview = bitmap;
        // Passing the same instance again must not dispose the bitmap that was just installed.
        if (!ReferenceEquals(previous, bitmap))
        {
            previous?.Dispose();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Clears the field directly rather than through the Preview setter.
        _preview?.Dispose();
        _preview = null;
    }
}
