using System.Diagnostics;

namespace CallaVia.Studio.Shared;

public class FFmpegOptions
{
    /// <summary>
    /// Native library directory after platform adjustment. Combine with
    /// <c>LD_LIBRARY_PATH</c> when launching FFmpeg helper processes.
    /// </summary>
    public static string LibDirPath
    {
        get
        {
            // On Linux the libraries sit in a lib subfolder; elsewhere the ffmpeg folder itself is
            // returned.
            var ffmpegPath = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
            if (OperatingSystem.IsLinux())
                ffmpegPath = Path.Combine(ffmpegPath, "lib");
            return ffmpegPath;
        }
    }

    public static string BinDirPath
    {
        get
        {
            // On Linux the binaries sit in a bin subfolder; elsewhere this equals LibDirPath.
            var ffmpegPath = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
            if (OperatingSystem.IsLinux())
                ffmpegPath = Path.Combine(ffmpegPath, "bin");
            return ffmpegPath;
        }
    }

    /// <summary>
    /// Adds the process-local FFmpeg library directory without mutating the
    /// native dynamic loader environment of the host process.
    /// </summary>
    public static void ConfigureEnvironment(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);

        if (!OperatingSystem.IsLinux())
            return;

        string libPath = LibDirPath;
        startInfo.Environment.TryGetValue("LD_LIBRARY_PATH", out string? existing);
        // Removes exact duplicates of libPath so it appears once. Empty segments from a leading or
        // doubled separator are kept.
        var existingPaths = string.IsNullOrEmpty(existing)
            ? Array.Empty<string>()
            : existing
                .Split(Path.PathSeparator)
                .Where(path => !string.Equals(
                    path,
                    libPath,
                    StringComparison.Ordinal))
                .ToArray();
        // The bundled folder goes first so its libraries win: "/a" with libPath "<lib>" becomes
        // "<lib>:/a".
        startInfo.Environment["LD_LIBRARY_PATH"] = existingPaths.Length == 0
            ? libPath
            : libPath + Path.PathSeparator + string.Join(Path.PathSeparator, existingPaths);
    }
}
