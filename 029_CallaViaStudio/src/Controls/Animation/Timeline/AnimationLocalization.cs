/*
 * Turns animation track identifiers into Russian display labels for the timeline.
 * PropertyDisplayName looks a raw property path up in a frozen ordinal table, except
 * "RotationOffset", which comes from the localization manager instead. Phase and element-type
 * labels come from switch expressions, and ComposeTrackHeader joins all three labels with " · ".
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Controls.Animation.Timeline;

public static class AnimationLocalization
{
    /// <summary>
    /// Unknown paths come back unchanged, so an unlisted property shows its raw path. Matching is
    /// ordinal and case-sensitive, so "opacity" is not found and is returned as given.
    /// </summary>
    public static string PropertyDisplayName(string rawPath)
    {
        if (string.Equals(rawPath, "RotationOffset", StringComparison.Ordinal))
            return LocalizationManager.Instance.Get("AnimationRotationOffset");
        return _propertyNames.TryGetValue(rawPath, out var name) ? name : rawPath;
    }

    /// <summary>
    /// Any phase not listed here is shown as a dash.
    /// </summary>
    public static string PhaseDisplayName(AnimationPhase phase) => phase switch
    {
        AnimationPhase.Appearance => "Появление",
        AnimationPhase.Hold => "Удержание",
        AnimationPhase.Disappearance => "Уход",
        AnimationPhase.Emphasis => "Выделение",
        _ => "—"
    };

    /// <summary>
    /// Any element type not listed here falls back to its enum name.
    /// </summary>
    public static string ElementTypeDisplayName(ElementType type) => type switch
    {
        ElementType.Text => "Текст",
        ElementType.Image => "Изображение",
        ElementType.Pdf => "PDF",
        ElementType.Video => "Видео",
        ElementType.Audio => "Аудио",
        ElementType.Screen => "Захват экрана",
        ElementType.Browser => "Браузер",
        ElementType.Model3d => "3D-модель",
        ElementType.Freehand => "Штрих",
        ElementType.Arrow => "Стрелка",
        ElementType.Line => "Линия",
        ElementType.Rectangle => "Прямоугольник",
        ElementType.Circle => "Круг",
        _ => type.ToString()
    };

    /// <summary>
    /// For example, Appearance, "Bounds.X" and Text give "Появление · Положение X · Текст".
    /// </summary>
    public static string ComposeTrackHeader(AnimationPhase phase, string rawPath, ElementType elementType) =>
        $"{PhaseDisplayName(phase)} · {PropertyDisplayName(rawPath)} · {ElementTypeDisplayName(elementType)}";

    /// <summary>
    /// Built once when the type is initialized and frozen, so it cannot be changed after creation.
    /// </summary>
    private static readonly FrozenDictionary<string, string> _propertyNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Opacity"] = "Прозрачность",
            ["Bounds.X"] = "Положение X",
            ["Bounds.Y"] = "Положение Y",
            ["Bounds.Width"] = "Ширина",
            ["Bounds.Height"] = "Высота",
            ["ZIndex"] = "Порядок слоя",
            ["Properties.FontSize"] = "Размер шрифта",
            ["Properties.ColorR"] = "Цвет: красный",
            ["Properties.ColorG"] = "Цвет: зелёный",
            ["Properties.ColorB"] = "Цвет: синий",
            ["Properties.ColorA"] = "Цвет: альфа",
            ["Properties.Thickness"] = "Толщина линии",
            ["Properties.Smoothing"] = "Сглаживание"
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
