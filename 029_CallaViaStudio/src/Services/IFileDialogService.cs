namespace CallaVia.Studio.Services;

public interface IFileDialogService
{
    /// <summary>
    /// Returns null when the user cancels the dialog. Filters pair a display name with an extension
    /// ("*" for all files).
    /// </summary>
    Task<string?> ShowSaveDialogAsync(
        string title,
        string defaultExtension,
        IReadOnlyList<(string Name, string Extension)> filters,
        string? suggestedFileName = null);

    /// <summary>
    /// Returns null when the user cancels the dialog. Each filter's extensions are separated by
    /// semicolons.
    /// </summary>
    Task<string?> ShowOpenDialogAsync(
        string title,
        IReadOnlyList<(string Name, string Extensions)> filters);
}
