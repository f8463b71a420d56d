/*
 * Builds a scrollable popup editor for one keyframe of a timeline row. It reads the frame, the
 * value and the Bezier handles from the view model's key-details track, and shows inputs chosen by
 * the value's runtime type. On Apply it rebuilds the value and the tangents and sends them back
 * through ApplyKeyDetails; the close callback runs only when that call returns true. Create
 * returns null when the index is out of range, when the type has no editor, or when a component
 * cannot be held as a decimal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Controls.Animation;

internal static class AnimationKeyFrameEditor
{
    public static Control? Create(
        AnimationTimelineViewModel vm,
        AnimationTimelineRow row,
        int index,
        Action close)
    {
        var track = vm.KeyDetailsTrack(row);
        if (track is null || index < 0 || index >= track.Count) return null;
        var frame = track.Frame(index);
        var value = track.Value(index);
        var panel = new StackPanel { Spacing = 8, MinWidth = 300 };
        panel.Children.Add(new TextBlock { Text = L("TimelineKeyFrameEdit") });
        var numbers = new List<NumericUpDown>();
        // Flattens the value into doubles, one per input. For example, ColorRgba(255,128,0,255)
        // gives [255,128,0,255]. Bool and string give an empty array because they use the toggle
        // or the text box instead.
        var components = value switch
        {
            Vector2D point => new[] { point.X, point.Y },
            Rect2D rect => new[] { rect.X, rect.Y, rect.Width, rect.Height },
            ColorRgba color => new[] { (double)color.R, color.G, color.B, color.A },
            bool => Array.Empty<double>(),
            float or double or int or byte => new[] { Convert.ToDouble(value) },
            _ => Array.Empty<double>()
        };
        var toggle = new ToggleSwitch { IsChecked = value is true, OnContent = string.Empty, OffContent = string.Empty };
        var text = new TextBox { Text = value as string, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 44 };
        if (value is bool) panel.Children.Add(toggle);
        else if (value is string) panel.Children.Add(text);
        else if (components.Length == 0) return null;
        // NumericUpDown works in decimal, so the cast below would throw for NaN, infinity or
        // out-of-range doubles. Such values reject the whole editor, and so do values exactly at
        // the decimal bounds.
        if (components.Any(component => !double.IsFinite(component) ||
            component <= (double)decimal.MinValue || component >= (double)decimal.MaxValue))
        {
            return null;
        }
        for (var i = 0; i < components.Length; i++)
        {
            var label = components.Length == 1 ? L("TimelineKeyFrameValue") :
                value is ColorRgba ? ((string[])["R", "G", "B", "A"])[i] :
                ((string[])["X", "Y", L("Width"), L("Height")])[i];
            // Colour channels and bytes get 0–255 with step 1, and ints get the int range with
            // step 1. Every other type gets the full decimal range with step 0.01.
            var input = new NumericUpDown
            {
                Value = (decimal)components[i],
                Minimum = value is ColorRgba or byte ? 0m : value is int ? int.MinValue : decimal.MinValue,
                Maximum = value is ColorRgba or byte ? 255m : value is int ? int.MaxValue : decimal.MaxValue,
                Increment = value is ColorRgba or byte or int ? 1m : 0.01m,
                FormatString = "0.####",
                MinHeight = 44,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            numbers.Add(input);
            panel.Children.Add(new TextBlock { Text = label });
            panel.Children.Add(input);
        }
        var previous = index > 0 ? track.Handles(index - 1) : null;
        var current = track.Handles(index);
        // This is the span in seconds back to the previous key. The first key gets 0, which leaves
        // the curve editor disabled and unpositioned.
        var duration = index <= 0 ? 0d : (track.Time(index) - track.Time(index - 1)).TotalSeconds;
        var curve = new AnimationBezierEditor();
        var useCurve = new CheckBox { Content = L("TimelineKeyFrameCurve"), IsChecked = previous?.UseOut == true || current?.UseIn == true, IsEnabled = duration > 0 && value is not bool and not string && track.Entry.IsPropertyAnimation, MinHeight = 44 };
        // Tangents are rebuilt only when the user touches the checkbox or the curve. Otherwise the
        // original handles are passed through unchanged.
        var curveDirty = false;
        if (duration > 0)
        {
            var outHandle = previous?.UseOut == true ? previous.Value.Out : BezierTangent.Auto;
            var inHandle = current?.UseIn == true ? current.Value.In : BezierTangent.Auto;
            // Maps the handles into a unit square. With a 2 s span, an out handle of (0.5 s, 0.2)
            // gives First (0.25, 0.2), and an in handle of (-0.5 s, -0.1) gives Second (0.75,
            // 0.9). Auto handles sit at the thirds of the straight line.
            curve.First = outHandle.IsAuto ? new Point(1d / 3d, 0) : new Point(Math.Clamp(outHandle.DeltaTime / duration, 0, 1), outHandle.DeltaValue);
            curve.Second = inHandle.IsAuto ? new Point(2d / 3d, 1) : new Point(Math.Clamp(1d + inHandle.DeltaTime / duration, 0, 1), 1f + inHandle.DeltaValue);
        }
        curve.IsEnabled = useCurve.IsEnabled && useCurve.IsChecked == true;
        useCurve.IsCheckedChanged += (_, _) =>
        {
            curveDirty = true;
            curve.IsEnabled = useCurve.IsEnabled && useCurve.IsChecked == true;
        };
        curve.CurveChanged += (_, _) => curveDirty = true;
        panel.Children.Add(useCurve);
        panel.Children.Add(curve);
        var apply = new Button { Content = L("TimelineKeyFrameApply"), MinHeight = 44, HorizontalAlignment = HorizontalAlignment.Right };
        apply.Click += (_, _) =>
        {
            // Empty inputs, or fractions for integer types, end the click silently and leave the
            // editor open.
            if (numbers.Any(input => input.Value is null)) return;
            if ((value is ColorRgba or byte or int) &&
                numbers.Any(input => input.Value != decimal.Truncate(input.Value.Value)))
            {
                return;
            }
            var raw = numbers.Select(input => (double)input.Value!.Value).ToArray();
            // If no input differs from its original component, the original object is reused, so a
            // round trip through double cannot alter it. Bool and string are always rebuilt from
            // their controls.
            var unchanged = !numbers.Where((input, i) => input.Value != (decimal)components[i]).Any();
            var next = unchanged && value is not bool and not string ? value :
            value switch
            {
                Vector2D => (object)new Vector2D(raw[0], raw[1]),
                Rect2D => (object)new Rect2D(raw[0], raw[1], raw[2], raw[3]),
                ColorRgba => (object)new ColorRgba((byte)raw[0], (byte)raw[1], (byte)raw[2], (byte)raw[3]),
                bool => (object)(toggle.IsChecked == true),
                string => (object)(text.Text ?? string.Empty),
                float => (float)raw[0],
                double => raw[0],
                int => (int)raw[0],
                byte => (byte)raw[0],
                _ => value
            };
            var previousOut = previous;
            var currentIn = current;
            if (curveDirty)
            {
                if (useCurve.IsChecked == true)
                {
                    // This inverts the mapping above. Second (0.75, 0.9) over 2 s becomes an in
                    // tangent of (-0.5, -0.1). A missing handle starts from its default before the
                    // tangent is set.
                    previousOut = (previous ?? default).WithOut(new BezierTangent((float)(duration * curve.First.X), (float)curve.First.Y));
                    currentIn = (current ?? default).WithIn(new BezierTangent((float)(-duration * (1 - curve.Second.X)), (float)(curve.Second.Y - 1)));
                }
                else
                {
                    // Unchecking removes the outgoing handle of the previous key and the incoming
                    // handle of this key, and absent handles stay null.
                    previousOut = previous?.WithoutOut();
                    currentIn = current?.WithoutIn();
                }
            }
            if (vm.ApplyKeyDetails(track, index, frame, next, curveDirty, previousOut, currentIn)) close();
        };
        panel.Children.Add(apply);
        // Caps the height at 580 so long editors scroll vertically, and disables horizontal
        // scrolling so text wraps.
        return new ScrollViewer { Content = panel, MaxHeight = 580, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    private static string L(string key) => LocalizationManager.Instance.Get(key);
}
