/*
 * Checks that recording output paths name a local filesystem location free of device syntax and
 * existing reparse points. It also turns path-bearing failures into messages that expose only a
 * short, sanitized final name. Finally, it fans program audio out to between one and six WAV
 * writers placed beside the video file. The sink constructor derives every track path first,
 * passes each through the path policy and rejects targets that already exist. Only then does it
 * start one ProgramAudioWaveSink per track, disposing any already started if a later one fails.
 * Emit, failure reports, completion, rollback and disposal are forwarded to every track.
 */
using System.Collections.Immutable;
using System.Globalization;
using CallaVia.Studio.Domain.Audio;

namespace CallaVia.Studio.Engine.Output;

/// <summary>Preflights a recording output path for a local filesystem target without reparse components.</summary>
internal static class RecordingOutputPathPolicy
{
    /// <summary>
    /// Runs the checks from cheapest to costliest: lexical rules on the raw string, full-path
    /// resolution, lexical rules again, a root check, the Windows drive type, and finally a
    /// filesystem walk. The two resolvers exist so callers can substitute the drive and attribute
    /// lookups; the defaults are DriveInfo and File.GetAttributes. Returns the resolved full path.
    /// </summary>
    internal static string EnsureSupported(
        string outputPath,
        Func<string, DriveType>? driveTypeResolver = null,
        Func<string, FileAttributes?>? pathAttributesResolver = null)
    {
        EnsureLexicallySupported(outputPath);
        string fullPath;
        // Resolution failures of the listed kinds are rethrown with a sanitized message, so the
        // raw path never reaches the caller through the exception text.
        try { fullPath = Path.GetFullPath(outputPath); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            throw new InvalidOperationException(
                RecordingPathDisclosure.FormatFailure("Resolve recording output path", outputPath, exception));
        }
        // Resolution can produce a form the raw string did not show. For example, a relative
        // "take.wav" resolved while the current directory is a UNC share becomes
        // "\\server\share\take.wav", so the lexical rules are applied again.
        EnsureLexicallyLocal(fullPath);
        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root))
            throw new InvalidOperationException(
                "Recording target '" + RecordingPathDisclosure.GetSafeName(outputPath) +
                "' did not resolve to a verifiable filesystem root.");
        if (OperatingSystem.IsWindows())
            EnsureWindowsDriveIsLocal(
                outputPath,
                root,
                driveTypeResolver ?? ResolveDriveType);
        EnsureNoReparseComponents(
            outputPath, fullPath, root,
            pathAttributesResolver ?? TryResolvePathAttributes);
        return fullPath;
    }

    /// <summary>
    /// Needs no filesystem access: a null or whitespace path throws ArgumentException, and any
    /// other rejected shape throws NotSupportedException.
    /// </summary>
    internal static void EnsureLexicallySupported(string outputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        EnsureLexicallyLocal(outputPath);
    }

    /// <summary>
    /// A "file:" prefix is refused even for local file URIs, and any other absolute URI whose
    /// scheme is not file, or which is a UNC file URI, is refused as well.
    /// </summary>
    private static void EnsureLexicallyLocal(string outputPath)
    {
        if (outputPath.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            ThrowUnsupported(outputPath, "file URI syntax");
        if (HasRemoteOrDevicePrefix(outputPath))
            ThrowUnsupported(outputPath, "UNC/device syntax");
        if (Uri.TryCreate(outputPath, UriKind.Absolute, out var uri))
        {
            if (!uri.IsFile)
                ThrowUnsupported(outputPath, $"non-file URI scheme '{uri.Scheme}'");
            if (uri.IsUnc)
                ThrowUnsupported(outputPath, "UNC file URI");
        }
        // Device names and alternate streams only carry that meaning on Windows, so this check
        // runs there alone.
        if (OperatingSystem.IsWindows() && HasWindowsDeviceComponentOrAlternateStream(outputPath))
            ThrowUnsupported(outputPath, "Windows device/alternate-stream syntax");
    }

    /// <summary>
    /// Network drives are rejected as unsupported, while NoRootDirectory and Unknown are rejected
    /// as unverifiable. Fixed, removable and other local types pass.
    /// </summary>
    private static void EnsureWindowsDriveIsLocal(string outputPath, string root, Func<string, DriveType> driveTypeResolver)
    {
        // Validate Windows volume-root syntax lexically before touching OS APIs.
        if (root.Length < 2 || root[1] != ':' || !char.IsAsciiLetter(root[0]))
            throw new InvalidOperationException(
                "Recording target '" + RecordingPathDisclosure.GetSafeName(outputPath) +
                "' did not resolve to a verifiable Windows drive root.");
        DriveType driveType;
        try { driveType = driveTypeResolver(root); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            throw new InvalidOperationException(RecordingPathDisclosure.FormatFailure(
                "Classify recording output volume", outputPath, exception));
        }
        if (driveType == DriveType.Network)
            ThrowUnsupported(outputPath, "mapped network drive");
        if (driveType is DriveType.NoRootDirectory or DriveType.Unknown)
            throw new InvalidOperationException(
                $"Recording target '{RecordingPathDisclosure.GetSafeName(outputPath)}' is not " +
                $"on a verifiably local filesystem (driveType={driveType}).");
    }

    /// <summary>
    /// Walks from the root downward, checking each existing component. For root "C:\" and full path
    /// "C:\rec\a.wav", it checks "C:\", then "C:\rec", then "C:\rec\a.wav".
    /// </summary>
    private static void EnsureNoReparseComponents(
        string outputPath,
        string fullPath,
        string root,
        Func<string, FileAttributes?> pathAttributesResolver)
    {
        if (!EnsureComponentIsNotReparse(outputPath, root, pathAttributesResolver)) return;
        var relative = Path.GetRelativePath(root, fullPath);
        // A path that is the root itself has nothing below it to check.
        if (relative == ".") return;
        var current = root;
        foreach (var component in relative.Split(
                     [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, component);
            // Stops at the first missing component, because nothing beneath a missing directory
            // can exist yet.
            if (!EnsureComponentIsNotReparse(outputPath, current, pathAttributesResolver)) break;
        }
    }

    /// <summary>
    /// Returns false for a missing component and true for an existing ordinary one; a reparse point
    /// throws NotSupportedException. Lookup failures of the listed kinds become
    /// InvalidOperationException.
    /// </summary>
    private static bool EnsureComponentIsNotReparse(
        string outputPath,
        string componentPath,
        Func<string, FileAttributes?> pathAttributesResolver)
    {
        FileAttributes? attributes;
        try { attributes = pathAttributesResolver(componentPath); }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException or System.Security.SecurityException)
        {
            throw new InvalidOperationException(RecordingPathDisclosure.FormatFailure(
                "Classify recording output path component", outputPath, exception));
        }
        if (attributes is null) return false;
        if ((attributes.Value & FileAttributes.ReparsePoint) != 0)
            ThrowUnsupported(outputPath, "existing reparse component");
        return true;
    }

    /// <summary>
    /// Only not-found errors map to null, meaning "does not exist"; every other failure propagates
    /// to the caller.
    /// </summary>
    private static FileAttributes? TryResolvePathAttributes(string path)
    {
        try { return File.GetAttributes(path); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Covers double-separator UNC and device forms, NT object-namespace prefixes and GLOBALROOT,
    /// each in both separator styles.
    /// </summary>
    private static bool HasRemoteOrDevicePrefix(string outputPath) =>
        outputPath.StartsWith("\\\\", StringComparison.Ordinal) ||
        outputPath.StartsWith("//", StringComparison.Ordinal) ||
        outputPath.StartsWith("\\??\\", StringComparison.OrdinalIgnoreCase) ||
        outputPath.StartsWith("/??/", StringComparison.OrdinalIgnoreCase) ||
        outputPath.StartsWith("\\Device\\", StringComparison.OrdinalIgnoreCase) ||
        outputPath.StartsWith("/Device/", StringComparison.OrdinalIgnoreCase) ||
        outputPath.StartsWith("GLOBALROOT\\", StringComparison.OrdinalIgnoreCase) ||
        outputPath.StartsWith("GLOBALROOT/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both separators are split on. Trailing spaces and dots are trimmed, so "CON. " still
    /// matches. A colon anywhere except a leading drive letter in the first component (such as
    /// "take.wav:meta") counts as a stream or device name. The stem before the first dot is also
    /// checked, so "nul.txt" matches "NUL".
    /// </summary>
    private static bool HasWindowsDeviceComponentOrAlternateStream(string outputPath)
    {
        var components = outputPath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < components.Length; index++)
        {
            var component = components[index].TrimEnd(' ', '.');
            if (component.Length == 0) continue;
            var separator = component.IndexOf(':');
            var isVolumeRoot = index == 0 && separator == 1 && char.IsAsciiLetter(component[0]);
            if (separator >= 0 && !isVolumeRoot) return true;
            var stemEnd = component.IndexOf('.');
            var stem = (stemEnd >= 0 ? component[..stemEnd] : component).TrimEnd(' ', '.');
            if (IsReservedDosDeviceName(stem)) return true;
        }
        return false;
    }

    /// <summary>
    /// COM and LPT match only with a final digit 1 to 9 or a superscript one, two or three, so
    /// "COM0" and "COM10" pass.
    /// </summary>
    private static bool IsReservedDosDeviceName(string stem) =>
        stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
        stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
        stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
        stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
        stem.Equals("CLOCK$", StringComparison.OrdinalIgnoreCase) ||
        stem.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) ||
        stem.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase) ||
        (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
            stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
            stem[3] is >= '1' and <= '9' or '\u00B2' or '\u00B3' or '\u00B9');

    private static DriveType ResolveDriveType(string root) => new DriveInfo(root).DriveType;

    /// <summary>
    /// NotSupportedException marks a path shape that is refused outright, unlike the
    /// InvalidOperationException thrown when a location cannot be verified.
    /// </summary>
    private static void ThrowUnsupported(string outputPath, string reason) =>
        throw new NotSupportedException(
            $"Recording target is not supported by the in-process file writer ({reason}). " +
            "Select a local filesystem path; remote/device recording requires an OBS-style " +
            "isolated muxer helper process.");
}

