/*
 * Sets each toolbar button's tooltip to a localized label followed by the enabled shortcuts bound
 * to that button's tool action. It walks the logical tree under root and picks an action and
 * resource key from each button's CommandParameter. Two button names then override that choice.
 * The tooltip is stored as a plain string, so it only changes when Refresh runs again.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using Avalonia.Input;
using AvaloniaKey = Avalonia.Input.Key;

namespace CallaVia.Studio.Controls.Layout;

internal static class ToolShortcutHints
{
    public static void Refresh(Control root, IKeyBindingService? source)
    {
        foreach (var button in root.GetLogicalDescendants().OfType<Button>())
        {
            (KeyBindingAction?, string?) hint = button.CommandParameter switch
            {
                InkTool.SelectMove => (KeyBindingAction.SelectSelectionTool, "ToolSelection"),
                InkTool.None => (KeyBindingAction.SelectInteractTool, "ToolInteract"),
                InkTool.VectorEraser or InkTool.BitmapEraser => (KeyBindingAction.SelectEraserTool, "ToolVectorEraser"),
                InkTool.Ink => (KeyBindingAction.SelectDrawingTool, "ToolDrawing"),
                InkTool.Line => (KeyBindingAction.SelectLineTool, "GeometricLineToolTip"),
                InkTool.Rectangle => (KeyBindingAction.SelectRectangleTool, "GeometricShapeToolTip"),
                _ => (null, null)
            };
            // These name checks run after the CommandParameter switch, so they win over whatever
            // the switch picked.
            if (button.Name == "EraserToolButton")
            {
                hint = (KeyBindingAction.SelectEraserTool, "ToolVectorEraser");
            }
            if (button.Name == "RecordToggleButton")
            {
                hint = (KeyBindingAction.StartStopRecording, "ToolbarRecordHint");
            }
            // A button with no mapping keeps its existing tooltip unchanged.
            if (hint.Item1 is not { } action || hint.Item2 is not { } resourceKey)
            {
                continue;
            }
            // The control's resources are tried first, and the LocalizationManager lookup is used
            // only when no string resource is found.
            var label = root.FindResource(resourceKey) as string ?? LocalizationManager.Instance.Get(resourceKey);
            // A null source gives an empty list, so the tooltip is just the label. Disabled
            // bindings and bindings with no key or mouse button are dropped. Distinct stops the
            // same combo from being shown twice.
            var bindings = source?.GetBindingsForAction(action)
                .Where(binding => binding.IsEnabled &&
                                  (binding.InputType == InputType.Mouse
                                      ? binding.MouseButton != CallaVia.Studio.Models.MouseInput.None
                                      : binding.Key != AvaloniaKey.None))
                .Select(binding => binding.GetKeyCombo())
                .Distinct()
                .ToArray() ?? Array.Empty<string>();
            // For example, a label L with combos A and B becomes "L · A / B".
            ToolTip.SetTip(button, bindings.Length == 0 ? label : $"{label} · {string.Join(" / ", bindings)}");
        }
    }
}
