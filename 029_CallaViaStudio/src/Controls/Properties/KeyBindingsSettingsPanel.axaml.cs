/*
 * Sends keyboard and mouse presses to a key-bindings settings view model while it is capturing a
 * binding, and cancels any capture when the panel leaves the visual tree. An input is consumed
 * only when the view model reports that it handled the press; otherwise the base control processes
 * it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class KeyBindingsSettingsPanel : UserControl
{
    public KeyBindingsSettingsPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Cancelling on detach keeps the view model from staying in capturing mode once the panel is
    /// gone.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is KeyBindingsSettingsViewModel viewModel)
            viewModel.CancelCapture();

        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (DataContext is KeyBindingsSettingsViewModel viewModel &&
            viewModel.IsCapturing &&
            viewModel.HandleKeyPress(e.Key, e.KeyModifiers))
        {
            // Marking the event handled stops further routing, so the captured key is not also
            // acted on elsewhere.
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (DataContext is KeyBindingsSettingsViewModel viewModel && viewModel.IsCapturing)
        {
            var point = e.GetCurrentPoint(this);
            var properties = point.Properties;
            var mouseInput = Models.MouseInput.None;

            // Only middle and the two extra side buttons map to inputs; left or right presses stay
            // None and fall through to the base handler.
            switch (properties.PointerUpdateKind)
            {
            case PointerUpdateKind.XButton1Pressed:
                mouseInput = Models.MouseInput.XButton1;
                break;
            case PointerUpdateKind.XButton2Pressed:
                mouseInput = Models.MouseInput.XButton2;
                break;
            case PointerUpdateKind.MiddleButtonPressed:
                mouseInput = Models.MouseInput.MiddleButton;
                break;
            }

            if (mouseInput != Models.MouseInput.None &&
                viewModel.HandleMousePress(mouseInput, e.KeyModifiers))
            {
                e.Handled = true;
                return;
            }
        }

        base.OnPointerPressed(e);
    }
}
