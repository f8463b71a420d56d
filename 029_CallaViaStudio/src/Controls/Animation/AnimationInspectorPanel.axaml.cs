using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Controls.Animation;

/// <summary>
/// Inspector panel for the selected clip's animations:
///
/// • a header with the clip name, an add button and a preview button. The add button opens
///   a preset menu grouped by phase (entry / emphasis / exit), each group carrying its
///   phase icon and name; picking a preset appends an entry of that kind.
/// • a list of animation entries, each row with a kind-tinted stripe, the effect name, its
///   target, its timing and trigger, and a warning glyph when the trigger target is missing.
///   Pressing a row selects it; Delete removes the selected entry.
/// • the <see cref="AnimationEntryEditor"/> for the selected entry below the list.
/// </summary>
public partial class AnimationInspectorPanel : UserControl
{
    /// <summary>Typed view over the wired DataContext. Returns <c>null</c> for the
    /// design-time preview or any DataContext that isn't the animation inspector view
    /// model.</summary>
    private AnimationInspectorViewModel? ViewModel =>
        DataContext as AnimationInspectorViewModel;

    /// <summary>Shows a preset's localized name through its resource key, falling back to the
    /// preset's display name when no key is known.</summary>
    public static IDataTemplate EffectTemplate { get; } =
        new FuncDataTemplate<IAnimationPreset>((preset, _) =>
        {
            var text = new TextBlock();
            // A known resource key binds dynamically, so the label follows a language change;
            // otherwise the display name is set once, and a null preset yields empty text.
            if (preset is not null && AnimationPresetLabels.ResourceKey(preset.Id) is { } resourceKey)
                text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(resourceKey));
            else
                text.Text = preset?.DisplayName;
            return text;
        }, false);

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        // The add button itself anchors the menu, so the menu opens at the button that was
        // clicked.
        if (ViewModel is not { } vm || sender is not Control anchor) return;
        BuildAddMenu(vm).Open(anchor);
    }

    /// <summary>Builds the add menu with one submenu per phase (entry, emphasis, exit).</summary>
    internal static ContextMenu BuildAddMenu(AnimationInspectorViewModel vm)
    {
        var menu = new ContextMenu();
        foreach (var group in BuildAddMenuItems(vm))
            menu.Items.Add(group);
        return menu;
    }

    /// <summary>Materialises the phase groups for <paramref name="vm"/>.</summary>
    internal static MenuItem[] BuildAddMenuItems(AnimationInspectorViewModel vm)
    {
        // Throws before any menu item is built, so a null view model never yields a partial menu.
        ArgumentNullException.ThrowIfNull(vm);
        return
        [
            Phase(vm, AnimationPresetKind.Entry, "ElementsEntryLabel", Material.Icons.MaterialIconKind.LocationEnter),
            Phase(vm, AnimationPresetKind.Emphasis, "ElementsEmphasisLabel", Material.Icons.MaterialIconKind.Shimmer),
            Phase(vm, AnimationPresetKind.Exit, "ElementsExitLabel", Material.Icons.MaterialIconKind.LocationExit)
        ];
    }

    /// <summary>Builds one phase group header with the phase icon and localized name. Each
    /// child item shows the preset's icon and name and adds that preset when clicked; the
    /// group is disabled when the phase has no presets.</summary>
    private static MenuItem Phase(
        AnimationInspectorViewModel vm,
        AnimationPresetKind kind,
        string key,
        Material.Icons.MaterialIconKind icon)
    {
        var group = new MenuItem
        {
            Header = LocalizationManager.Instance.Get(key),
            Icon = new Material.Icons.Avalonia.MaterialIcon { Kind = icon, Width = 16, Height = 16 }
        };
        foreach (var preset in vm.PresetsFor(kind))
        {
            // Copy the loop variable into a local so each item's click handler adds the preset of
            // its own iteration.
            var captured = preset;
            var item = new MenuItem
            {
                Header = AnimationPresetLabels.Name(preset.Id),
                Icon = new Material.Icons.Avalonia.MaterialIcon
                {
                    Kind = PresetIcons.ForPreset(preset.Id),
                    Width = 16,
                    Height = 16
                }
            };
            item.Click += (_, _) => vm.AddAnimation(captured);
            group.Items.Add(item);
        }
        // A phase with no presets still gets its header, but stays disabled so it never opens an
        // empty submenu.
        group.IsEnabled = group.Items.Count > 0;
        return group;
    }

    private void OnEntryPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on anything but an entry row, or while no inspector view model is wired, are
        // ignored.
        if (ViewModel is not { } vm || sender is not Control { DataContext: AnimationEntryItemViewModel entry })
            return;
        // Move focus to the panel so its keyboard handling applies while an animation row
        // is selected.
        Focus(NavigationMethod.Unspecified);
        vm.SelectedEntry = entry;
    }

    /// <summary>Panel keyboard policy: Esc cancels a pending trigger-target pick; Delete
    /// removes the selected entry unless the key comes from a text entry.</summary>
    private void OnPanelKeyDown(object? sender, KeyEventArgs e)
    {
        // Esc is checked before the view model and text-entry guards below, so it cancels a
        // pending trigger-target pick even while a text entry has focus.
        if (e.Key == Key.Escape &&
            ViewModel is { IsPickingTriggerTarget: true } vmPick)
        {
            vmPick.CancelTriggerTargetPick();
            e.Handled = true;
            return;
        }

        // With no view model, or when the key comes from a text entry, Delete is left to that
        // control so typing never removes an animation.
        if (ViewModel is not { } vm ||
            KeyboardShortcutInputGuard.IsTextEntry(e.Source,
                TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement()))
            return;

        // Only mark the key handled when removal actually runs; otherwise Delete keeps bubbling to
        // outer handlers.
        if (e.Key == Key.Delete && vm.RemoveCommand.CanExecute(null))
        {
            vm.RemoveCommand.Execute(null);
            e.Handled = true;
        }
    }
}
