/*
 * Shows Avalonia's save and open file pickers on the window supplied by the getter and returns the
 * chosen file's local path. A missing window or an empty choice gives null. Filters are given as
 * name and extension pairs and are turned into glob patterns.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace CallaVia.Studio.Services;

public sealed class AvaloniaFileDialogService(Func<Window?> windowGetter) : IFileDialogService
{
    /// <summary>
    /// The getter is called on every dialog, so the window may change or be absent between calls.
    /// </summary>
    private readonly Func<Window?> _windowGetter = windowGetter ?? throw new ArgumentNullException(nameof(windowGetter));

    public async Task<string?> ShowSaveDialogAsync(string title, string defaultExtension, IReadOnlyList<(string Name, string Extension)> filters, string? suggestedFileName = null)
    {
        Window? window = _windowGetter();
        // Without a window no dialog is shown, and the caller gets the same null as a cancel.
        if (window is null)
        {
            return null;
        }
        IStorageProvider storageProvider = window.StorageProvider;
        var options = new FilePickerSaveOptions
        {
            Title = title,
            DefaultExtension = defaultExtension,
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = [.. filters.Select(f => new FilePickerFileType(f.Name) { Patterns = [$"*.{f.Extension}"] })]
        };
        IStorageFile? file = await storageProvider.SaveFilePickerAsync(options);
        // Null when the picker returns no file.
        return file?.Path.LocalPath;
    }

    public async Task<string?> ShowOpenDialogAsync(string title, IReadOnlyList<(string Name, string Extensions)> filters)
    {
        Window? window = _windowGetter();
        if (window is null)
        {
            return null;
        }
        IStorageProvider storageProvider = window.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [.. filters.Select(f => CreateOpenFileType(f.Name, f.Extensions))]
        };
        IReadOnlyList<IStorageFile> result = await storageProvider.OpenFilePickerAsync(options);
        // Only the first file is used, since multiple selection is turned off.
        return result.Count > 0 ? result[0].Path.LocalPath : null;
    }

    /// <summary>
    /// Extensions are split on ';', trimmed, and empty entries are dropped. A lone "*" stays a
    /// wildcard. For example, "png; jpg;;*" gives "*.png", "*.jpg" and "*".
    /// </summary>
    internal static FilePickerFileType CreateOpenFileType(string name, string extensions)
    {
        return new FilePickerFileType(name)
        {
            Patterns = [.. extensions
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(extension => extension == "*" ? "*" : "*." + extension)]
        };
    }
}
