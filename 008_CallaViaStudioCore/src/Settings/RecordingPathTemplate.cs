/*
 * Expands and checks recording path templates. Resolve first calls GetSearchRoot to require a
 * fixed absolute directory before the first variable. It then walks the template, copying literal
 * text, collapsing doubled braces and filling {presentation}, {date} and {session} from a
 * RecordingPathContext, with the title cleaned by SafeComponent. Both the template and the result
 * are capped at MaximumPathLength. Absolute-path checks follow the host OS, or accept POSIX and
 * Windows forms alike when requireHostAbsolute is false.
 */
using System.Globalization;
using System.IO;
using System.Text;
namespace CallaVia.Studio.Core.Settings;
public readonly record struct RecordingPathContext(
    string PresentationTitle, DateTimeOffset SessionStartedAt, DateTimeOffset RecordedAt);
public static class RecordingPathTemplate
{
    public const int MaximumPathLength = 32768;
    /// <summary>
    /// Returns the literal directory that comes before the first variable. For example, with
    /// requireHostAbsolute false, "C:\Rec\{date}" finds the separator at index 6, takes "C:\Rec\"
    /// and trims it to "C:\Rec".
    /// </summary>
    public static string GetSearchRoot(string template, bool isTemplate = true, bool requireHostAbsolute = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(template);
        if (!isTemplate) return template;
        int open = -1;
        for (int i = 0; i < template.Length; i++) if (template[i] == '{')
        {
            // A doubled "{{" is an escaped brace, so the scan skips past it and keeps looking for
            // a real variable.
            if (i + 1 < template.Length && template[i + 1] == '{') i++; else { open = i; break; }
        }
        if (open < 0) return UnescapeLiteral(template);
        // The separator set follows the running OS when host paths are required, and otherwise
        // follows whether the template looks like a Windows path.
        bool windows = requireHostAbsolute ? OperatingSystem.IsWindows() : IsWindowsAbsolute(template);
        int separator = windows
            ? template[..open].LastIndexOfAny(['/', '\\'])
            : template[..open].LastIndexOf('/');
        if (separator < 0 || !(requireHostAbsolute
            ? Path.IsPathFullyQualified(template[..(separator + 1)])
            : IsPortableAbsolute(template[..(separator + 1)])))
            throw new FormatException("Recording variables require a fixed absolute parent directory.");
        string root = UnescapeLiteral(template[..(separator + 1)]);
        if (requireHostAbsolute) return Path.TrimEndingDirectorySeparator(root);
        if (!windows) return root.Length == 1 ? root : root.TrimEnd('/');
        // A drive root such as "C:\" and a two-part UNC root keep their trailing separator. Every
        // other Windows root has trailing slashes trimmed.
        bool driveRoot = root.Length == 3 && root[1] == ':';
        bool uncRoot = root.StartsWith("\\\\", StringComparison.Ordinal) &&
            root.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Length == 2;
        return driveRoot || uncRoot ? root : root.TrimEnd('/', '\\');
    }
    /// <summary>
    /// Doubles every brace so a literal path passes through template parsing unchanged.
    /// UnescapeLiteral reverses it.
    /// </summary>
    public static string EscapeLiteral(string path)
        => path.Replace("{", "{{", StringComparison.Ordinal).Replace("}", "}}", StringComparison.Ordinal);

    private static string UnescapeLiteral(string path)
        => path.Replace("{{", "{", StringComparison.Ordinal).Replace("}}", "}", StringComparison.Ordinal);

