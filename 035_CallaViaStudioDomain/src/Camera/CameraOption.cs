/*
 * Turns FFmpeg text output into camera format entries, one for each line that contains
 * "pixel_format".
 */
using System;
using System.Collections.Generic;

namespace CallaVia.Studio.Domain.Camera;

public class CameraOption
{
    public static List<CameraOption> ParseCameraOptions(string ffmpegOutput)
    {
        var options = new List<CameraOption>();

        var lines = ffmpegOutput.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            if (line.Contains("pixel_format"))
            {
                // After splitting on spaces and '=', tokens 1, 3, 5 and 7 become the format,
                // width, height and fps. A matching line with fewer than eight tokens throws
                // IndexOutOfRangeException, and a non-numeric token throws FormatException.
                var sp = line.Split([' ', '='], StringSplitOptions.RemoveEmptyEntries);
                var info = new CameraOption
                {
                    PixelFormat = sp[1],
                    Width = int.Parse(sp[3]),
                    Height = int.Parse(sp[5]),
                    Fps = int.Parse(sp[7])
                };
                options.Add(info);
            }
        }

        return options;
    }

    public string PixelFormat { get; set; } = string.Empty;

    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; }
}
