/*
 * Turns FFmpeg device-listing text into CameraFormat entries and summarizes a camera's format list
 * for people and spreadsheets. ParseFromFFmpegOutput feeds each output line to ParseFormatLine,
 * merges the results without duplicates and sorts them best first. GetUniqueResolutions and
 * GetFrameRatesForResolution slice a format list by resolution. GenerateCameraCapabilityReport
 * combines those slices with pixel-format counts and CameraUtilities recommendations into text,
 * while ExportToCsv writes one row per format. All methods are static and keep no state.
 */
using FFmpeg.AutoGen;
using System.Text.RegularExpressions;

namespace CallaVia.Studio.Camera;

public static class EnhancedCameraUtilities
{
    /// <summary>
    /// Парсит FFmpeg output для извлечения форматов камеры
    /// </summary>
    public static List<CameraFormat> ParseFromFFmpegOutput(string ffmpegOutput)
    {
        var formats = new List<CameraFormat>();

        if (string.IsNullOrEmpty(ffmpegOutput))
            return formats;

        try
        {
            // Разбиваем вывод на строки
            var lines = ffmpegOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                // Each line is parsed on its own, so a resolution and its fps values pair up only
                // when they appear on the same line.
                var parsedFormats = ParseFormatLine(line);
                foreach (var format in parsedFormats)
                {
                    // A linear scan with CameraFormat.Equals, so a format that appears on several
                    // lines is kept once.
                    if (format != null && !formats.Any(f => f.Equals(format)))
                    {
                        formats.Add(format);
                    }
                }
            }

            // Сортируем по качеству (сначала высокое качество)
            return formats.OrderByDescending(f => f.PixelCount)
                         .ThenByDescending(f => f.FrameRate)
                         .ToList();
        }
        catch (Exception)
        {
            // On an exception the formats collected so far come back unsorted, because sorting
            // happens only on the normal path.
            return formats;
        }
    }

    /// <summary>
    /// Reads key=value text: for example, 's=1280x720 pixel_format=yuyv422 fps=30 fps=15' gives two
    /// 1280x720 formats, at 15 and then 30 fps, with the pixel format that av_get_pix_fmt returns
    /// for 'yuyv422'.
    /// </summary>
    private static List<CameraFormat> ParseFormatLine(string line)
    {
        var formats = new List<CameraFormat>();

        try
        {
            // Ищем разрешение
            var resMatch = Regex.Match(line, @"s=(\d+)x(\d+)");
            var pixFmtMatch = Regex.Match(line, @"pixel_format=(\w+)");
            var vcodecMatch = Regex.Match(line, @"vcodec=(\w+)");

            // Without an 's=WxH' match the line yields nothing, even if it has fps or
            // pixel_format.
            if (!resMatch.Success) return formats;

            // int.Parse throws on digit runs beyond int range, and the catch then returns the
            // still-empty list.
            int width = int.Parse(resMatch.Groups[1].Value);
            int height = int.Parse(resMatch.Groups[2].Value);

            AVPixelFormat pixelFormat = AVPixelFormat.AV_PIX_FMT_NONE;

            // Определяем пиксельный формат
            if (pixFmtMatch.Success)
            {
                // pixel_format wins when vcodec is also present. av_get_pix_fmt returns
                // AV_PIX_FMT_NONE for a name it doesn't know.
                pixelFormat = ffmpeg.av_get_pix_fmt(pixFmtMatch.Groups[1].Value);
            }
            else if (vcodecMatch.Success)
            {
                // Для кодеков ставим определенные форматы
                var codec = vcodecMatch.Groups[1].Value;
                // Only mjpeg and h264 are mapped; any other codec leaves NONE, which the report
                // skips and the CSV shows as 'Auto'.
                pixelFormat = codec switch
                {
                    "mjpeg" => AVPixelFormat.AV_PIX_FMT_YUVJ420P,
                    "h264" => AVPixelFormat.AV_PIX_FMT_YUV420P,
                    _ => AVPixelFormat.AV_PIX_FMT_NONE
                };
            }

            // Ищем частоту кадров
            var fpsMatches = Regex.Matches(line, @"fps=([\d.]+)");
            // A set, so 'fps=30 fps=30' produces only one 30 fps format.
            var frameRates = new HashSet<double>();

            foreach (Match fpsMatch in fpsMatches)
            {
                // Invariant culture keeps '29.97' parsing as 29.97 under any locale; a match such
                // as '1.2.3' fails TryParse and is skipped.
                if (double.TryParse(fpsMatch.Groups[1].Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double fps))
                {
                    frameRates.Add(fps);
                }
            }

            // Если не нашли частоты кадров, добавляем стандартные
            if (!frameRates.Any())
            {
                // A resolution with no parseable fps still yields one format, at an assumed 30
                // fps.
                frameRates.Add(30); // Значение по умолчанию
            }

            // Создаем формат для каждой частоты кадров
            foreach (var frameRate in frameRates.OrderBy(fps => fps))
            {
                formats.Add(new CameraFormat
                {
                    Width = width,
                    Height = height,
                    FrameRate = frameRate,
                    PixelFormat = pixelFormat
                });
            }
        }
        catch (Exception)
        {
        }

        return formats;
    }

    /// <summary>
    /// Получает уникальные разрешения из списка форматов
    /// </summary>
    public static List<(int width, int height)> GetUniqueResolutions(List<CameraFormat> formats)
    {
        // Equal areas, such as 1280x720 and 720x1280, keep first-seen order because
        // OrderByDescending is stable.
        return formats.Select(f => (f.Width, f.Height))
                     .Distinct()
                     .OrderByDescending(r => r.Width * r.Height)
                     .ToList();
    }

    /// <summary>
    /// Получает частоты кадров для указанного разрешения
    /// </summary>
    public static List<double> GetFrameRatesForResolution(List<CameraFormat> formats, int width, int height)
    {
        // Both dimensions must match exactly. Rates are de-duplicated and listed highest first,
        // for example 30, 25, 15; an unknown resolution gives an empty list.
        return formats.Where(f => f.Width == width && f.Height == height)
                     .Select(f => f.FrameRate)
                     .Distinct()
                     .OrderByDescending(fps => fps)
                     .ToList();
    }

    /// <summary>
    /// Создает человеко-читаемый отчет о возможностях камеры
    /// </summary>
    public static string GenerateCameraCapabilityReport(CameraDevice camera)
    {
        var report = new System.Text.StringBuilder();

        report.AppendLine($"=== Отчет о возможностях камеры: {camera.Name} ===");
        report.AppendLine($"Путь: {camera.Path}");
        report.AppendLine($"Всего форматов: {camera.SupportedFormats.Count}");
        report.AppendLine();

        // Уникальные разрешения
        var uniqueResolutions = GetUniqueResolutions(camera.SupportedFormats);
        report.AppendLine($"Поддерживаемые разрешения ({uniqueResolutions.Count}):");

        foreach (var res in uniqueResolutions)
        {
            // Quality is requested with a CameraFormat that carries only width and height.
            var frameRates = GetFrameRatesForResolution(camera.SupportedFormats, res.width, res.height);
            var quality = CameraUtilities.GetVideoQuality(new CameraFormat { Width = res.width, Height = res.height });

            report.AppendLine($"  • {res.width}x{res.height} ({quality})");
            // F1 without a culture uses the current culture, so 29.97 prints as 30.0 and the
            // decimal separator can differ from the invariant CSV output.
            report.AppendLine($"    FPS: {string.Join(", ", frameRates.Select(fps => fps.ToString("F1")))}");
        }

        report.AppendLine();

        // Поддерживаемые форматы пикселей
        var pixelFormats = camera.SupportedFormats
            .Where(f => f.PixelFormat != AVPixelFormat.AV_PIX_FMT_NONE)
            .GroupBy(f => f.PixelFormat)
            .ToList();

        // Formats with AV_PIX_FMT_NONE are excluded; if every format has NONE, this section is
        // omitted.
        if (pixelFormats.Any())
        {
            report.AppendLine($"Форматы пикселей ({pixelFormats.Count}):");
            foreach (var pf in pixelFormats)
            {
                // The count shown is how many formats share this pixel format; a name that FFmpeg
                // can't resolve prints as 'Unknown'.
                var formatName = ffmpeg.av_get_pix_fmt_name(pf.Key) ?? "Unknown";
                report.AppendLine($"  • {formatName} ({pf.Count()} конфигураций)");
            }
            report.AppendLine();
        }

        // Рекомендации
        var recommended = CameraUtilities.GetRecommendedFormats(camera);
        if (recommended.Any())
        {
            report.AppendLine("Рекомендуемые форматы:");
            foreach (var rec in recommended)
            {
                report.AppendLine($"  • {rec.Key}: {rec.Value}");
            }
        }

        return report.ToString();
    }

    /// <summary>
    /// Экспортирует возможности камеры в CSV
    /// </summary>
    public static string ExportToCsv(CameraDevice camera)
    {
        var csv = new System.Text.StringBuilder();

        csv.AppendLine("Width,Height,FrameRate,PixelFormat,Quality,BitRate");

        foreach (var format in camera.SupportedFormats)
        {
            // NONE becomes 'Auto', and a value that av_get_pix_fmt_name can't name becomes
            // 'Unknown'.
            var pixelFormat = format.PixelFormat == AVPixelFormat.AV_PIX_FMT_NONE ? "Auto" :
                             ffmpeg.av_get_pix_fmt_name(format.PixelFormat) ?? "Unknown";
            var quality = CameraUtilities.GetVideoQuality(format);
            var bitrate = CameraUtilities.EstimateBitrate(format, 0.6);

            // Frame rate uses invariant culture so that its decimal point can't collide with the
            // comma separator.
            csv.AppendLine($"{format.Width},{format.Height},{format.FrameRate.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)},{pixelFormat},{quality},{bitrate}");
        }

        return csv.ToString();
    }
}
