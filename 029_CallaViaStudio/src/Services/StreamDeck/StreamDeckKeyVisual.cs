namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Transport-agnostic visual for a single Stream Deck soft key. Producers build
/// one of these for every keyIndex they want to update; the transport adapters
/// render the same logical key for Windows strips and future physical Stream
/// Deck devices.
/// </summary>
/// <remarks>
/// <para>
/// <b>Colors</b> are 32-bit ARGB packed as <c>0xAARRGGBB</c>. The producer
/// sets them independently of the transport adapter's enabled / active theming
/// — e.g. a custom red LAN icon stays red even when the camera is disabled,
/// while the standard Lan icon uses the active / theme background colors. The
/// tint stays visible; transports handle dimming for readability and layer the
/// enabled / active border overlay on top.
/// </para>
/// <para>
/// <b><see cref="Icon"/> </b> is a glyph identity string consumed by
/// <see cref="StreamDeckMaterialIconResolver"/>. Common values:
/// </para>
/// <list type="bullet">
///   <item><description>Catalog items prefix with their kind letter
///   (<c>S</c> Scene / <c>M</c> Media / <c>R</c> Preview / <c>W</c> Studio /
///   <c>C</c> Camera / <c>A</c> Audio / <c>V</c> Voice /
///   <c>U</c> Action / <c>L</c> Streaming / <c>Z</c> Deck) — view-model
///   helper <c>ToStreamDeckGlyphIdentity</c> handles the mapping.</description></item>
///   <item><description>Page navigation uses the <c>P*</c> prefix:
///   <c>PBackUp</c>, <c>PBackDown</c>, <c>PUp</c>, <c>PDown</c>.</description></item>
///   <item><description>Custom purpose-built glyphs use <c>Custom-*</c>:
///   <c>Custom-CallaVia</c>, <c>Custom-Lan</c>, <c>Custom-Bitrate</c>.</description></item>
///   <item><description>Material Design Icons (the resolver strips the
///   <c>mdi:</c> prefix and parses kebab-cased names like
///   <c>"volume-high"</c>).</description></item>
/// </list>
/// <para>
/// A typed <c>StreamDeckGlyph</c> record would be cleaner but every transport
/// would need to parse it anyway, and the on-the-wire string format is
/// grep-able in logs. So we keep the string contract.
/// </para>
/// </remarks>
public sealed record StreamDeckKeyVisual(
    string Label,
    string Detail,
    string Icon,
    bool IsEnabled,
    bool IsActive,
    uint BackgroundColor,
    uint AccentColor,
    uint ForegroundColor,
    bool IsDetailMonospaced,
    string? LabelAccentSuffix = null,
    uint LabelAccentColor = 0xFFFF9E57);
