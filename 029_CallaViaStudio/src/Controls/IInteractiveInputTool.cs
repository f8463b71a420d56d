/*
 * Feeds wheel, key and text input to a tool; the flag on OnKey tells a press from a release.
 */
using Avalonia;
using Avalonia.Input;

namespace CallaVia.Studio.Controls;

public interface IInteractiveInputTool
{
    bool OnWheel(PointerWheelEventArgs e, Point pos);
    bool OnKey(KeyEventArgs e, bool down);
    bool OnText(string text);
}
