using System.ComponentModel;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.ViewModels.Animation;

/// <summary>
/// The animation entry selected in the inspector and the timeline, shared so that picking it in
/// one shows it in the other.
/// </summary>
public sealed class AnimationEntrySelection : INotifyPropertyChanged
{
    private AnimationEntry? _selectedEntry;

    public AnimationEntry? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (ReferenceEquals(_selectedEntry, value)) return;
            _selectedEntry = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedEntry)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
