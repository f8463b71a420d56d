namespace CallaVia.Studio.Controls.Audio;

using System;
using Avalonia.Controls;
using CallaVia.Studio.Audio.Channels;
using CallaVia.Studio.ViewModels.Audio;

/// <summary>
/// Standalone editor for a single audio channel's monitoring, input mode
/// and filter settings.
/// </summary>
public partial class AudioFilterEditorWindow : Window
{
    public AudioFilterEditorWindow() => InitializeComponent();

    /// <summary>
    /// Opens the editor bound to a specific channel.
    /// </summary>
    public AudioFilterEditorWindow(AudioChannelViewModel channel)
        : this() => DataContext = channel;

    /// <summary>
    /// Opening the input-mode list stops automatic input channel detection on a microphone channel,
    /// so detection cannot change the mode while the user is choosing one.
    /// </summary>
    private void OnInputChannelModeDropDownOpened(object? sender, EventArgs args)
    {
        // Other channel types have no detection, so nothing happens.
        if (DataContext is AudioChannelViewModel channelViewModel &&
            channelViewModel.UnderlyingChannel is MicrophoneAudioChannel microphoneChannel)
        {
            microphoneChannel.CancelAutomaticInputChannelDetection();
        }
    }
}
