namespace CallaVia.Studio.Services;

/// <summary>
/// The export's dialogs: choosing the format and its options, and running the export behind a
/// cancellable progress dialog.
/// </summary>
public interface IPresentationExportDialogService
{
    /// <summary>Null when the dialog is dismissed.</summary>
    Task<PresentationExportFormat?> ShowFormatDialogAsync();

    /// <summary>Null when the dialog is dismissed.</summary>
    Task<PresentationExportOptions?> ShowOptionsDialogAsync();

    /// <summary>Null when the user cancels; the export's result otherwise.</summary>
    Task<int?> RunExportAsync(
        Func<CancellationToken, IProgress<(int Current, int Total)>?, Task<int>> export,
        CancellationToken cancellationToken);
}
