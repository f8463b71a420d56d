using CallaVia.Studio.Audio;

namespace CallaVia.Studio.ViewModels.Audio;

/// <summary>
/// One of the six recording tracks a mixer source can be routed to: a bit of its track mask. A track
/// past the recording's track count is not used.
/// </summary>
public sealed class AudioTrackSlotViewModel(IAudioChannel channel, int index, Action save, Func<int> usedTrackCount) : BaseViewModel
{
    public int Index { get; } = index;

    public bool IsUsed => Index < usedTrackCount();

    public bool IsEnabled
    {
        get => (channel.AudioTrackMask & (1 << Index)) != 0;
        set
        {
            if (IsEnabled == value) return;
            channel.AudioTrackMask = (byte)(value ? channel.AudioTrackMask | (1 << Index) : channel.AudioTrackMask & ~(1 << Index));
            save();
            OnPropertyChanged();
        }
    }

    public string LabelInfo => $"{channel.Name}: {Index + 1}";
}
