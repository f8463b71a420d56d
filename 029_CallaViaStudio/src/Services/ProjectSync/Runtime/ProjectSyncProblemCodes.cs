using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services.ProjectSync.Runtime;

/// <summary>
/// Problem codes shown by project sync: their canonical spelling, their text (resource
/// ProjectSync_Problem_&lt;code&gt;) and the codes of failures on this machine.
/// </summary>
public static class ProjectSyncProblemCodes
{
    internal const string Unknown = "unknown";

    /// <summary>
    /// Lower-case snake-case codes of up to 64 characters stand as they are; anything else is "unknown".
    /// </summary>
    public static string Canonical(string? code)
    {
        string folded = (code ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_');
        return folded.Length is > 0 and <= 64 && folded.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '_')
            ? folded : Unknown;
    }

    public static string Localize(string? code)
    {
        string key = "ProjectSync_Problem_" + Canonical(code);
        string text = LocalizationManager.Instance.Get(key);
        return text != key ? text : LocalizationManager.Instance.Get("ProjectSync_Problem_" + Unknown);
    }

    /// <summary>
    /// The code of a failure of local storage or of a local journal; null for anything else, which
    /// callers let propagate.
    /// </summary>
    internal static string? ForLocalFailure(Exception exception) => exception switch
    {
        UnauthorizedAccessException => "local_access_denied",
        PathTooLongException or DirectoryNotFoundException or FileNotFoundException => "local_file_missing",
        IOException when (exception.HResult & 0xFFFF) is 0x70 or 0x27 => "local_disk_full",
        IOException => "local_io_failed",
        JsonException or InvalidDataException => "local_journal_invalid",
        CryptographicException => "local_protection_failed",
        _ => null
    };
}
