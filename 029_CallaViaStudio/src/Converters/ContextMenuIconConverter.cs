/*
 * Maps a context-menu action label to a 16×16 Material icon control for binding in menu items. The
 * bound value is the already-localized display text, not a key, so each candidate key is passed
 * through LocalizationManager.Instance.Get and compared with it. A short switch over common edit
 * actions picks a first guess, falling back to DotsHorizontal. The Icons table is then scanned,
 * and its first matching entry overrides that guess. Conversion is one-way only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Input;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Общий конвертер иконок для контекстных меню через Material.Icons.
///
/// Принимает ключ локализации контекстного действия и возвращает Material Symbols
/// иконку. Неизвестные ключи получают нейтральную точку, чтобы меню не разъезжалось.
/// </summary>
public sealed class ContextMenuIconConverter : IValueConverter
{
    /// <summary>
    /// Shared instance so views can reference one converter rather than creating their own.
    /// </summary>
    public static readonly ContextMenuIconConverter Instance = new();

    /// <summary>
    /// Localization keys paired with icons, scanned in order, so the first entry whose translated
    /// text equals the label wins. Several keys may share an icon, as with the rename and delete
    /// actions.
    /// </summary>
    private static readonly (string Key, MaterialIconKind Kind)[] Icons =
    [
        ("Delete", MaterialIconKind.DeleteOutline),
        ("LayersDelete", MaterialIconKind.DeleteOutline),
        ("LayersRename", MaterialIconKind.RenameBox),
        ("LayersRenameGroup", MaterialIconKind.RenameBox),
        ("LayersGroup", MaterialIconKind.Group),
        ("LayersSelectGroup", MaterialIconKind.Group),
        ("Ungroup", MaterialIconKind.Ungroup),
        ("LayersShow", MaterialIconKind.EyeOutline),
        ("LayersHide", MaterialIconKind.EyeOffOutline),
        ("LayersLock", MaterialIconKind.Lock),
        ("LayersUnlock", MaterialIconKind.LockOpenVariantOutline),
        ("LayersBringToFront", MaterialIconKind.ArrangeBringToFront),
        ("LayersSendToBack", MaterialIconKind.ArrangeSendToBack),
        ("LayersPinOverlay", MaterialIconKind.Pin),
        ("LayersPinBackground", MaterialIconKind.PinOutline),
        ("LayersPinnedUnpin", MaterialIconKind.PinOffOutline),
        ("LayersPinnedConfigure", MaterialIconKind.CogOutline),
        ("LayersResetName", MaterialIconKind.Restore),
        ("LayersMoveToSlide", MaterialIconKind.FileMove),
        ("LayersFilters", MaterialIconKind.TuneVertical),
        ("AnimationEntrySettings", MaterialIconKind.CogOutline),
        ("AnimationEditEffect", MaterialIconKind.MotionPlayOutline),
        ("AnimationFolderCreate", MaterialIconKind.FolderPlusOutline),
        ("AnimationFolderMove", MaterialIconKind.FolderPlusOutline),
        ("AnimationFolderRemove", MaterialIconKind.Ungroup),
        ("AnimationAdd", MaterialIconKind.PlusCircleOutline),
        ("AnimationResetHint", MaterialIconKind.Restore),
        ("SlideMenuClear", MaterialIconKind.Eraser),
        ("ClearSlide", MaterialIconKind.Eraser),
        ("SlideMenuClearAll", MaterialIconKind.EraserVariant),
        ("SlideMenuDuplicate", MaterialIconKind.ContentDuplicate),
        ("SlideMenuCopy", MaterialIconKind.ContentCopy),
        ("SlideMenuPaste", MaterialIconKind.ContentPaste),
        ("SlideMenuRename", MaterialIconKind.RenameBox),
        ("SlideMenuDelete", MaterialIconKind.DeleteOutline),
        ("SlideMenuDeleteCurrent", MaterialIconKind.DeleteOutline),
        ("SlideMenuDeleteSelected", MaterialIconKind.DeleteSweepOutline),
        ("SlideMenuMoveUp", MaterialIconKind.ArrowUpBold),
        ("SlideMenuMoveDown", MaterialIconKind.ArrowDownBold),
        ("SlideMenuMoveToStart", MaterialIconKind.ArrowCollapseUp),
        ("SlideMenuMoveToEnd", MaterialIconKind.ArrowCollapseDown),
        ("SlideMenuNewBefore", MaterialIconKind.PlusCircleOutline),
        ("SlideMenuNewAfter", MaterialIconKind.PlusCircleOutline),
        ("SlideMenuExportImage", MaterialIconKind.ImageOutline),
        // Кнопки состояний элемента в левой панели.
        ("ElementsEntryLabel", MaterialIconKind.ArrowRightBold),
        ("ElementsEmphasisLabel", MaterialIconKind.MotionPlayOutline),
        ("ElementsExitLabel", MaterialIconKind.ArrowLeftBold),
        // Панель анимаций и её контекстное меню.
        ("AnimationPreview", MaterialIconKind.PlayCircleOutline),
        ("AnimationRemove", MaterialIconKind.DeleteOutline),
        ("AnimationMoveEarlier", MaterialIconKind.ArrowUpBold),
        ("AnimationMoveLater", MaterialIconKind.ArrowDownBold),
    ];
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string value becomes null here and is still compared against every translated key,
        // so it ends up with whatever those comparisons give.
        var actionKey = value as string;
        // Each arm calls Get again on every conversion, so a language switch is picked up without
        // any cached state; if nothing matches, DotsHorizontal keeps the icon column a fixed
        // width.
        var icon = actionKey switch
        {
            _ when actionKey == LocalizationManager.Instance.Get("Copy") => MaterialIconKind.ContentCopy,
            _ when actionKey == LocalizationManager.Instance.Get("Cut") => MaterialIconKind.ContentCut,
            _ when actionKey == LocalizationManager.Instance.Get("Paste") => MaterialIconKind.ContentPaste,
            _ when actionKey == LocalizationManager.Instance.Get("Duplicate") => MaterialIconKind.ContentDuplicate,
            _ when actionKey == LocalizationManager.Instance.Get("Group") => MaterialIconKind.Group,
            _ when actionKey == LocalizationManager.Instance.Get("Ungroup") => MaterialIconKind.Ungroup,
            _ when actionKey == LocalizationManager.Instance.Get("Lock") => MaterialIconKind.Lock,
            _ when actionKey == LocalizationManager.Instance.Get("Unlock") => MaterialIconKind.LockOpenVariantOutline,
            _ when actionKey == LocalizationManager.Instance.Get("Configure") => MaterialIconKind.CogOutline,
            _ when actionKey == LocalizationManager.Instance.Get("Unpin") => MaterialIconKind.PinOffOutline,
            _ => MaterialIconKind.DotsHorizontal,
        };

        // Runs even after the switch matched, so a table entry overrides the switch; for example,
        // the label for "Ungroup" matches in both places and ends up as Ungroup either way.
        foreach (var (key, kind) in Icons)
        {
            if (actionKey == LocalizationManager.Instance.Get(key))
            {
                icon = kind;
                break;
            }
        }

        // A new control is built on every call because one Avalonia control can only have one
        // visual parent, so a cached icon could not sit in two menus at once.
        return new MaterialIcon
        {
            Kind = icon,
            Width = 16,
            Height = 16,
            IsHitTestVisible = false,
        };
    }

    /// <summary>
    /// Icons cannot be turned back into labels, so only one-way bindings are supported.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
