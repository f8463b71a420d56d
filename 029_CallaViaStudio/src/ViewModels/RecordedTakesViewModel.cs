using System.Collections.ObjectModel;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// The takes recorded in this session, newest first, for the takes workspace: a take is played,
/// accepted (kept where it was written) or rejected (moved into a "Rejected" folder beside it).
/// </summary>
public sealed class RecordedTakesViewModel : BaseViewModel
{
    internal const string RejectedFolderName = "Rejected";
    private RecordedTakeItem? _selectedTake;

    public RecordedTakesViewModel(Services.AppSettings? settings = null) => Subtitles = new(settings);

    public ObservableCollection<RecordedTakeItem> Takes { get; } = [];

    /// <summary>The recognition model that the workspace's subtitle jobs use.</summary>
    public TakeSubtitleModelsViewModel Subtitles { get; }

    public RecordedTakeItem? SelectedTake
    {
        get => _selectedTake;
        set => SetProperty(ref _selectedTake, value);
    }

    /// <summary>Raised after a new take joined the list.</summary>
    public event Action<RecordedTakeItem>? RecordingTakeRegistered;

    /// <summary>Raised when a take should be shown in the preview.</summary>
    public event Action<RecordedTakeItem>? PreviewRequested;

    /// <summary>
    /// Adds the file at <paramref name="path"/> as the newest take; a blank path or one already
    /// listed adds nothing.
    /// </summary>
    public void RegisterTake(string path, TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(path)
            || Takes.Any(take => string.Equals(take.FilePath, path, StringComparison.Ordinal)))
            return;
        var recordedAt = File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.Now;
        var take = new RecordedTakeItem(path, duration, recordedAt);
        Takes.Insert(0, take);
        RecordingTakeRegistered?.Invoke(take);
    }

    public void Play(RecordedTakeItem take)
    {
        ArgumentNullException.ThrowIfNull(take);
        SelectedTake = take;
        PreviewRequested?.Invoke(take);
    }

    /// <summary>The take stays where it was recorded and leaves the list of takes to review.</summary>
    public void Accept(RecordedTakeItem take)
    {
        ArgumentNullException.ThrowIfNull(take);
        Remove(take);
    }

    /// <summary>
    /// Moves the take's file into the "Rejected" folder beside it and drops it from the list; when
    /// the move fails the take stays listed with the error shown on it.
    /// </summary>
    public void Reject(RecordedTakeItem take)
    {
        ArgumentNullException.ThrowIfNull(take);
        if (!take.CanReject) return;
        try
        {
            if (File.Exists(take.FilePath))
            {
                var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(take.FilePath))!, RejectedFolderName);
                Directory.CreateDirectory(folder);
                File.Move(take.FilePath, UniquePath(folder, Path.GetFileName(take.FilePath)));
            }
            take.SetRejectError(null);
            Remove(take);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DiagnosticsLogger.Warn(nameof(RecordedTakesViewModel), $"Reject failed for {take.FilePath}: {exception.Message}");
            take.SetRejectError(exception.Message);
        }
    }

    private void Remove(RecordedTakeItem take)
    {
        Takes.Remove(take);
        if (ReferenceEquals(SelectedTake, take)) SelectedTake = Takes.FirstOrDefault();
    }

    private static string UniquePath(string folder, string fileName)
    {
        var target = Path.Combine(folder, fileName);
        for (var index = 2; File.Exists(target); index++)
            target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)} ({index}){Path.GetExtension(fileName)}");
        return target;
    }
}
