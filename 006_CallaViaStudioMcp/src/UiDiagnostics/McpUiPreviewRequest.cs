/*
 * Defines the request record for a UI preview, with its default size, language and theme, and the
 * fixed limits that preview handling checks against. IsValidRelativeSourceName accepts an optional
 * source name only when it is a plain relative path made of '/'-separated parts.
 */
using System.Linq;

namespace CallaVia.Studio.Mcp.UiDiagnostics;

public sealed record McpUiPreviewRequest(
    string OperationId,
    string Markup,
    bool Trusted,
    string? SourceName = null,
    int Width = 960,
    int Height = 640,
    string Language = "ru",
    string Theme = "dark");

public static class McpUiPreviewLimits
{
    public const int MaximumMarkupBytes = 64 * 1024;
    public const int MaximumSourceNameLength = 256;
    public const int MaximumDimension = 4096;
    /// <summary>
    /// This equals 4096 × 4096 = 16,777,216, so a request at the largest width and height reaches
    /// exactly this pixel count.
    /// </summary>
    public const int MaximumPixels = 16 * 1024 * 1024;
    public const int DefaultSessionDurationMs = 5 * 60 * 1000;
    public const int MaximumSessionDurationMs = 10 * 60 * 1000;
    public const int MaximumLifecycleOperations = 128;
    public const string ShutdownPhasePrefix = "UI_PREVIEW_PHASE:";

    public static bool IsValidRelativeSourceName(string? value)
    {
        // A null name is accepted as absent, so this returns true for null, while an empty name or
        // one longer than 256 characters returns false.
        if (value is null || value.Length is <= 0 or > MaximumSourceNameLength)
        {
            return value is null;
        }

        // Reject traversal, absolute paths, drive/UNC roots, control characters
        // and schemes.
        if (value.Any(character =>
            char.IsControl(character) ||
            character is '#' or ':' or '?' or '\\'))
        {
            return false;
        }

        // Empty parts reject a leading '/', a trailing '/' and '//'. For example, "img/logo.png"
        // passes, while "a/../b" and "/a" fail.
        return value.Split('/').All(part => part is not "" and not "." and not "..");
    }
}
