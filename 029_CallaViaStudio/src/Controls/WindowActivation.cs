/*
 * Restores and activates a window on the UI thread, doing nothing if it is hidden and
 * un-minimizing it before activation.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace CallaVia.Studio.Controls;

internal static class WindowActivation
{
    internal static void BringToFront(Window window)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!window.IsVisible)
        {
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }
}
