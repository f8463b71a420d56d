/*
 * Checks that a resource path is canonical and throws a validation exception with the
 * invalid-entry-path code at the first rule it breaks. Whole-path checks run first, then the path
 * is split on '/' and each segment is checked for length, dot names and allowed characters.
 */
namespace CallaVia.Studio.Services.ProjectSync.Exchange;

internal static class ProjectSyncExchangePathRules
{
    internal static void ValidateCanonicalResourcePath(
        string path)
    {
        if (path.Length == 0)
        {
            ThrowInvalidPath();
        }

        // The 512 limit counts UTF-8 bytes, not characters; rejecting "//" and requiring the
        // prefix leaves a trailing slash as the only source of an empty segment.
        if (System.Text.Encoding.UTF8.GetByteCount(path) is >
                512 || !path.StartsWith(
                "resources/",
                StringComparison.Ordinal) ||
            path.Contains(
                '\\',
                StringComparison.Ordinal) ||
            path.Contains("//", StringComparison.Ordinal))
        {
            ThrowInvalidPath();
        }

        foreach (var segment in path.Split('/'))
        {
            // A trailing slash, as in "resources/a/", yields an empty last segment that fails
            // here.
            if (
                segment.Length is < 1 or > 128 ||
                segment is "." or "..")
            {
                ThrowInvalidPath();
            }

            if (!IsCanonicalSegment(segment))
            {
                ThrowInvalidPath();
            }
        }
    }

    private static bool IsCanonicalSegment(
        string segment)
    {
        // Indexing is safe because empty segments were rejected above; "Icon.png" fails here on
        // the uppercase letter, while "icon-v2.png" passes.
        if (!IsLowerAlphaNumeric(segment[0]))
        {
            return false;
        }

        return segment
            .Skip(1)
            .All(character =>
                IsLowerAlphaNumeric(character) ||
                    character is '-' or '.' or '_');
    }

    private static bool IsLowerAlphaNumeric(
        char character) =>
        character is
            >= 'a' and <= 'z' or
            >= '0' and <= '9';

    private static void ThrowInvalidPath() =>
        throw new ProjectSyncArchiveValidationException(
            ProjectSyncArchiveErrorCode
                .InvalidEntryPath,
            "Resource path is not canonical.",
            null);
}