    /// <summary>
    /// A missing shared Videos folder throws. A missing per-user folder falls back to a Videos
    /// folder under the user profile.
    /// </summary>
    public static string VideosDirectory(bool common)
    {
        string result = Environment.GetFolderPath(common ? Environment.SpecialFolder.CommonVideos : Environment.SpecialFolder.MyVideos);
        return result.Length > 0 ? result
            : common ? throw new PlatformNotSupportedException("A shared Videos directory is not available.")
                     : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
    }
    public static string DefaultDirectory => Path.Combine(VideosDirectory(false), "CallaVia", "Studio");
    public static string Resolve(string template, RecordingPathContext context, bool groupBySession = false,
        bool isTemplate = true, bool requireHostAbsolute = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(template);
        if (template.Length > MaximumPathLength) throw new FormatException("Recording path template is too long.");
        // A fixed prefix plus the session start time, written with hyphens rather than colons.
        string sessionName = $"Сессия {context.SessionStartedAt.ToString("yy.MM.dd HH-mm-ss", CultureInfo.InvariantCulture)}";
        // Literal mode does no brace parsing. It only adds the session folder when grouping and
        // checks the length.
        if (!isTemplate) return CheckLength(groupBySession ? Path.Combine(template, sessionName) : template);
        // Called only for its checks; the returned root is discarded.
        _ = GetSearchRoot(template, requireHostAbsolute: requireHostAbsolute);
        var output = new StringBuilder(template.Length);
        bool usedSession = false;
        for (int i = 0; i < template.Length; i++)
        {
            // The check runs before each character, so growth stops once the limit is passed. The
            // final CheckLength catches the last expansion.
            if (output.Length > MaximumPathLength) throw new FormatException("Resolved recording path is too long.");
            if (template[i] is '{' or '}' && i + 1 < template.Length && template[i + 1] == template[i])
            {
                output.Append(template[i++]);
                continue;
            }
            if (template[i] == '}') throw new FormatException("Unexpected closing brace in recording path.");
            if (template[i] != '{') { output.Append(template[i]); continue; }
            // The variable name runs up to the next closing brace, so a nested opening brace ends
            // up inside the name and fails as unknown.
            int close = template.IndexOf('}', i + 1);
            if (close < 0) throw new FormatException("Unclosed variable in recording path.");
            string variable = template[(i + 1)..close];
            output.Append(variable switch
            {
                "presentation" => SafeComponent(context.PresentationTitle),
                "date" => context.RecordedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "session" => sessionName,
                _ => throw new FormatException("Unknown variable in recording path."),
            });
            usedSession |= variable == "session";
            i = close;
        }
        // The session folder is appended only when grouping and the template did not already use
        // {session}. For example, "/rec/{date}" becomes the date folder followed by the session
        // name, joined with Path.Combine.
        return CheckLength(groupBySession && !usedSession ? Path.Combine(output.ToString(), sessionName) : output.ToString());
    }
    public static bool IsPortableAbsolute(string path) => path.StartsWith('/') || IsWindowsAbsolute(path);
    /// <summary>
    /// Either a drive letter, a colon and a slash or backslash, or a leading double backslash.
    /// </summary>
    private static bool IsWindowsAbsolute(string path)
        => (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '/' or '\\') ||
        path.StartsWith("\\\\", StringComparison.Ordinal);
    private static string CheckLength(string path)
        => path.Length <= MaximumPathLength ? path : throw new FormatException("Resolved recording path is too long.");
    /// <summary>
    /// Turns a title into one path component. Control characters and the listed ASCII punctuation,
    /// braces included, become '_'. Output stops before going over 200 UTF-8 bytes without
    /// splitting a rune. Trailing dots and spaces are trimmed, an empty result becomes "_", and
    /// reserved device names get a "_" prefix. For example, "con.txt" becomes "_con.txt" and "a/b"
    /// becomes "a_b".
    /// </summary>
    private static string SafeComponent(string value)
    {
        var chars = new StringBuilder();
        int bytes = 0;
        foreach (Rune source in (value ?? "").EnumerateRunes())
        {
            Rune safe = Rune.IsControl(source) || (source.IsAscii && "<>:\"/\\|?*{}".Contains((char)source.Value))
                ? new('_') : source;
            if (bytes + safe.Utf8SequenceLength > 200) break;
            chars.Append(safe.ToString()); bytes += safe.Utf8SequenceLength;
        }
        string safeText = chars.ToString().Trim().TrimEnd('.', ' ');
        if (safeText.Length == 0) return "_";
        // Only the part before the first dot is matched, so "nul.log" is treated as reserved too.
        string stem = safeText.Split('.')[0].TrimEnd(' ');
        bool reserved = stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("CLOCK$", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase) ||
            stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
            stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && "123456789¹²³".Contains(stem[3]);
        return reserved ? "_" + safeText : safeText;
    }
}
