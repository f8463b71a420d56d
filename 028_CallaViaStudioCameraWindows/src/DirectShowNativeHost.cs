using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Camera.Windows;

/// <summary>
/// Loads the native DirectShow host libraries from the application directory before the
/// capture wrapper makes its first native call.
/// </summary>
/// <remarks>
/// The loader does no probing: each host library is loaded by name from the base directory,
/// and a missing or unloadable file is reported as a diagnostic string instead of throwing.
/// </remarks>
public static class DirectShowNativeHost
{
    /// <summary>
    /// The order matters, because the loop stops at the first failure and only the first failing
    /// file is reported.
    /// </summary>
    internal static readonly string[] HostLibraries =
        ["Ijwhost.dll", "dshowcapture.dll"];

    /// <summary>
    /// Lazy caches the first result, including a failure string, so a failed preload is not retried
    /// in this process.
    /// </summary>
    private static readonly Lazy<string?> Preloaded = new(
        static () => Preload(AppContext.BaseDirectory));

    /// <summary>
    /// Loads the host from <c>AppContext.BaseDirectory</c> once and returns the cached result.
    /// </summary>
    /// <returns>The diagnostic describing the first failure, or <c>null</c> when the host is
    /// loaded or cannot be involved.</returns>
    public static string? EnsurePreloaded() => Preloaded.Value;

    /// <summary>
    /// Loads the host from <paramref name="baseDirectory"/>.
    /// </summary>
    /// <returns>The diagnostic describing the first failure, or <c>null</c> when the host is
    /// loaded or cannot be involved.</returns>
    internal static string? Preload(string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(baseDirectory);

        // On other platforms the host cannot be involved, so null is returned instead of a
        // diagnostic.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        foreach (var file in HostLibraries)
        {
            var path = Path.Combine(baseDirectory, file);

            // The file is checked first so that a missing file gets its own message, separate from
            // a load failure.
            if (!File.Exists(path))
            {
                return $"{file} is missing in {baseDirectory}";
            }

            // The handle is discarded and never freed, so the library stays loaded for the life of
            // the process.
            if (!NativeLibrary.TryLoad(path, out _))
            {
                return $"{file} failed to load from {path}";
            }
        }

        return null;
    }
}
