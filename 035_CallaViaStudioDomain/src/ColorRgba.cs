/*
 * Holds an 8-bit-per-channel RGBA color as an immutable value, with preset constants, conversion
 * to a packed 32-bit integer with alpha in the top byte, and a "#RRGGBBAA" text form. FromHex
 * parses six or eight hex digits in that same channel order, so the eight-digit output of ToString
 * parses back to the same color.
 */
using System.Globalization;

namespace CallaVia.Studio.Domain;

/// <summary>RGBA (0..255 each). Pure data; no Avalonia/SkiaSharp dependency.</summary>
public readonly record struct ColorRgba
{
    public byte R { get; init; }
    public byte G { get; init; }
    public byte B { get; init; }
    public byte A { get; init; }

    public ColorRgba(byte R, byte G, byte B, byte A)
    {
        this.R = R;
        this.G = G;
        this.B = B;
        this.A = A;
    }

    public static readonly ColorRgba Transparent = new(0, 0, 0, 0);
    public static readonly ColorRgba Black = new(0, 0, 0, 0xFF);
    public static readonly ColorRgba White = new(0xFF, 0xFF, 0xFF, 0xFF);
    public static readonly ColorRgba Gray = new(0x80, 0x80, 0x80, 0xFF);

    /// <summary>SkiaSharp SKColor packed value (0xAARRGGBB).</summary>
    public uint ToPackedBgra() => (uint)B | ((uint)G << 8) | ((uint)R << 16) | ((uint)A << 24);

    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}{A:X2}";

    public void Deconstruct(out byte R, out byte G, out byte B, out byte A)
    {
        R = this.R;
        G = this.G;
        B = this.B;
        A = this.A;
    }

    /// <summary>
    /// Parses "#RRGGBB" or "#RRGGBBAA". The leading hash mark is optional;
    /// case is irrelevant. Without an alpha pair, A is 255.
    /// </summary>
    public static ColorRgba FromHex(string hex)
    {
        if (string.IsNullOrEmpty(hex)) throw new ArgumentException("hex required", nameof(hex));
        // A lone "#" leaves an empty span. That span, like any digit count other than 6 or 8,
        // throws ArgumentException before any parsing.
        var s = hex[0] == '#' ? hex.AsSpan(1) : hex.AsSpan();
        if (s.Length != 6 && s.Length != 8)
            throw new ArgumentException($"hex must be #RRGGBB or #RRGGBBAA, got '{hex}'", nameof(hex));
        // Characters that are not hex digits make byte.Parse throw FormatException.
        var r = byte.Parse(s[0..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var g = byte.Parse(s[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var b = byte.Parse(s[4..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Example: "#336699" has six digits, so it gives (0x33, 0x66, 0x99, 0xFF), which is fully
        // opaque.
        var a = s.Length == 8 ? byte.Parse(s[6..8], NumberStyles.HexNumber, CultureInfo.InvariantCulture) : (byte)0xFF;
        return new ColorRgba(r, g, b, a);
    }
}
