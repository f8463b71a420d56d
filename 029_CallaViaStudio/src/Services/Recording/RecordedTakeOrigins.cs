using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Recording;

internal readonly record struct RecordedTakeArtifacts(
    bool HasSubtitleFile,
    string? SoftSubsPath,
    bool SoftSubsIsStale)
{
    static readonly string[] SoftSubsExtensions = [".mp4", ".mov", ".mkv"];

    internal static RecordedTakeArtifacts Read(string videoPath, string? preferredSoftSubsPath = null)
    {
        string subtitlePath = Path.ChangeExtension(videoPath, ".srt");
        bool hasSubtitles = File.Exists(subtitlePath);
        // File.Exists returns false for null, so a missing preferred path falls through to the
        // search by name.
        if (File.Exists(preferredSoftSubsPath))
            return new RecordedTakeArtifacts(
                hasSubtitles,
                preferredSoftSubsPath,
                !SubtitleMuxArtifactMetadataStore.IsCurrent(videoPath, subtitlePath, preferredSoftSubsPath!));
        string directory = Path.GetDirectoryName(videoPath) ?? string.Empty;
        // For "take.mp4" the candidates are "take.subtitled.mp4", then ".mov", then ".mkv", and
        // the first that exists wins.
        string stem = Path.GetFileNameWithoutExtension(videoPath) + ".subtitled";
        foreach (string extension in SoftSubsExtensions)
        {
            string candidate = Path.Combine(directory, stem + extension);
            if (File.Exists(candidate))
                return new RecordedTakeArtifacts(
                    hasSubtitles,
                    candidate,
                    !SubtitleMuxArtifactMetadataStore.IsCurrent(videoPath, subtitlePath, candidate));
        }
        // With no muxed file there is nothing to be stale.
        return new RecordedTakeArtifacts(hasSubtitles, null, false);
    }
}

