/*
 * Builds a complete HTML directory listing page as one string from the current folder's path
 * segments, its file system entries and a paging offset. Render writes a fixed page head that
 * loads styles, scripts and the icon through "/?asset=" URLs. It then adds a breadcrumb trail, a
 * header row with a count, an optional parent link, one row per entry, an empty-state note and
 * previous/next page links. PathFor turns segment arrays into escaped URLs, FormatSize shortens
 * byte counts and IconFor maps extensions to a data-icon category.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace CallaVia.Studio.Services.LocalNetwork;

static class RecordingFileListing
{
    /// <summary>
    /// Prefix of embedded resource names; the server appends a requested asset name to it, so
    /// "base.css" resolves to this prefix followed by "base.css".
    /// </summary>
    internal const string AssetPrefix = "CallaVia.Studio.FileServer.";

    /// <summary>
    /// Segments are unescaped folder names from the shared root down to the current folder, and an
    /// empty array means the root. At most 500 entries are rendered, and offset only shapes the
    /// paging links.
    /// </summary>
    internal static string Render(string[] segments, FileSystemInfo[] entries, int offset)
    {
        var html = new StringBuilder("<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\">\n" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
            "<title>CallaVia Studio</title><script src=\"/?asset=appearance.js\"></script>\n" +
            "<link rel=\"icon\" type=\"image/x-icon\" href=\"/?asset=logo.ico\">\n" +
            "<link rel=\"stylesheet\" href=\"/?asset=fonts.css\"><link rel=\"stylesheet\" href=\"/?asset=base.css\">\n" +
            "<link rel=\"stylesheet\" href=\"/?asset=index.css\"><script defer src=\"/?asset=listing.js\"></script>\n" +
            "</head><body><header class=\"site-header\"><div class=\"header-inner\">\n" +
            "<a class=\"brand\" href=\"/\" aria-label=\"CallaVia Studio\"><img class=\"brand-mark\" src=\"/?asset=logo.ico\" width=\"36\" height=\"36\" alt=\"\">\n" +
            "<span class=\"brand-text\"><span>CallaVia</span><span class=\"brand-section\">Studio</span></span></a>\n" +
            "<button type=\"button\" class=\"theme-toggle\" data-theme=\"system\" aria-label=\"Переключить тему\" title=\"Тема: авто\">\n" +
            "<svg class=\"theme-icon icon-auto\" aria-hidden=\"true\" viewBox=\"0 0 24 24\"><rect x=\"3\" y=\"4\" width=\"18\" height=\"13\" rx=\"2\"/><path d=\"M8 21h8m-4-4v4\"/></svg>\n" +
            "<svg class=\"theme-icon icon-light\" aria-hidden=\"true\" viewBox=\"0 0 24 24\"><circle cx=\"12\" cy=\"12\" r=\"4\"/><path d=\"M12 2v2m0 16v2M2 12h2m16 0h2M5 5l1.5 1.5m11 11L19 19M5 19l1.5-1.5m11-11L19 5\"/></svg>\n" +
            "<svg class=\"theme-icon icon-dark\" aria-hidden=\"true\" viewBox=\"0 0 24 24\"><path d=\"M20.9 13A9 9 0 0 1 11 3.1 9 9 0 1 0 20.9 13Z\"/></svg></button>\n" +
            "</div></header><main class=\"page-shell\"><div class=\"entry-form\"><div class=\"list-toolbar\">\n" +
            "<nav class=\"breadcrumbs\" aria-label=\"Путь к папке\"><ol class=\"path-list\"><li><a href=\"/\" aria-label=\"Корневая папка\">" +
            "<svg class=\"home-icon\" aria-hidden=\"true\" viewBox=\"0 0 24 24\"><path d=\"m3 10 9-7 9 7v10H3Zm6 10v-7h6v7\"/></svg></a></li>");

        // Each breadcrumb links to the prefix ending at that segment, so segments ["a","b"] give
        // links "/a/" and "/a/b/"; the text is HTML-encoded while the href is percent-escaped.
        for (var i = 0; i < segments.Length; i++)
            html.Append("<li><a href=\"").Append(PathFor(segments.Take(i + 1).ToArray(), true)).Append("\">")
                .Append(WebUtility.HtmlEncode(segments[i])).Append("</a></li>");

        // The count is capped at 500 to match the rows rendered below rather than the full length
        // of entries.
        html.Append("</ol></nav><div class=\"filter\"><label><span class=\"sr-only\">Поиск на странице</span>\n" +
            "<input type=\"text\" autocomplete=\"off\" spellcheck=\"false\" placeholder=\"Поиск на странице…\"></label>\n" +
            "<button type=\"button\" aria-label=\"Очистить поиск\">×</button></div></div>\n" +
            "<ul class=\"entry-list\"><li class=\"header\"><div class=\"detail\"><span class=\"entry-count\">" +
            Math.Min(entries.Length, 500) + "</span><span class=\"field name\">Имя</span><span class=\"field size\">Размер</span><span class=\"field time\">Изменён</span></div></li>");

        // The parent row appears only below the root; SkipLast(1) of ["a"] is empty, which PathFor
        // turns into "/".
        if (segments.Length != 0)
            html.Append("<li class=\"parent\"><a class=\"detail\" href=\"").Append(PathFor(segments.SkipLast(1).ToArray(), true))
                .Append("\"><span class=\"field name\">..</span></a></li>");

        // Take runs before sorting, so only the first 500 entries are ordered: folders first,
        // because true sorts ahead of false in descending order, then names compared
        // case-insensitively.
        foreach (var entry in entries.Take(500)
            .OrderByDescending(static entry => (entry.Attributes & FileAttributes.Directory) != 0)
            .ThenBy(static entry => entry.Name, StringComparer.OrdinalIgnoreCase))
        {
            var folder = (entry.Attributes & FileAttributes.Directory) != 0;
            // Encoded once and reused for both the data-name attribute and the visible text;
            // HtmlEncode also escapes quotes, so the attribute value stays closed.
            var name = WebUtility.HtmlEncode(entry.Name);
            // The href is built from the raw name so PathFor escapes it, and folders get a
            // trailing slash in both the link and the visible name, while the size is blank for
            // directories.
            html.Append("<li class=\"").Append(folder ? "dir" : "file").Append("\" data-name=\"").Append(name)
                .Append("\" data-icon=\"").Append(IconFor(entry.Extension)).Append("\">")
                .Append("<a class=\"detail\" href=\"").Append(PathFor(segments.Append(entry.Name).ToArray(), folder))
                .Append("\"><span class=\"field name\" translate=\"no\">").Append(name)
                .Append(folder ? "/" : "")
                .Append("</span><span class=\"field size\">")
                .Append(entry is FileInfo file ? FormatSize(file.Length) : "")
                .Append("</span><span class=\"field time\">")
                .Append(entry.LastWriteTime.ToString("yyyy.MM.dd HH:mm", CultureInfo.InvariantCulture))
                .Append("</span></a></li>");
        }
        // The empty-state paragraph is always written but carries the hidden attribute unless
        // entries is empty.
        html.Append("</ul><p class=\"empty-state\"").Append(entries.Length == 0 ? "" : " hidden")
            .Append(">В этой папке пока нет файлов.</p></div>");

        // The previous link clamps at zero, so offset 300 gives "?offset=0"; both links are bare
        // query strings and stay on the current folder path.
        if (offset > 0)
            html.Append("<a href=\"?offset=").Append(Math.Max(0, offset - 500)).Append("\">← Предыдущая страница</a>");
        // The next link needs more than 500 entries and stops once offset reaches 100 000; offset
        // 1000 links to 1500.
        if (entries.Length > 500 && offset < 100_000)
            html.Append("<a href=\"?offset=").Append(offset + 500).Append("\">Следующая страница →</a>");
        return html.Append("</main></body></html>").ToString();
    }

    /// <summary>
    /// Each segment goes through Uri.EscapeDataString, so a slash or space inside a name becomes
    /// %2F or %20; ["a b","c"] with folder false gives "/a%20b/c".
    /// </summary>
    private static string PathFor(string[] segments, bool folder) =>
        segments.Length == 0 ? "/" : "/" + string.Join('/', segments.Select(Uri.EscapeDataString)) + (folder ? "/" : "");

    /// <summary>
    /// Picks the largest binary unit the size reaches and shows at most one decimal, so 1536 gives
    /// 1.5 in the kilobyte unit, while 1023 stays a whole byte count.
    /// </summary>
    private static string FormatSize(long size) =>
        size >= 1_073_741_824 ? (size / 1_073_741_824d).ToString("0.#", CultureInfo.InvariantCulture) + " ГБ" :
        size >= 1_048_576 ? (size / 1_048_576d).ToString("0.#", CultureInfo.InvariantCulture) + " МБ" :
        size >= 1024 ? (size / 1024d).ToString("0.#", CultureInfo.InvariantCulture) + " КБ" :
        size.ToString(CultureInfo.InvariantCulture) + " Б";

    /// <summary>
    /// The extension is lowercased first, so ".MP4" maps to video, and an empty or unknown
    /// extension falls back to "file".
    /// </summary>
    private static string IconFor(string extension) => extension.ToLowerInvariant() switch
    {
        ".mp4" or ".mov" or ".mkv" or ".avi" or ".webm" => "video",
        ".mp3" or ".wav" or ".aac" or ".flac" => "audio",
        ".jpg" or ".jpeg" or ".png" or ".gif" or ".svg" => "image",
        ".pdf" => "pdf",
        ".zip" or ".7z" or ".tar" or ".gz" => "archive",
        ".txt" or ".md" or ".srt" or ".vtt" => "text",
        _ => "file"
    };
}
