/*
 * Describes font families, flagged bundled or not, returned in offset-based pages.
 */
using System.Collections.Generic;

namespace CallaVia.Studio.Mcp;

public sealed record McpFontInfo(string Family, bool Bundled);

public sealed record McpFontPage(IReadOnlyList<McpFontInfo> Fonts, int? NextOffset);
