using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// Shared serialization options used by every content's `ExportProperties` /
/// `ImportProperties` to read / write `Content.PropertiesJson`. Configuring
/// the encoder once at the shared boundary keeps per-call sites from drifting.
/// </summary>
public static class ContentJsonOptions
{
    public static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };
}
