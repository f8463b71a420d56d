/*
 * Builds the canvas right-click menu sections (clipboard, fit to canvas, grouping, pin/lock/move,
 * animation) and runs the operations they trigger. Each Build method appends to a shared
 * ContextMenu and adds a separator first only when the menu already holds items, so sections stay
 * divided without a leading separator. Copy, cut and paste only raise events for outside handlers;
 * duplicate, group, ungroup, pin, lock, move and delete go through _undoableOps, and fit to canvas
 * runs inside a transform transaction from _operationScopes. The current _selection decides which
 * items appear, and most actions clear or replace it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Controls.Animation;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Controls;
using CallaVia.Studio.ViewModels.Layers;

public sealed partial class SceneCanvas : Control
{
    /// <summary>
    /// Copy, cut and duplicate need a non-empty selection, counting locked elements here; paste is
    /// always offered. The shown gestures use the modifier that PlatformShortcutPolicy picks for
    /// the current OS.
    /// </summary>
    void BuildClipboardMenuItems(ContextMenu menu)
    {
        var primary = PlatformShortcutPolicy.PrimaryModifier(OperatingSystem.IsMacOS());
        bool hasSelection = _selection.Selected.Count > 0;

        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());

        if (hasSelection)
        {
            var copy = new MenuItem { Header = "Копировать", InputGesture = new KeyGesture(Key.C, primary) };
            copy.Click += OnCopyMenuClick;
            menu.Items.Add(copy);

            var cut = new MenuItem { Header = "Вырезать", InputGesture = new KeyGesture(Key.X, primary) };
            cut.Click += OnCutMenuClick;
            menu.Items.Add(cut);

            var duplicate = new MenuItem { Header = "Дублировать", InputGesture = new KeyGesture(Key.D, primary) };
            duplicate.Click += OnDuplicateMenuClick;
            menu.Items.Add(duplicate);
        }

        var paste = new MenuItem { Header = "Вставить", InputGesture = new KeyGesture(Key.V, primary) };
        paste.Click += OnPasteMenuClick;
        menu.Items.Add(paste);
    }

    /// <summary>
    /// The canvas does not touch the clipboard itself; if no handler is subscribed to
    /// CopyRequested, the click does nothing.
    /// </summary>
    void OnCopyMenuClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CopyRequested?.Invoke(this, EventArgs.Empty);
    }

    void OnCutMenuClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CutRequested?.Invoke(this, EventArgs.Empty);
    }

    void OnPasteMenuClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        PasteRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Duplicate is handled inside the canvas rather than raised as an event like copy, cut and
    /// paste.
    /// </summary>
    void OnDuplicateMenuClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        DuplicateSelection();
    }

    /// <summary>
    /// Offered only for exactly one unlocked selected element. The header comes from the
    /// application resource FitElementToCanvas when present, otherwise the built-in text.
    /// </summary>
    void BuildFitElementToCanvasMenuItem(ContextMenu menu)
    {
        if (_scene is null || _operationScopes is null)
            return;

        if (_selection.Selected.Count != 1 || _selection.Selected[0].IsLocked)
            return;

        var element = _selection.Selected[0];
        var header = "Подогнать под размер полотна";
        if (Application.Current?.Resources.TryGetResource("FitElementToCanvas", null, out var resource) == true)
            header = resource?.ToString() ?? header;

        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());

        var item = new MenuItem
        {
            Header = header,
            Icon = new MaterialIcon { Kind = MaterialIconKind.ArrowExpandAll, Width = 16, Height = 16 },
        };
        // The element is captured when the menu is built; FitElementToCanvas repeats its checks at
        // click time, so an element removed or locked since then is left alone.
        item.Click += (_, _) => FitElementToCanvas(element);
        menu.Items.Add(item);
    }

    /// <summary>
    /// Returns false with no change when a guard fails, and true after mutating. Stroke and
    /// geometric elements are scaled uniformly to the largest size that fits and then centred;
    /// every other element is stretched to exactly cover the canvas.
    /// </summary>
    internal bool FitElementToCanvas(SceneElement element)
    {
        if (_scene is null || _operationScopes is null || element.IsLocked || !_scene.Elements.Contains(element))
            return false;

        var canvasSize = _scene.Metadata.Size;
        // A zero, negative or non-finite canvas size would make the scale ratios below
        // meaningless.
        if (!double.IsFinite(canvasSize.Width) || !double.IsFinite(canvasSize.Height) || canvasSize.Width <= 0 || canvasSize.Height <= 0)
            return false;

        var sourceBounds = element.Bounds;
        // Positive source size keeps the division in the initial upper bound from producing
        // infinity or NaN.
        if (!double.IsFinite(sourceBounds.X) || !double.IsFinite(sourceBounds.Y)
            || !double.IsFinite(sourceBounds.Width) || !double.IsFinite(sourceBounds.Height)
            || sourceBounds.Width <= 0 || sourceBounds.Height <= 0)
        {
            return false;
        }

        // The transaction is disposed when the method exits; it is rolled back explicitly on an
        // exception and when no scale fits.
        using var transaction = _operationScopes.BeginTransformOperation(_scene, new[] { element });
        try
        {
            // Canvas fit is an axis-aligned transform like alignment: straighten first
            // so width/height respect the canvas bounds.
            element.Rotation = 0;

            if (element.Properties is StrokeProperties or GeometricProperties)
            {
                // The snapshot is taken after straightening, so every trial factor scales from the
                // same original instead of compounding on the previous trial.
                var snapshot = new ElementSnapshot(element);
                var anchor = new Avalonia.Point(sourceBounds.X, sourceBounds.Y);

                // Fits applies the factor to the element as a side effect and then reports whether
                // the result fits, so the element is left in the state of the last call.
                bool Fits(double factor)
                {
                    if (!double.IsFinite(factor) || factor <= 0)
                        return false;

                    SceneResizeHandler.ScaleElementFromSnapshot(snapshot, anchor, factor);
                    // Stroke geometry is rebuilt from strokes during normal ink operations; here
                    // the source data is already correct, so scale its visible bounds exactly.
                    if (element.Properties is StrokeProperties { EraseContourCount: > 0 })
                        StrokeVisibleBounds.Update(element);

                    return double.IsFinite(element.Bounds.X) && double.IsFinite(element.Bounds.Y)
                        && double.IsFinite(element.Bounds.Width) && double.IsFinite(element.Bounds.Height)
                        && element.Bounds.Width <= canvasSize.Width
                        && element.Bounds.Height <= canvasSize.Height;
                }

                double low = 0;
                // Starts at twice the plain ratio, e.g. canvas 1920x1080 and bounds 400x300 give
                // ratios 4.8 and 3.6, so high = 7.2. The loop keeps doubling while high still
                // fits, at most 32 times, so high ends as a failing factor whenever the measured
                // bounds allow one.
                double high = Math.Min(canvasSize.Width / sourceBounds.Width, canvasSize.Height / sourceBounds.Height) * 2;
                for (int i = 0; i < 32 && Fits(high); i++)
                    high *= 2;

                // Bisection keeps low as a fitting factor and high as a failing one; e.g. mid 3.6
                // fits so low = 3.6, then mid 5.4 fails so high = 5.4. After 32 steps the gap is
                // the starting range divided by 2^32.
                for (int i = 0; i < 32; i++)
                {
                    var mid = low + (high - low) / 2;
                    if (Fits(mid))
                        low = mid;
                    else
                        high = mid;
                }

                // low stays 0 when no tested factor fit; the rollback restores the rotation and
                // any trial scaling.
                if (low <= 0)
                {
                    transaction.Rollback();
                    return false;
                }

                // The last call inside the loop may have applied a failing mid, so the best
                // fitting factor is applied again.
                Fits(low);

                var fittedBounds = element.Bounds;
                // Shifts the fitted box to the canvas centre, e.g. canvas width 1920, fitted width
                // 1440 at X 100 gives (1920 - 1440) / 2 - 100 = 140, moving X to 240.
                element.Move(new Vector2D(
                    (canvasSize.Width - fittedBounds.Width) / 2 - fittedBounds.X,
                    (canvasSize.Height - fittedBounds.Height) / 2 - fittedBounds.Y));
            }
            else
            {
                // Width and height are set independently, so the aspect ratio is not kept.
                element.Bounds = new Rect2D(0, 0, canvasSize.Width, canvasSize.Height);

                // Media sources stretch to fill the whole canvas.
                switch (element.Properties)
                {
                    // Property types not listed in this switch only get the new bounds and keep
                    // their own stretch setting.
                    case CameraProperties camera:
                        camera.Stretch = (int)CallaVia.Studio.Domain.ImageStretch.Fill;
                        break;
                    case ImageProperties image:
                        image.Stretch = (int)CallaVia.Studio.Domain.ImageStretch.Fill;
                        break;
                    case MediaProperties media:
                        media.Stretch = (int)CallaVia.Studio.Domain.ImageStretch.Fill;
                        break;
                    case ScreenCaptureProperties capture:
                        capture.Stretch = (int)CallaVia.Studio.Domain.ImageStretch.Fill;
                        break;
                    case NdiSourceProperties ndi:
                        ndi.Stretch = (int)CallaVia.Studio.Domain.ImageStretch.Fill;
                        break;
                    case WebRtcSourceProperties webRtc:
                        webRtc.Stretch = (int)CallaVia.Studio.Domain.ImageStretch.Fill;
                        break;
                }
            }
        }
        catch
        {
            // Any failure undoes the whole fit, then the exception reaches the caller unchanged.
            transaction.Rollback();
            throw;
        }

        // Reached only after a successful fit; the change is recorded before the canvas is
        // repainted.
        MarkMutationOccurred();
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Locked elements are ignored. Group needs at least two unlocked elements; ungroup appears
    /// when any unlocked selected element has a GroupId, and its gesture adds Shift to the group
    /// shortcut.
    /// </summary>
    void BuildGroupMenuItems(ContextMenu menu)
    {
        if (_undoableOps is null) return;

        var selected = _selection.Selected.Where(el => !el.IsLocked).ToList();
        bool hasMultiSelection = selected.Count >= 2;
        bool hasGroupableSelection = selected.Any(el => el.GroupId is not null);

        if (!hasMultiSelection && !hasGroupableSelection) return;

        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());

        if (hasMultiSelection)
        {
            var group = new MenuItem { Header = "Сгруппировать", InputGesture = new KeyGesture(Key.G, PlatformShortcutPolicy.PrimaryModifier(OperatingSystem.IsMacOS())) };
            group.Click += (_, _) => GroupSelection();
            menu.Items.Add(group);
        }

        if (hasGroupableSelection)
        {
            var ungroup = new MenuItem { Header = "Разгруппировать", InputGesture = new KeyGesture(Key.G, PlatformShortcutPolicy.PrimaryModifier(OperatingSystem.IsMacOS()) | KeyModifiers.Shift) };
            ungroup.Click += (_, _) => UngroupSelection();
            menu.Items.Add(ungroup);
        }
    }

    /// <summary>
    /// Works on unlocked selected elements only. Throws InvalidOperationException when a scene
    /// exists but no project is attached. On success the selection is replaced by the copies, so
    /// the next action applies to them; when nothing was duplicated the selection is kept.
    /// </summary>
    internal void DuplicateSelection()
    {
        var selected = _selection.Selected.Where(el => !el.IsLocked).ToList();
        if (selected.Count == 0 || _undoableOps is null || _scene is null)
            return;

        var duplicated = _undoableOps.DuplicateElements((_project ?? throw new InvalidOperationException("No project is attached.")).AudioRouting, _scene, selected);

        if (duplicated.Count == 0)
            return;

        _selection.Clear();
        foreach (var el in duplicated)
            _selection.Add(el);
        InvalidateVisual();
    }

    internal void GroupSelection()
    {
        // Group requires two or more unlocked elements; this is checked here again because the
        // method is also called outside the menu.
        var selected = _selection.Selected.Where(el => !el.IsLocked).ToList();
        if (selected.Count < 2 || _undoableOps is null)
            return;

        _undoableOps.GroupElements(selected);
        InvalidateVisual();
    }

    internal void UngroupSelection()
    {
        // Unlike grouping, the whole selection is passed, locked elements included.
        var selected = _selection.Selected.ToList();
        if (selected.Count == 0 || _undoableOps is null || _scene is null)
            return;

        _undoableOps.UngroupElements(_scene, selected);
        InvalidateVisual();
    }

    /// <summary>
    /// First adds actions for the unlocked selection, then a submenu for each visible pinned or
    /// locked element under the click point pos; the second part runs even when nothing is
    /// selected.
    /// </summary>
    void BuildPinLockMenuItems(ContextMenu menu, Avalonia.Point pos)
    {
        if (_undoableOps is null) return;

        // The list is captured when the menu is built, and each click handler acts on that list
        // rather than on the selection at click time.
        var pinnable = _selection.Selected.Where(el => !el.IsLocked).ToList();
        bool hasSelection = pinnable.Count > 0;

        if (hasSelection && _project is not null && _scene is not null)
        {
            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());

            var pinOverlay = new MenuItem { Header = "Закрепить поверх всех слайдов" };
            pinOverlay.Click += (_, _) =>
            {
                // Each element is pinned by its own call, then the selection is cleared because
                // the elements no longer belong to the scene selection.
                foreach (var el in pinnable)
                    _undoableOps.PinElement(_project, el, SceneElement.LayerHintOverlay);
                _selection.Clear();
            };
            menu.Items.Add(pinOverlay);

            var pinBg = new MenuItem { Header = "Закрепить как фон" };
            pinBg.Click += (_, _) =>
            {
                foreach (var el in pinnable)
                    _undoableOps.PinElement(_project, el, SceneElement.LayerHintBackground);
                _selection.Clear();
            };
            menu.Items.Add(pinBg);

            var lockItem = new MenuItem { Header = "Заблокировать" };
            lockItem.Click += (_, _) =>
            {
                foreach (var el in pinnable)
                    _undoableOps.SetElementLocked(el, true);
                _selection.Clear();
            };
            menu.Items.Add(lockItem);

            // Capturing the scene keeps the move source fixed even if the canvas switches scenes
            // before the click, and only elements still in that scene are moved. The submenu is
            // disabled when there is nothing to move or no target.
            var activeScene = _scene;
            var movableElements = pinnable.Where(el => activeScene.Elements.Contains(el)).ToArray();
            var moveTargets = ElementsPanelViewModel.BuildMoveTargets(_project, activeScene);
            var moveToSlide = new MenuItem
            {
                Header = LocalizationManager.Instance.Get("LayersMoveToSlide"),
                IsEnabled = movableElements.Length > 0 && moveTargets.Count > 0,
            };

            foreach (var target in moveTargets)
            {
                var targetScene = target.Scene;
                var targetItem = new MenuItem { Header = target.Label };
                targetItem.Click += (_, _) =>
                {
                    _selection.Clear();
                    _undoableOps.MoveElementsToScene(activeScene, targetScene, movableElements);
                };
                moveToSlide.Items.Add(targetItem);
            }

            menu.Items.Add(moveToSlide);
        }

        if (_project is null) return;

        var point = new Point2D(pos.X, pos.Y);
        var pinned = new List<(SceneElement element, bool isPinned)>();

        // Pinned elements are hit-tested by their raw Bounds, while locked scene elements use
        // ResolveInteractionBounds; hidden elements are skipped in both lists.
        foreach (var el in PinnedElements)
        {
            if (!el.EffectiveIsVisible) continue;
            if (el.Bounds.Contains(point))
                pinned.Add((el, true));
        }

        foreach (var el in Elements)
        {
            if (!el.IsLocked || !el.EffectiveIsVisible) continue;
            if (ResolveInteractionBounds(el).Contains(point))
                pinned.Add((el, false));
        }

        if (pinned.Count == 0) return;

        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());

        // Each hit gets its own submenu, marked with a pin or lock icon depending on which list it
        // came from.
        foreach (var (element, isPinned) in pinned)
        {
            var name = GetElementDisplayName(element);

            var header = new MenuItem { Header = name };
            var headerIcon = new MaterialIcon
            {
                Kind = isPinned ? MaterialIconKind.Pin : MaterialIconKind.Lock,
                Width = 16,
                Height = 16,
                IsHitTestVisible = false,
            };
            header.Icon = headerIcon;

            var settings = new MenuItem { Header = "Настроить" };
            settings.Click += (_, _) =>
            {
                // Clearing the tool before selecting lets the element's settings be edited instead
                // of continuing a drawing tool.
                SetTool(InkTool.None);
                _selection.Set(new[] { element });
            };
            header.Items.Add(settings);

            if (isPinned)
            {
                var unpin = new MenuItem { Header = "Открепить" };
                unpin.Click += (_, _) =>
                {
                    if (_scene is not null)
                        _undoableOps.UnpinElement(_project, _scene, element);
                };
                header.Items.Add(unpin);
            }
            else
            {
                var unlock = new MenuItem { Header = "Разблокировать" };
                unlock.Click += (_, _) => _undoableOps.SetElementLocked(element, false);
                header.Items.Add(unlock);
            }

            header.Items.Add(new Separator());

            var delete = new MenuItem { Header = "Удалить" };
            // Pinned elements are removed from the project and locked ones from the current scene;
            // the element is then dropped from the selection so it does not stay selected after
            // removal.
            delete.Click += (_, _) =>
            {
                if (isPinned)
                    _undoableOps.RemovePinnedElement(_project, element);
                else if (_scene is not null)
                    _undoableOps.RemoveElement(_scene, element);
                if (_selection.Contains(element))
                    _selection.Remove(element);
            };
            header.Items.Add(delete);

            menu.Items.Add(header);
        }
    }

    /// <summary>
    /// A camera with a non-blank FriendlyName shows that name; every other element shows the type
    /// name from ElementTypeRegistry.
    /// </summary>
    static string GetElementDisplayName(SceneElement element)
    {
        // камера именуется своим устройством
        if (element.Properties is CameraProperties camera && !string.IsNullOrWhiteSpace(camera.FriendlyName))
            return camera.FriendlyName;
        return ElementTypeRegistry.Instance.GetTypeName(element.Type);
    }

    /// <summary>
    /// Both items read the animation inspector when the menu is built: Add is enabled by
    /// HasSelection, and Reset by ClearCommand.CanExecute at that moment.
    /// </summary>
    void BuildAnimationMenuItems(ContextMenu menu)
    {
        var vm = _animationInspector;
        if (vm is null)
            return;

        var add = new MenuItem { Header = LocalizationManager.Instance.Get("AnimationAdd"), IsEnabled = vm.HasSelection };
        foreach (var item in AnimationInspectorPanel.BuildAddMenuItems(vm))
            add.Items.Add(item);
        menu.Items.Add(add);

        var reset = new MenuItem { Header = LocalizationManager.Instance.Get("AnimationResetHint"), IsEnabled = vm.ClearCommand.CanExecute(null) };
        reset.Click += (_, _) => vm.ClearCommand.Execute(null);
        menu.Items.Add(reset);
    }

    // --- Animation display context ---

    internal SceneItemRenderContext BuildDisplayedContext(SceneRenderAudience audience)
        => PlaybackController?.BuildRenderContext(audience)
           ?? new SceneItemRenderContext(TimeSpan.Zero, AnimationStore, default, audience, null);

    /// <summary>Audience of a live pointer event. No pointer or an unknown source
    /// behaves as the preview.</summary>
    internal SceneRenderAudience DisplayedInputAudience(IPointer? pointer)
    {
        if (!TryGetPointerSource(pointer, out var source))
            return SceneRenderAudience.Preview;
        // Once a source is resolved, the pointer and its source decide the audience together.
        return AnimationInputAudience(pointer!, source);
    }
}