/// <summary>Sanitizes operational path context before reaching caller-visible diagnostics.</summary>
internal static class RecordingPathDisclosure
{
    /// <summary>
    /// Upper bound on the number of characters of a file name copied into any diagnostic.
    /// </summary>
    private const int MaximumSafeNameLength = 128;

    internal static string FormatRetention(string operation, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        return $"{operation} completed; staging name '{GetSafeName(path)}' was left untouched " +
               "because atomic identity deletion is unavailable.";
    }

    /// <summary>
    /// Reports only the exception type name and HResult, never the exception message, which could
    /// contain the full path. The cast to uint prints -2147024891 as 0x80070005.
    /// </summary>
    internal static string FormatFailure(string operation, string path, Exception failure)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentNullException.ThrowIfNull(failure);
        return string.Create(CultureInfo.InvariantCulture,
            $"{operation} failed for recording artifact '{GetSafeName(path)}' " +
            $"(failureType={failure.GetType().Name}, hresult=0x{(uint)failure.HResult:X8}).");
    }

    /// <summary>
    /// Carries the failure's HResult but does not attach the failure as an inner exception.
    /// </summary>
    internal static IOException CreateIOException(
        string operation,
        string path,
        Exception failure) =>
        new(FormatFailure(operation, path, failure), failure.HResult);

    /// <summary>
    /// A blank IOException is created solely to take its default HResult for both the message and
    /// the returned exception; the native error appears only as text.
    /// </summary>
    internal static IOException CreateNativeIOException(
        string operation,
        string path,
        string nativeErrorKind,
        int nativeError)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentException.ThrowIfNullOrWhiteSpace(nativeErrorKind);
        var exception = new IOException();
        return new IOException(
            string.Create(CultureInfo.InvariantCulture,
                $"{operation} failed for recording artifact '{GetSafeName(path)}' " +
                $"(nativeErrorKind={nativeErrorKind}, nativeError={nativeError}, " +
                $"failureType={nameof(IOException)}, hresult=0x{(uint)exception.HResult:X8})."),
            exception.HResult);
    }

    /// <summary>
    /// Keeps only the last segment after trailing separators are trimmed. "C:\rec\" yields "rec",
    /// while "C:\" trims to "C:" and yields "&lt;directory&gt;".
    /// </summary>
    internal static string GetSafeName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "<unnamed>";
        var trimmed = path.TrimEnd('\\', '/');
        var separator = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
        var name = separator >= 0 ? trimmed[(separator + 1)..] : trimmed;
        if (name.Length == 0 || (name.Length == 2 && name[1] == ':' && char.IsAsciiLetter(name[0])))
            return "<directory>";

        // Keep bounded printable context while removing control/separator characters.
        var length = Math.Min(name.Length, MaximumSafeNameLength);
        var sanitized = new char[length];
        for (var index = 0; index < length; index++)
        {
            var value = name[index];
            sanitized[index] = char.IsControl(value) || value is '\\' or '/' or '|' ? '_' : value;
        }
        return new string(sanitized);
    }
}

