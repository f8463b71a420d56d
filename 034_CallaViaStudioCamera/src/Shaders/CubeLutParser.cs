/*
 * Reads a .cube text file line by line. It collects LUT_3D_SIZE, optional DOMAIN_MIN and
 * DOMAIN_MAX values, and every line of three parseable floats as a colour entry. After checking
 * that exactly size³ entries were read, it normalises each entry by the domain, quantises it to
 * 8-bit RGBA and lays the z slices out as square tiles in one 2D image. The result holds an
 * SKImage made from a copy of those bytes, the bytes themselves and the tile geometry needed to
 * sample the image.
 */
using System.Globalization;
using SkiaSharp;

namespace CallaVia.Studio.Camera.Shaders;

/// <summary>
/// .cube 读取器：把 N³ 的 3D LUT 展开为 2D 平铺图。
/// 每个 z 切片是一块 N×N 的图块，图块按 ceil(sqrt(N)) 列排布；
/// 图块内像素 (ix,iy) 取条目 z*N*N + iy*N + ix。
/// </summary>
public static class CubeLutParser
{
    /// <summary>解析 .cube 文件为 LUT 平铺图及 TilesX / TilesY / LutSize；
    /// 格式无效或读取失败时返回 null。</summary>
    public static CubeLutData? LoadCubeFile(string path)
    {
        // Any exception ends in the catch and yields null. Examples include a missing file, a
        // non-numeric LUT_3D_SIZE, and a DOMAIN line with fewer than three values.
        try
        {
            using var reader = new StreamReader(path);
            int lutSize = 0;
            float domainMinR = 0, domainMinG = 0, domainMinB = 0;
            // The domain defaults to 0..1, so entries in files without DOMAIN lines are only
            // clamped and quantised.
            float domainMaxR = 1, domainMaxG = 1, domainMaxB = 1;
            var data = new List<(float R, float G, float B)>();

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped after trimming.
                if (string.IsNullOrEmpty(line) || line.StartsWith('#'))
                    continue;
                if (line.StartsWith("LUT_3D_SIZE"))
                    lutSize = int.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
                else if (line.StartsWith("DOMAIN_MIN"))
                {
                    var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    domainMinR = float.Parse(p[1], CultureInfo.InvariantCulture);
                    domainMinG = float.Parse(p[2], CultureInfo.InvariantCulture);
                    domainMinB = float.Parse(p[3], CultureInfo.InvariantCulture);
                }
                else if (line.StartsWith("DOMAIN_MAX"))
                {
                    var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    domainMaxR = float.Parse(p[1], CultureInfo.InvariantCulture);
                    domainMaxG = float.Parse(p[2], CultureInfo.InvariantCulture);
                    domainMaxB = float.Parse(p[3], CultureInfo.InvariantCulture);
                }
                else if (!line.StartsWith("TITLE") && !line.StartsWith("LUT_1D_SIZE"))
                {
                    // Any line that is not a recognised keyword, TITLE or LUT_1D_SIZE is treated
                    // as a data row. Rows whose first three tokens are not floats are dropped
                    // without error.
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 3
                        && float.TryParse(parts[0], CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(parts[1], CultureInfo.InvariantCulture, out float y)
                        && float.TryParse(parts[2], CultureInfo.InvariantCulture, out float z))
                    {
                        data.Add((x, y, z));
                    }
                }
            }

            // 尺寸无效或条目数不等于 size³ 时视为无效 LUT。
            if (lutSize <= 0 || data.Count != lutSize * lutSize * lutSize)
                return null;

            // Tiles form a near-square grid. For N = 33, tilesX = ceil(5.74) = 6 and tilesY = (33
            // + 5) / 6 = 6, giving a 198×198 image. For N = 17, 5 columns and 4 rows give an 85×68
            // image.
            int tilesX = (int)Math.Ceiling(Math.Sqrt(lutSize));
            int tilesY = (lutSize + tilesX - 1) / tilesX;
            int imgW = tilesX * lutSize;
            int imgH = tilesY * lutSize;

            var rgba = new byte[imgW * imgH * 4];
            for (int z = 0; z < lutSize; z++)
            {
                // Slices fill tiles row by row, so with 6 columns slice z = 14 lands in column 2
                // of row 2.
                int tileX = z % tilesX;
                int tileY = z / tilesX;
                for (int iy = 0; iy < lutSize; iy++)
                {
                    for (int ix = 0; ix < lutSize; ix++)
                    {
                        int rIndex = z * lutSize * lutSize + iy * lutSize + ix;
                        var rgb = data[rIndex];
                        float r = rgb.R;
                        float g = rgb.G;
                        float b = rgb.B;

                        // 按 DOMAIN_MIN / DOMAIN_MAX 归一化到 0..1。
                        r = (r - domainMinR) / (domainMaxR - domainMinR);
                        g = (g - domainMinG) / (domainMaxG - domainMinG);
                        b = (b - domainMinB) / (domainMaxB - domainMinB);

                        // The pixel position is the tile's origin plus the in-tile offset, with
                        // four bytes per pixel.
                        int px = tileX * lutSize + ix;
                        int py = tileY * lutSize + iy;
                        int pIndex = (py * imgW + px) * 4;

                        // Each value is clamped, scaled and then truncated. For example, 0.5
                        // becomes 127 because 127.5 is cut down, and values outside the domain
                        // saturate at 0 or 255.
                        rgba[pIndex + 0] = (byte)(Math.Clamp(r, 0, 1) * 255);
                        rgba[pIndex + 1] = (byte)(Math.Clamp(g, 0, 1) * 255);
                        rgba[pIndex + 2] = (byte)(Math.Clamp(b, 0, 1) * 255);
                        // Alpha is always 255, which matches the Opaque alpha type used for the
                        // image.
                        rgba[pIndex + 3] = 255;
                    }
                }
            }

            var info = new SKImageInfo(imgW, imgH, SKColorType.Rgba8888, SKAlphaType.Opaque);
            // FromPixelCopy copies rgba into the image, so RawRgba is a separate buffer holding
            // identical contents.
            var skImage = SKImage.FromPixelCopy(info, rgba);

            return new CubeLutData
            {
                Image = skImage,
                RawRgba = rgba,
                LutSize = lutSize,
                TilesX = tilesX,
                TilesY = tilesY,
                ImgWidth = imgW,
                ImgHeight = imgH
            };
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>.cube 读取结果</summary>
public class CubeLutData : IDisposable
{
    public SKImage? Image { get; init; }
    // 平铺图的原始 RGBA 字节（与 Image 同一份像素数据）。
    public byte[] RawRgba { get; init; } = System.Array.Empty<byte>();
    public int LutSize { get; init; }
    public int TilesX { get; init; }
    public int TilesY { get; init; }
    public int ImgWidth { get; init; }
    public int ImgHeight { get; init; }

    /// <summary>
    /// Only the image is disposed; RawRgba is an ordinary managed array.
    /// </summary>
    public void Dispose() => Image?.Dispose();
}
