using Avalonia.Controls;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

public partial class StreamingSettingsView : UserControl
{
    public StreamingSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fires again when the index is reset to -1 below; the null SelectedItem check stops that
    /// second pass from applying anything.
    /// </summary>
    private void ResolutionPreset_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Does nothing unless the DataContext is the streaming view model.
        if (DataContext is StreamingSettingsViewModel viewModel && sender is ComboBox comboBox)
        {
            var selectedPreset = comboBox.SelectedItem as string;
            if (selectedPreset != null)
            {
                // Apply the preset resolution
                viewModel.ApplyResolutionPreset(selectedPreset);
                
                // Clear the selection after applying the preset
                // This ensures the ComboBox shows the placeholder text, not the selected preset
                comboBox.SelectedIndex = -1;
            }
        }
    }
}
