namespace CallaVia.Studio.Services;

public interface IFileDialogService
{
    /// <summary>
    /// Returns null when the user cancels the dialog. Filters pair a display name with a pattern.
    /// </summary>
    Task<string?> ShowSaveDialogAsync(
        string title,
        string defaultExtension,
        IReadOnlyList<(string name, string pattern)> filters,
        string? suggestedFileName = null);

    /// <summary>
    /// Returns null when the user cancels the dialog.
    /// </summary>
    Task<string?> ShowOpenDialogAsync(
        string title,
        IReadOnlyList<(string name, string pattern)> filters);
}
