/*
 * Commits typed streaming resolution and frame rate to a StreamingSettingsViewModel taken from
 * DataContext when a box loses focus or Enter is pressed. Valid numbers go to the view model, then
 * the box is rewritten from the view model, so rejected input reverts to the current value.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class StreamingSettingsPanel : UserControl
{
    public StreamingSettingsPanel()
    {
        InitializeComponent();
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
        e.Handled = true;
    }

    private void CommitResolutionInput(object? sender)
    {
        // Returns without doing anything when the DataContext is not a StreamingSettingsViewModel,
        // leaving the typed text as it is.
        if (sender is not TextBox input || DataContext is not StreamingSettingsViewModel settings)
        {
            return;
        }

        var isWidth = ReferenceEquals(input, ResolutionWidthInput);
        // Width accepts 2 to 7680 and height accepts 2 to 4320; for example, a height of 5000 is
        // rejected and the box shows the old height again.
        var maximum = isWidth ? 7680 : 4320;
        if (int.TryParse(input.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) &&
            value >= 2 && value <= maximum)
        {
            if (isWidth)
            {
                settings.StreamingWidth = value;
            }
            else
            {
                settings.StreamingHeight = value;
            }
        }

        input.Text = (isWidth ? settings.StreamingWidth : settings.StreamingHeight)
            .ToString(CultureInfo.CurrentCulture);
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
        if (DataContext is not StreamingSettingsViewModel settings)
        {
            return;
        }

        // Only a lower bound of 1 applies, so "0" or non-numeric text leaves the frame rate
        // unchanged.
        if (int.TryParse(FrameRateInput.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var fps) && fps >= 1)
        {
            settings.StreamingFrameRate = fps;
        }

        FrameRateInput.Text = settings.StreamingFrameRate.ToString(CultureInfo.CurrentCulture);
    }
}
