/*
 * Stores document import choices as plain numbers and flags in an immutable record.
 */
namespace CallaVia.Studio.Models;

/// <summary>
/// Every parameter has a default, so constructing with no arguments gives Opacity 1, Dpi 200 and
/// GroupPages true.
/// </summary>
public sealed record DocumentImportPreferences(
    int ImportMode = 0,
    int StretchMode = 2,
    int Position = 0,
    bool GroupPages = true,
    int ZIndex = 0,
    double Opacity = 1,
    int Dpi = 200,
    int InsertPosition = 0);