/// <summary>
/// Provenance attached to recorded renditions. Explicit launches provide this
/// directly; batch roll-in refreshes it just before each queue item. Reopened
/// takes recover it from adjacent metadata without granting file ownership.
/// </summary>
public sealed record RecordedTakeOrigin(
    Guid SessionId,
    Guid? DocumentId,
    string? PresentationPath,
    DateTimeOffset RecordedAt)
{
    // Current on-disk metadata schema. Bump when a field's meaning changes;
    // readers must tolerate unknown sidecars missing the field.
    public int Version { get; init; } = 1;

    /// <summary>
    /// Audio artifacts produced alongside the video, as file names relative to
    /// the folder holding the video. Their absence means the take recorded as
    /// one — configurations written before the field existed read as null, so
    /// adoption ignores them instead of reporting phantom takes.
    /// </summary>
    public string[]? AudioFiles { get; init; }

    /// <summary>
    /// The presentation's title at capture time. Carried for display only:
    /// identity checks never see a title, so a document saved under a
    /// different name still adopts its takes. Not written to the sidecar.
    /// </summary>
    [JsonIgnore]
    public string? PresentationTitle { get; init; }

    /// <summary>
    /// Identity decides whether one of a session's own takes is adopted —
    /// never the title, which the operator can edit, duplicate, or batch
    /// independently without touching the file the session recorded from. An
    /// unsaved document is its session alone; a saved one identifies by path,
    /// which stays the identity through ordinary saves and renames.
    /// </summary>
    public bool MatchesPresentation(Guid? documentId, string? path)
    {
        // A matching document id decides at once. Otherwise both paths must be non-blank and
        // equal, ignoring case on Windows only.
        if (DocumentId.HasValue && documentId == DocumentId)
            return true;
        return !string.IsNullOrWhiteSpace(path)
            && !string.IsNullOrWhiteSpace(PresentationPath)
            && string.Equals(path, PresentationPath,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}

/// <summary>
/// Process-lifetime provenance for renditions produced by this app. Metadata
/// is a sidecar so validation and clean branch exports remain unchanged.
/// </summary>
public sealed class RecordedTakeOrigins : IActiveDocumentConsumer, IDisposable
{
    readonly ConcurrentDictionary<string, RecordedTakeOrigin> _known =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, byte> _active =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    readonly object _writesGate = new();
    readonly HashSet<Task> _writes = new();

    /// <summary>Per launch — a take from a launch before this one carries a
    /// different id.</summary>
    public Guid SessionId { get; } = Guid.NewGuid();
    /// <summary>Local time this launch started, captured once.</summary>
    public DateTimeOffset SessionStartedAt { get; } = DateTimeOffset.Now;

    PresentationDocumentSession? _document;
    RecordedTakeOrigin? _current;

    public event Action? CurrentPresentationChanged;
    /// <summary>The Takes library subscribes once instead of polling for
    /// recording starts and completions.</summary>
    public event Action? AvailabilityChanged;
    public RecordedTakeOrigin? Current => Volatile.Read(ref _current);

    public void AttachDocument(PresentationDocumentSession document)
    {
        // The previous document is unsubscribed so its changes no longer overwrite Current.
        if (_document != null)
            _document.PropertyChanged -= OnDocumentChanged;
        _document = document;
        document.PropertyChanged += OnDocumentChanged;
        UpdateCurrent();
    }

    public void DetachDocument(PresentationDocumentSession document)
    {
        // A detach for a document that is no longer attached is ignored, so it cannot clear a
        // newer one.
        if (!ReferenceEquals(document, _document)) return;
        document.PropertyChanged -= OnDocumentChanged;
        _document = null;
        UpdateCurrent();
    }

    void OnDocumentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only path and title feed the origin; other property changes leave Current as is.
        if (e.PropertyName is nameof(PresentationDocumentSession.FilePath) or nameof(PresentationDocumentSession.Title))
            UpdateCurrent();
    }

    void UpdateCurrent()
    {
        // RecordedAt stays default here; Capture stamps the real time when a take starts.
        Volatile.Write(ref _current, _document is null ? null : new RecordedTakeOrigin(
            SessionId,
            _document.SessionId,
            _document.FilePath,
            default)
        { PresentationTitle = _document.Title });
        CurrentPresentationChanged?.Invoke();
    }

    /// <summary>
    /// With no attached document, the origin carries only this launch's session id.
    /// </summary>
    public RecordedTakeOrigin Capture() =>
        (Current ?? new RecordedTakeOrigin(SessionId, null, null, default)) with
        { RecordedAt = DateTimeOffset.UtcNow };

    public static string MetadataPath(string videoPath) =>
        Path.ChangeExtension(videoPath, ".take.json");

    public bool IsActive(string videoPath) =>
        _active.ContainsKey(Path.GetFullPath(MetadataPath(videoPath)));

    public void BeginRecording(string videoPath, RecordedTakeOrigin origin)
    {
        // The key is the full path of the sidecar, not the video, so two spellings of the same
        // video collide here and a second start throws until EndRecording releases it.
        if (!_active.TryAdd(Path.GetFullPath(MetadataPath(videoPath)), 0))
            throw new InvalidOperationException("This recording is still being finalized.");
        Remember(videoPath, origin);
        AvailabilityChanged?.Invoke();
    }

    public void EndRecording(string videoPath)
    {
        if (_active.TryRemove(Path.GetFullPath(MetadataPath(videoPath)), out _))
            AvailabilityChanged?.Invoke();
    }

    public Task CompleteAsync(RecordingArtifactBundle artifacts)
    {
        // The task is registered under the same lock DrainAsync uses, so a drain started after
        // this call always waits for it. The continuation removes it again and logs faults that
        // the catch in CompleteCoreAsync does not handle.
        lock (_writesGate)
        {
            var write = CompleteCoreAsync(artifacts);
            _writes.Add(write);
            write.ContinueWith(completed =>
            {
                lock (_writesGate) _writes.Remove(completed);
                if (completed.Exception is { } failure)
                    Engine.Diagnostics.DiagnosticsLogger.Error(nameof(RecordedTakeOrigins), failure);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return write;
        }
    }

    async Task CompleteCoreAsync(RecordingArtifactBundle artifacts)
    {
        // Whatever happens, the finally block ends the recording, so IsActive turns false and
        // AvailabilityChanged fires even when no origin was found or the save failed.
        try
        {
            if (Find(artifacts.VideoPath) is not { } origin) return;
            // Only file names are stored so the sidecar stays valid when the folder moves with the
            // video.
            var audioFiles = artifacts.AudioTrackPaths.Select(Path.GetFileName).ToArray();
            var completed = origin with
            {
                AudioFiles = audioFiles.Length == 0 ? null : audioFiles,
            };
            var expected = ResolveAudioPaths(artifacts.VideoPath, completed);
            var expectedByName = artifacts.AudioTrackPaths.Select(Path.GetFullPath);
            // Resolving the stored names and comparing them in order with the full input paths
            // accepts only tracks that sit in the video's own folder under an allowed name.
            // Anything else throws an IOException, which the catch below logs as a warning instead
            // of saving.
            if (!expected.SequenceEqual(
                expectedByName,
                OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal))
            {
                throw new IOException("Recording audio manifest contains unsupported artifact paths.");
            }
            await SaveAsync(artifacts.VideoPath, completed).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Engine.Diagnostics.DiagnosticsLogger.Warn(
                nameof(RecordedTakeOrigins),
                $"Recording remains available, but its take metadata could not be saved: {ex.Message}");
        }
        finally { EndRecording(artifacts.VideoPath); }
    }

    public Task DrainAsync()
    {
        lock (_writesGate) return Task.WhenAll(_writes);
    }

    public static ImmutableArray<string> ResolveAudioPaths(string videoPath, RecordedTakeOrigin? origin)
    {
        if (origin?.AudioFiles is not { Length: > 0 } files) return [];
        var directory = Path.GetDirectoryName(Path.GetFullPath(videoPath));
        var stem = Path.GetFileNameWithoutExtension(videoPath);
        var resolved = ImmutableArray.CreateBuilder<string>();
        var names = new HashSet<string>(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var fileName in files)
        {
            // Separators and drive colons are refused so a sidecar cannot point outside the
            // video's folder.
            if (string.IsNullOrEmpty(fileName)
                || fileName.Contains('/') || fileName.Contains('\\') || fileName.Contains(':'))
                return [];
            // Only "<stem>.wav" or "<stem>.audio_1.wav" through "<stem>.audio_6.wav" are accepted;
            // for "take.mp4" that means "take.wav" or "take.audio_3.wav". One bad or duplicate
            // entry rejects the whole list, not just that entry.
            var valid = string.Equals(fileName, stem + ".wav", StringComparison.Ordinal);
            for (var channel = 1; !valid && channel <= 6; channel++)
                valid = string.Equals(fileName, $"{stem}.audio_{channel}.wav", StringComparison.Ordinal);
            if (!valid || !names.Add(fileName)) return [];
            resolved.Add(Path.Combine(directory!, fileName));
        }
        return resolved.ToImmutable();
    }

    public RecordedTakeOrigin? Find(string videoPath) =>
        _known.TryGetValue(Path.GetFullPath(MetadataPath(videoPath)), out var origin) ? origin : null;

    public void Remember(string videoPath, RecordedTakeOrigin origin) =>
        _known[Path.GetFullPath(MetadataPath(videoPath))] = origin;

    public async Task SaveAsync(string videoPath, RecordedTakeOrigin origin)
    {
        var metadataPath = Path.GetFullPath(MetadataPath(videoPath));
        // The in-memory record is updated before the disk write, so Find and ReadAsync return the
        // new origin even if the write later fails.
        Remember(videoPath, origin);
        await Task.Run(() =>
        {
            // Never expose a half-written sidecar under the final name.
            var temporaryPath = $"{metadataPath}.{Guid.NewGuid():N}.tmp";
            var committed = false;
            try
            {
                using (var stream = new FileStream(
                    temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Set as soon as the temporary file exists, so any failure from here until the
                    // move succeeds removes it.
                    committed = true;
                    JsonSerializer.Serialize(stream, origin, TakeOriginJsonContext.Default.RecordedTakeOrigin);
                    stream.Flush(flushToDisk: true);
                }
                // With overwrite off, an existing sidecar makes the move throw IOException, and
                // the temporary file is then deleted in the finally block.
                File.Move(temporaryPath, metadataPath, overwrite: false);
                committed = false;
            }
            finally
            {
                if (committed) File.Delete(temporaryPath);
            }
        }).ConfigureAwait(false);
    }

    public async Task<RecordedTakeOrigin?> ReadAsync(string videoPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var metadataPath = Path.GetFullPath(MetadataPath(videoPath));
        // An origin known in this process takes precedence over the file on disk.
        if (_known.TryGetValue(metadataPath, out var known)) return known;
        try
        {
            await using var stream = new FileStream(
                metadataPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: 4096,
                FileOptions.Asynchronous);
            // This is an unbounded, operator-controllable sidecar path; skip
            // anything that is not even plausibly metadata.
            if (stream.Length > 16 * 1024) return null;
            var origin = await JsonSerializer.DeserializeAsync(
                stream,
                TakeOriginJsonContext.Default.RecordedTakeOrigin,
                cancellationToken).ConfigureAwait(false);
            // Only schema version 1 with a non-empty session id is accepted; anything else reads
            // as no origin.
            return origin?.Version == 1 && origin.SessionId != Guid.Empty ? origin : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Takes remain playable even when their optional identity is unreadable.
            return null;
        }
    }

    public void Dispose()
    {
        // Detaching through the normal path unsubscribes and raises CurrentPresentationChanged
        // with a null Current.
        if (_document is not null)
            DetachDocument(_document);
        _known.Clear();
        _active.Clear();
    }
}
