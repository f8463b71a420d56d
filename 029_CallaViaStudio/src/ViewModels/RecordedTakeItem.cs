/*
 * Presents one recorded take as a view model: its video path, duration and recording time, plus a
 * snapshot of the subtitle artifacts on disk. It turns the states of the subtitle-generation and
 * soft-subs jobs into enabled flags, button captions and a single status line. Job updates arrive
 * through ApplyJobSnapshotAsync. On Completed or Failed they start RefreshArtifactSnapshotAsync,
 * which reads the artifacts on a worker thread and applies them on the UI thread only if no newer
 * read has started since. Every change that can affect the subtitle-derived properties ends in
 * RaiseSubtitlePropertiesChanged, which re-announces all of them together.
 */
using System.IO;
using Avalonia.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.Services.Subtitles;
using System.Collections.Immutable;

namespace CallaVia.Studio.ViewModels;

public sealed class RecordedTakeItem : BaseViewModel
{
    private string? _programAudioPath;
    /// <summary>
    /// Tri-state: null means not yet known; only an explicit false, combined with no separate track
    /// paths, makes the audio count as unavailable.
    /// </summary>
    private bool? _hasEmbeddedAudio;
    private string? _rejectError;
    private TimeSpan _duration;
    private SubtitleJobState? _subtitleJobState;
    private SubtitleJobState? _softSubsJobState;
    private string? _subtitleError;
    private string? _softSubsError;
    private RecordedTakeArtifacts _artifacts;
    /// <summary>
    /// Incremented by each artifact refresh; a finished read is applied only if its captured
    /// version still equals this value, so a slower older read cannot overwrite a newer one.
    /// </summary>
    private int _artifactReadVersion;
    /// <summary>
    /// Soft-subs output path handed to RecordedTakeArtifacts.Read; taken from an attach job's
    /// output or kept from the previous artifacts across a remux that changes the file path.
    /// </summary>
    private string? _preferredSoftSubsPath;
    private bool _hasEmbeddedSubtitles;
    private int _subtitleRevision;

    /// <summary>
    /// Reads the artifacts from disk synchronously on the calling thread, with no preferred
    /// soft-subs path.
    /// </summary>
    public RecordedTakeItem(string filePath, TimeSpan duration, DateTime recordedAt)
        : this(filePath, duration, recordedAt, RecordedTakeArtifacts.Read(filePath, null)) { }

    internal ImmutableArray<string> AudioTrackPaths { get; private set; } = ImmutableArray<string>.Empty;

    internal RecordedTakeItem(string filePath, TimeSpan duration,
        DateTime recordedAt, RecordedTakeArtifacts artifacts)
    {
        FilePath = filePath;
        _duration = duration;
        RecordedAt = recordedAt;
        _artifacts = artifacts;
    }

    public string FilePath { get; private set; }

    internal RecordedTakeOrigin Origin { get; set; }

    internal string? ProgramAudioPath => _programAudioPath;

    /// <summary>
    /// Unknown embedded audio (null) counts as available, so a take is marked unavailable only
    /// after a negative probe and with no extra tracks.
    /// </summary>
    public bool IsAudioUnavailable => _hasEmbeddedAudio == false && AudioTrackPaths.IsEmpty;
    /// <summary>
    /// The status line shows when audio is usable or an SRT already exists, and only if there is
    /// status text to show.
    /// </summary>
    public bool HasSubtitleStatus => (!IsAudioUnavailable || HasSubtitleFile)
        && !string.IsNullOrEmpty(SubtitleStatusText);

    internal void UpdateAudioAvailability(bool hasAudio)
    {
        if (_hasEmbeddedAudio == hasAudio) return;
        _hasEmbeddedAudio = hasAudio;
        RaiseSubtitlePropertiesChanged();
    }

    internal void SetAudioTrackPaths(ImmutableArray<string> paths)
    {
        // A default ImmutableArray throws on IsEmpty and indexing, so it is normalised to Empty
        // before use.
        AudioTrackPaths = paths.IsDefault ? ImmutableArray<string>.Empty : paths;
        // The first track path is treated as the program audio; an empty list clears it.
        _programAudioPath = AudioTrackPaths.IsEmpty ? null : AudioTrackPaths[0];
        RaiseSubtitlePropertiesChanged();
    }

