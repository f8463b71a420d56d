/*
 * An Avalonia window that uses a supplied AudioMixerViewModel as its binding context and closes
 * itself from a click handler.
 */
using Avalonia;
using Avalonia.Controls;
using CallaVia.Studio.ViewModels.Audio;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class AdvancedAudioPropertiesDialog : Window
{
    public AdvancedAudioPropertiesDialog()
    {
        InitializeComponent();
    }

    public AdvancedAudioPropertiesDialog(AudioMixerViewModel mixer) : this()
    {
        // The this() chain loads the markup first, so the mixer becomes the binding source for
        // already-built controls.
        DataContext = mixer;
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }
}
