using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Services;
using CallaVia.Studio.Subtitles;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// The recognition model picker of the takes workspace: the registry's models, and the one the
/// subtitle settings name, which subtitle jobs read when they start.
/// </summary>
public sealed class TakeSubtitleModelsViewModel(AppSettings? settings) : BaseViewModel
{
    private readonly SubtitleSettings _local = new();

    public IReadOnlyList<SubtitleModelEntry> Models { get; } =
        SubtitleModelRegistry.All.Values.OrderBy(model => model.DisplayName, StringComparer.CurrentCulture).ToArray();

    private SubtitleSettings Settings => settings?.SubtitleSettings ?? _local;

    public SubtitleModelEntry? SelectedModel
    {
        get => Models.FirstOrDefault(model => model.Id == Settings.ModelId);
        set
        {
            if (value == null || value.Id == Settings.ModelId) return;
            Settings.ModelId = value.Id;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelectedModel));
        }
    }

    public bool HasSelectedModel => SelectedModel != null;
}