    internal void SetProgramAudioPath(string? path)
        => SetAudioTrackPaths(path is null ? ImmutableArray<string>.Empty : ImmutableArray.Create(path));

    public bool HasRejectError => _rejectError is not null;
    public string RejectErrorText => _rejectError is null
        ? string.Empty
        : LocalizeFormat("TakesRejectError", "Не удалось переместить дубль. Повторите браковку: {0}",
            _rejectError);

    internal void SetRejectError(string? error)
    {
        _rejectError = error;
        OnPropertyChanged(nameof(HasRejectError));
        OnPropertyChanged(nameof(RejectErrorText));
    }

    public TimeSpan Duration => _duration;
    public DateTime RecordedAt { get; }

    public string FileName => Path.GetFileName(FilePath);

    public string RecordedAtText => RecordedAt.ToString("g");

    /// <summary>
    /// Zero or negative durations show as an empty string instead of 00:00:00.
    /// </summary>
    public string DurationText => _duration <= TimeSpan.Zero
        ? string.Empty
        : _duration.ToString(@"hh\:mm\:ss");

    internal void UpdateDuration(TimeSpan duration)
    {
        // Non-positive values are ignored, so a known duration is never replaced by zero;
        // DurationText is raised only when SetProperty returns true.
        if (duration <= TimeSpan.Zero || !SetProperty(ref _duration, duration, nameof(Duration))) return;
        OnPropertyChanged(nameof(DurationText));
    }

    internal string? SoftSubsOutputPath => _artifacts.SoftSubsPath;
    internal int ArtifactRevision { get; private set; }
    public int SubtitleRevision => _subtitleRevision;
    public bool HasSubtitleFile => _artifacts.HasSubtitleFile;
    public bool CanViewSubtitles => HasSubtitleFile || _hasEmbeddedSubtitles;

    internal void UpdateEmbeddedSubtitles(bool hasSubtitles)
    {
        if (_hasEmbeddedSubtitles == hasSubtitles) return;
        _hasEmbeddedSubtitles = hasSubtitles;
        OnPropertyChanged(nameof(CanViewSubtitles));
    }
    /// <summary>
    /// A soft-subs file marked stale is reported as absent, although its path is still kept.
    /// </summary>
    public bool HasSoftSubsFile => !_artifacts.SoftSubsIsStale && SoftSubsOutputPath is not null;

    /// <summary>
    /// Generating is blocked without audio and while either job is queued, running or waiting;
    /// attaching and rejecting use the same busy check.
    /// </summary>
    public bool IsGenerateSubtitlesEnabled => !IsAudioUnavailable
        && !IsBusy(_subtitleJobState) && !IsBusy(_softSubsJobState);
    public bool IsAttachSoftSubsEnabled => HasSubtitleFile && !IsBusy(_subtitleJobState) &&
                                           !IsBusy(_softSubsJobState);
    public bool CanReject => !IsBusy(_subtitleJobState) && !IsBusy(_softSubsJobState);

    /// <summary>
    /// Caption priority: no audio, then a failed generation, then an existing SRT, then the default
    /// create text.
    /// </summary>
    public string SubtitleActionText => IsAudioUnavailable
        ? Localize("TakesSubtitleNoAudio", "Аудиодорожка не найдена")
        : _subtitleJobState == SubtitleJobState.Failed ? Localize("TakesSubtitlesRetryCreate", "Повторить создание")
        : HasSubtitleFile ? Localize("TakesSubtitlesRecreate", "Пересоздать субтитры")
        : Localize("TakesSubtitlesCreate", "Создать субтитры");

    /// <summary>
    /// A stale soft-subs file also gives the rebuild caption, even though HasSoftSubsFile is false
    /// for it.
    /// </summary>
    public string SoftSubsActionText
        => _softSubsJobState == SubtitleJobState.Failed ? Localize("TakesSoftSubsRetry", "Повторить soft-subs")
        : HasSoftSubsFile || _artifacts.SoftSubsIsStale ? Localize("TakesSoftSubsRebuild", "Пересобрать soft-subs")
        : Localize("TakesSoftSubsAttach", "Приложить как soft-subs");

