using CallaVia.Studio.Engine;

namespace CallaVia.Studio.ViewModels;

/// <summary>Codec option with availability state for visible-disabled UI.</summary>
public sealed class CodecOptionViewModel : BaseViewModel
{
    /// <summary>
    /// Options start selectable; callers switch this off to show a codec as visible but disabled
    /// instead of hiding it.
    /// </summary>
    private bool _isEnabled = true;

    /// <summary>Creates an enabled codec option.</summary>
    public CodecOptionViewModel(VideoCodec codec, string label)
    {
        Codec = codec;
        Label = label;
    }

    /// <summary>The encoder strategy represented by this option.</summary>
    public VideoCodec Codec { get; }

    /// <summary>Target-safe codec label.</summary>
    public string Label { get; }

    /// <summary>Whether the codec can be selected.</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        // SetProperty raises change notification, so bound controls update their enabled state
        // when availability changes.
        set => SetProperty(ref _isEnabled, value);
    }
}