internal sealed class RecordingTrackWaveSink : IAudioOutputSink, IAudioOutputTerminalSink, IAsyncDisposable
{
    /// <summary>
    /// One writer per track, in the same order as Paths, so index 0 is track 1.
    /// </summary>
    private readonly ProgramAudioWaveSink[] _tracks;

    /// <summary>
    /// Accepts from one to six tracks. An explicit selection is allowed only with a single track.
    /// Every path is validated before any writer is created, so a bad third path fails before files
    /// for tracks 1 and 2 are opened.
    /// </summary>
    internal RecordingTrackWaveSink(
        string videoPath,
        int trackCount,
        int sampleRate,
        int channels,
        int samplesPerChunk,
        long ptsOffsetNs,
        Func<long?> timelineOriginTimestampProvider,
        Action<Exception> terminalFailureReporter,
        AudioOutputSelection? selection = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(trackCount);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(trackCount, 6);
        if (selection is not null && trackCount != 1)
            throw new ArgumentException("A selected output bus has exactly one audio track.", nameof(trackCount));
        var pathBuilder = ImmutableArray.CreateBuilder<string>(trackCount);
        for (var index = 0; index < trackCount; index++)
        {
            var path = CreateOutputPath(videoPath, index + 1);
            RecordingOutputPathPolicy.EnsureSupported(path);
            // Refuses to overwrite an existing file or directory of the same name. This message
            // uses the bare file name instead of the sanitizer.
            if (File.Exists(path) || Directory.Exists(path))
                throw new IOException(
                    "Separate audio target already exists: " + Path.GetFileName(path));
            pathBuilder.Add(path);
        }
        // MoveToImmutable requires the count to equal the capacity; the loop above adds exactly
        // trackCount paths.
        Paths = pathBuilder.MoveToImmutable();
        var tracks = new List<ProgramAudioWaveSink>(trackCount);
        try
        {
            for (var index = 0; index < trackCount; index++)
                tracks.Add(new ProgramAudioWaveSink(
                    Paths[index], sampleRate, channels, samplesPerChunk, ptsOffsetNs,
                    timelineOriginTimestampProvider, terminalFailureReporter,
                    selection: selection ?? new(AudioRoutingIds.Track(index))));
        }
        catch (Exception failure)
        {
            // The startup failure comes first, followed by any disposal failures. Disposal blocks
            // synchronously because a constructor cannot await.
            var failures = new List<Exception> { failure };
            foreach (var track in tracks)
            {
                try { track.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
                catch (Exception disposeFailure) { failures.Add(disposeFailure); }
            }
            throw new AggregateException(
                "Separate audio startup failed; all created writers were drained.", failures);
        }
        _tracks = tracks.ToArray();
    }

    internal ImmutableArray<string> Paths { get; }
    internal string FinalPath => Paths[0];

    /// <summary>
    /// Builds the sibling name from the video's stem. "D:\caps\show.mkv" with track 2 gives
    /// "D:\caps\show.audio_2.wav". A root path has no parent directory and throws, and a name such
    /// as ".mkv" has an empty stem and throws.
    /// </summary>
    internal static string CreateOutputPath(string videoPath, int trackNumber = 1)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(videoPath);
        ArgumentOutOfRangeException.ThrowIfLessThan(trackNumber, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(trackNumber, 6);
        var fullPath = Path.GetFullPath(videoPath);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("Video path must have a parent directory.", nameof(videoPath));
        var name = Path.GetFileNameWithoutExtension(fullPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return Path.Combine(directory, $"{name}.audio_{trackNumber}.wav");
    }

    /// <summary>
    /// Tracks receive the same mixer and timestamp one after another; an exception from one track
    /// stops delivery to the tracks after it.
    /// </summary>
    public void Emit(AudioMixer mixer, long outputTimestampNs)
    {
        foreach (var track in _tracks) track.Emit(mixer, outputTimestampNs);
    }

    public void ReportTerminalFailure(Exception failure)
    {
        foreach (var track in _tracks) track.ReportTerminalFailure(failure);
    }

    /// <summary>
    /// Finishes all tracks concurrently. The returned task completes only after every track has
    /// finished and faults if any of them failed.
    /// </summary>
    internal Task CompleteAsync() =>
        Task.WhenAll(_tracks.Select(static track => track.CompleteAsync()));

    internal Task RollbackAsync() =>
        Task.WhenAll(_tracks.Select(static track => track.RollbackAsync()));

    /// <summary>
    /// Disposes all tracks concurrently, so a failure in one does not prevent the others from being
    /// disposed.
    /// </summary>
    public ValueTask DisposeAsync() =>
        new(Task.WhenAll(_tracks.Select(static track => track.DisposeAsync().AsTask())));
}