    public string SubtitleStatusText
    {
        get
        {
            // Checked in order: errors (subtitle before soft-subs), then subtitle job progress,
            // then soft-subs job progress, then file state. For example, a running subtitle job
            // together with a waiting soft-subs job shows the subtitle running text.
            if (!string.IsNullOrWhiteSpace(_subtitleError))
                return LocalizeFormat("TakesSubtitlesError", "Субтитры: ошибка — {0}", _subtitleError);
            if (!string.IsNullOrWhiteSpace(_softSubsError))
                return LocalizeFormat("TakesSoftSubsError", "Soft-subs: ошибка — {0}", _softSubsError);
            if (_subtitleJobState == SubtitleJobState.Queued)
                return Localize("TakesSubtitlesQueued", "Субтитры: в очереди");
            if (_subtitleJobState == SubtitleJobState.Running)
                return Localize("TakesSubtitlesRunning", "Субтитры: распознавание…");
            if (_softSubsJobState == SubtitleJobState.WaitingForSubtitleFile)
                return Localize("TakesSoftSubsWaiting", "Soft-subs: ожидание файла субтитров");
            if (_softSubsJobState == SubtitleJobState.Queued)
                return Localize("TakesSoftSubsQueued", "Soft-subs: в очереди");
            if (_softSubsJobState == SubtitleJobState.Running)
                return Localize("TakesSoftSubsRunning", "Soft-subs: добавление дорожки…");
            if (_artifacts.SoftSubsIsStale)
                return Localize("TakesSoftSubsStale", "SRT готов, soft-subs требуется пересобрать");
            if (HasSoftSubsFile)
                return Localize("TakesSubtitlesAndSoftSubsReady", "SRT и soft-subs готовы");
            return HasSubtitleFile ? Localize("TakesSrtReady", "SRT готов") : string.Empty;
        }
    }

    public string SizeText
    {
        get
        {
            // Size is read from disk on every access. Any exception or a missing file gives an
            // empty string. For example, 1,610,612,736 bytes is 1536 MB, which is at least 1024,
            // so it shows as 1.5 ГБ, while 524,288,000 bytes shows as 500 МБ.
            try
            {
                var fileInfo = new FileInfo(FilePath);
                if (!fileInfo.Exists) return string.Empty;
                var sizeMb = fileInfo.Length / (1024.0 * 1024.0);
                return sizeMb >= 1024 ? $"{sizeMb / 1024.0:F1} ГБ" : $"{sizeMb:F0} МБ";
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    internal void UpdateAfterRemux(string newPath)
    {
        // When the path changes, the current soft-subs path is kept as preferred (unless one is
        // already set) before the artifacts are cleared, so the refresh can look for it again.
        if (!string.Equals(FilePath, newPath, StringComparison.Ordinal))
        {
            _preferredSoftSubsPath ??= SoftSubsOutputPath;
            _artifacts = default;
        }
        FilePath = newPath;
        // Embedded-subtitle state belongs to the old file and stays false until
        // UpdateEmbeddedSubtitles reports on the new one.
        _hasEmbeddedSubtitles = false;
        ArtifactRevision++;
        // Not awaited; RefreshArtifactSnapshotAsync logs its own failures.
        _ = RefreshArtifactSnapshotAsync();
        OnPropertyChanged(nameof(FilePath));
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(SizeText));
        RaiseSubtitlePropertiesChanged();
    }

    /// <summary>
    /// Each operation updates only its own state and error pair. The returned task is the artifact
    /// refresh for terminal states, or an already completed task otherwise.
    /// </summary>
    internal Task ApplyJobSnapshotAsync(SubtitleJobSnapshot snapshot)
    {
        switch (snapshot.Operation)
        {
            case SubtitleJobOperation.Generate:
                _subtitleJobState = snapshot.State;
                _subtitleError = snapshot.ErrorMessage;
                break;
            case SubtitleJobOperation.AttachSoftSubs:
                _softSubsJobState = snapshot.State;
                _softSubsError = snapshot.ErrorMessage;
                if (!string.IsNullOrWhiteSpace(snapshot.OutputPath))
                    _preferredSoftSubsPath = snapshot.OutputPath;
                break;
        }

        // Started after the fields above are set, because the refresh captures
        // _preferredSoftSubsPath synchronously and so sees a new attach output path.
        var refreshTask = snapshot.State is SubtitleJobState.Completed
            or SubtitleJobState.Failed
            ? RefreshArtifactSnapshotAsync()
            : Task.CompletedTask;
        // Bumped for every snapshot, even when no artifact changed.
        ArtifactRevision++;
        RaiseSubtitlePropertiesChanged();
        // SubtitleRevision advances only when a generation completes, marking new SRT content.
        if (snapshot.Operation == SubtitleJobOperation.Generate
            && snapshot.State == SubtitleJobState.Completed)
        {
            _subtitleRevision++;
            OnPropertyChanged(nameof(SubtitleRevision));
        }
        return refreshTask;
    }

    internal async Task RefreshArtifactSnapshotAsync()
    {
        // Version, path and preferred path are captured before the first await, so later changes
        // to these fields do not affect this read.
        var version = ++_artifactReadVersion;
        var path = FilePath;
        var preferred = _preferredSoftSubsPath ?? SoftSubsOutputPath;
        try
        {
            // The disk read runs on the thread pool; ConfigureAwait(false) avoids resuming on the
            // UI context, and the result is marshalled back through the dispatcher.
            var artifacts = await Task.Run(
                () => RecordedTakeArtifacts.Read(path, preferred)).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A newer refresh started meanwhile makes this result obsolete, so it is dropped.
                if (_artifactReadVersion == version) UpdateArtifactSnapshot(artifacts);
            });
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the returned task completes normally.
            DiagnosticsLogger.Error("Takes.ArtifactRefresh", ex);
        }
    }

