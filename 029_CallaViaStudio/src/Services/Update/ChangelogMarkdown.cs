/*
 * Prepares release-notes markdown for display. It unifies line endings, drops a leading byte-order
 * mark and blank space, removes an opening title heading only when it names the same version, and
 * trims the end.
 */
using System.Text.RegularExpressions;
namespace CallaVia.Studio.Services.Update;
internal static partial class ChangelogMarkdown
{
    public static string Normalize(string? markdown,Version version)
    {
        if(string.IsNullOrWhiteSpace(markdown))return "";
        var text=markdown.Replace("\r\n","\n").Replace('\r','\n').TrimStart('\uFEFF',' ','\t','\n');
        var match=ReleaseTitleRegex().Match(text);
        // The comparison is ordinal on the three-part form, so a title of 1.4.0 also matches
        // version 1.4.0.2.
        if(match.Success&&string.Equals(match.Groups["version"].Value,version.ToString(3),StringComparison.Ordinal))
            text=text[match.Length..].TrimStart();
        return text.TrimEnd();
    }
    [GeneratedRegex(@"\A\#\s+CallaVia Studio\s+(?<version>\d+\.\d+\.\d+)\s*(?:\n|\z)",RegexOptions.CultureInvariant)]
    private static partial Regex ReleaseTitleRegex();
}
