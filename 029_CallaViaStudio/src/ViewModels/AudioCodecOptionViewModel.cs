/*
 * Holds one recording audio codec with its display label and a bindable enabled flag that starts
 * true and raises a change notification when set.
 */
using Engine = CallaVia.Studio.Engine;

namespace CallaVia.Studio.ViewModels;

public sealed class AudioCodecOptionViewModel(Engine.RecordingAudioCodec codec, string label) : BaseViewModel
{
    private bool enabled = true;
    public Engine.RecordingAudioCodec Codec { get; } = codec;
    public string Label { get; } = label;
    public bool IsEnabled { get => enabled; set => SetProperty(ref enabled, value); }
}