    internal void UpdateArtifactSnapshot(RecordedTakeArtifacts artifacts)
    {
        // An equal snapshot raises nothing and leaves ArtifactRevision unchanged.
        if (_artifacts == artifacts) return;
        _artifacts = artifacts;
        ArtifactRevision++;
        RaiseSubtitlePropertiesChanged();
    }

    /// <summary>
    /// Single notification point for every property derived from audio, artifacts or job states.
    /// </summary>
    private void RaiseSubtitlePropertiesChanged()
    {
        OnPropertyChanged(nameof(HasSubtitleFile));
        OnPropertyChanged(nameof(CanViewSubtitles));
        OnPropertyChanged(nameof(HasSoftSubsFile));
        OnPropertyChanged(nameof(IsGenerateSubtitlesEnabled));
        OnPropertyChanged(nameof(IsAttachSoftSubsEnabled));
        OnPropertyChanged(nameof(CanReject));
        OnPropertyChanged(nameof(SubtitleActionText));
        OnPropertyChanged(nameof(SoftSubsActionText));
        OnPropertyChanged(nameof(SubtitleStatusText));
        OnPropertyChanged(nameof(IsAudioUnavailable));
        OnPropertyChanged(nameof(HasSubtitleStatus));
    }

    /// <summary>
    /// Only the properties built from localized strings are re-raised after a language switch.
    /// </summary>
    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(RejectErrorText));
        OnPropertyChanged(nameof(SubtitleActionText));
        OnPropertyChanged(nameof(SoftSubsActionText));
        OnPropertyChanged(nameof(SubtitleStatusText));
    }

    private static string Localize(string key, string fallback)
    {
        var value = LocalizationManager.Instance.Get(key);
        // A lookup that returns the key itself is treated as missing, and the built-in text is
        // used.
        return string.Equals(value, key, StringComparison.Ordinal) ? fallback : value;
    }

    /// <summary>
    /// The localized or fallback pattern is formatted with the current culture.
    /// </summary>
    private static string LocalizeFormat(string key, string fallback, params object[] arguments)
        => string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Localize(key, fallback), arguments);

    /// <summary>
    /// WaitingForSubtitleFile counts as busy alongside Queued and Running; Completed, Failed and
    /// null do not.
    /// </summary>
    private static bool IsBusy(SubtitleJobState? state)
        => state is SubtitleJobState.Queued or SubtitleJobState.Running or SubtitleJobState.WaitingForSubtitleFile;
}
