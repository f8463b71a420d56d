/*
 * Holds fixed, ordered preset lists for drawing quick settings (colours, stroke thicknesses,
 * radial-menu tools and tool presets) and maps between tool preset ids and their settings.
 * TryGetToolPreset resolves a preset from its id, and FindActiveToolPresetId works the other way,
 * naming the preset, if any, that the current opacity, smoothing, pressure and streamline values
 * reproduce.
 */
using System.Diagnostics.CodeAnalysis;

namespace CallaVia.Studio.Domain.Draw;

public sealed record DrawingColorPreset(string Id, string Label, string ColorHex);

public sealed record DrawingToolPreset(
    string Id,
    string Label,
    double Opacity,
    bool EnableSmoothing,
    bool UsePressureStroke,
    double StrokeStreamline);

/// <summary>
/// Shared domain catalog for bounded drawing quick settings.
/// </summary>
public static class DrawingQuickSettingsCatalog
{
    public static bool TryGetToolPreset(string? id, [NotNullWhen(true)] out DrawingToolPreset? preset)
    {
        // Ids are matched case-sensitively, so "Pen" finds nothing; a null id matches no preset
        // and returns false.
        preset = ToolPresets.FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.Ordinal));
        return preset is not null;
    }

    public static string? FindActiveToolPresetId(
        double opacity,
        bool enableSmoothing,
        bool usePressureStroke,
        double strokeStreamline)
    {
        // Doubles are compared within 0.001 and the first match wins, so opacity 0.4 with
        // smoothing, pressure and streamline 0.5 yields "marker", while any hand-tuned mix yields
        // null.
        return ToolPresets.FirstOrDefault(candidate =>
            Math.Abs(candidate.Opacity - opacity) <= 0.001 &&
            candidate.EnableSmoothing == enableSmoothing &&
            candidate.UsePressureStroke == usePressureStroke &&
            Math.Abs(candidate.StrokeStreamline - strokeStreamline) <= 0.001)?.Id;
    }

    /// <summary>
    /// ColorHex values use the eight-digit #AARRGGBB form, all with full alpha.
    /// </summary>
    public static IReadOnlyList<DrawingColorPreset> Colors { get; } =
    [
        new("black", "BLACK", "#FF000000"),
        new("white", "WHITE", "#FFFFFFFF"),
        new("red", "RED", "#FFFF0000"),
        new("orange", "ORANGE", "#FFFF8C00"),
        new("yellow", "YELLOW", "#FFFFB900"),
        new("green", "GREEN", "#FF107C10"),
        new("blue", "BLUE", "#FF0078D4"),
        new("purple", "PURPLE", "#FF744DA9")
    ];

    public static IReadOnlyList<double> Thicknesses { get; } = [4d, 8d, 16d];

    public static IReadOnlyList<InkTool> RadialTools { get; } =
    [
        InkTool.Drawing,
        InkTool.VectorEraser,
        InkTool.Selection,
        InkTool.Line,
        InkTool.Rectangle
    ];

    public static IReadOnlyList<DrawingToolPreset> ToolPresets { get; } =
    [
        new("pencil", "PENCIL", 1d, true, false, 0.5),
        new("pen", "PEN", 1d, true, true, 0.75),
        new("marker", "MARKER", 0.4, true, true, 0.5)
    ];
}
