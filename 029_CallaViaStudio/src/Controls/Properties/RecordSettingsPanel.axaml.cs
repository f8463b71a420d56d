/*
 * Code-behind for a recording settings panel that pushes typed resolution and frame-rate text into
 * a RecordSettingsViewModel when a box loses focus or Enter is pressed. Both commit paths parse
 * with the current culture and accept only values at or above a minimum. They then rewrite the box
 * from the view model, so rejected text reverts to the stored value.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace CallaVia.Studio.Controls.Properties;

public partial class RecordSettingsPanel : UserControl
{
    public RecordSettingsPanel()
    {
        InitializeComponent();
        // Named controls and templates exist only after InitializeComponent has loaded the markup,
        // so these assignments must follow it.
        ContainerFormatInput.ItemTemplate = ContainerFormatTemplate;
        QualityPresetInput.ItemTemplate = QualityPresetTemplate;
        EncoderInput.ItemTemplate = EncoderTemplate;
        AudioTracksList.ItemTemplate = AudioTrackTemplate;
    }

    private void ResolutionInput_LostFocus(object? sender, RoutedEventArgs e)
    {
        CommitResolutionInput(sender);
    }

    private void ResolutionInput_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        CommitResolutionInput(sender);
        // Marking Enter handled stops the key from routing further.
        e.Handled = true;
    }

    private void CommitResolutionInput(object? sender)
    {
        if (sender is not TextBox textBox || DataContext is not ViewModels.RecordSettingsViewModel viewModel)
        {
            return;
        }

        // One method serves both boxes, and any box other than the width box is treated as height.
        var isWidthInput = ReferenceEquals(textBox, ResolutionWidthInput);
        // For example, "1920" sets the value, while "1" or "abc" leave the view model unchanged.
        if (int.TryParse(textBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) && value >= 2)
        {
            if (isWidthInput)
            {
                viewModel.SelectedWidth = value;
            }
            else
            {
                viewModel.SelectedHeight = value;
            }
        }

        // This shows the view model's value after the set, so invalid input reverts.
        textBox.Text = (isWidthInput ? viewModel.SelectedWidth : viewModel.SelectedHeight).ToString(CultureInfo.CurrentCulture);
    }

    private void FrameRateInput_LostFocus(object? sender, RoutedEventArgs e)
    {
        CommitFrameRateInput();
    }

    private void FrameRateInput_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        CommitFrameRateInput();
        e.Handled = true;
    }

    private void CommitFrameRateInput()
    {
        if (DataContext is not ViewModels.RecordSettingsViewModel viewModel)
        {
            return;
        }

        // A rate of 0 or a negative rate is rejected, and the box then shows the existing
        // FrameRate.
        if (int.TryParse(FrameRateInput.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var frameRate) && frameRate >= 1)
        {
            viewModel.FrameRate = frameRate;
        }

        FrameRateInput.Text = viewModel.FrameRate.ToString(CultureInfo.CurrentCulture);
    }
}
