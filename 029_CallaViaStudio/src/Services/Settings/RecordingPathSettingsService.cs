/*
 * Manages the recording output directory setting: the stored path, whether it is a template, and a
 * temporary UI draft. SetDraft writes unsaved edits into AppSettings and notifies observers with
 * durable false. Apply validates a change for this host, commits it, notifies with durable true,
 * rolls back if an observer fails, and hands off to NativeSettingsPersistence. Capture hashes the
 * raw state and resolves the path against the current take origin to report validity. Both
 * mutators share the AppSettings gate used by the general settings service.
 */
using System.Text.Json;
using CallaVia.Studio.Core.Settings;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services.Settings;

public sealed class RecordingPathSettingsService : INativeStudioSettings<RecordingPathSettingsSnapshot, RecordingPathChange>
{
    private readonly AppSettings _settings;
    private readonly RecordedTakeOrigins? _origins;
    private readonly DateTimeOffset _sessionStartedAt;
    private readonly string _lifetimeId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// True while the stored path is an unsaved edit from SetDraft; it changes how
    /// EffectiveDirectory and Capture treat a blank path and forces the next Apply to count as a
    /// change.
    /// </summary>
    private bool _hasUiDraft;

    public RecordingPathSettingsService(
        AppSettings settings,
        RecordedTakeOrigins? origins = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _origins = origins;
        // Session grouping uses the origins' start time when available, otherwise the time this
        // service was constructed.
        _sessionStartedAt = origins?.SessionStartedAt ?? DateTimeOffset.Now;
    }

    /// <summary>
    /// With a draft, the raw stored value is returned even when blank, so an empty draft yields an
    /// empty string; otherwise a blank stored path falls back to the default directory.
    /// </summary>
    public string EffectiveDirectory => _hasUiDraft
        ? _settings.RecordingOutputDirectory ?? string.Empty
        : !string.IsNullOrWhiteSpace(_settings.RecordingOutputDirectory)
            ? _settings.RecordingOutputDirectory!
            : RecordingPathTemplate.DefaultDirectory;

    public event Action<bool>? Changed;

    internal RecordedTakeOrigin? CaptureTakeOrigin() => _origins?.Capture();

    internal string Resolve(
        string template,
        RecordedTakeOrigin? origin = null,
        bool groupBySession = true) =>
        ResolveForMode(
            template,
            _settings.RecordingOutputDirectoryIsTemplate,
            origin,
            groupBySession);

    private string ResolveForMode(
        string template,
        bool isTemplate,
        RecordedTakeOrigin? origin = null,
        bool groupBySession = true)
    {
        // Without an explicit origin, the current take origin is captured; the title falls back to
        // the localized new-presentation text and the timestamp to now, and session grouping
        // applies only when both the caller and the setting ask for it.
        var takeOrigin = origin ?? _origins?.Capture();
        var title = takeOrigin?.PresentationTitle ??
                    LocalizationManager.Instance.Get("ProjectTabs_NewPresentation");
        return RecordingPathTemplate.Resolve(template, new RecordingPathContext(
            title,
            _sessionStartedAt,
            takeOrigin?.RecordedAt.ToLocalTime() ?? DateTimeOffset.Now),
            groupBySession && _settings.GroupRecordingsByAppSession,
            isTemplate: isTemplate);
    }

    internal string GetSearchRoot()
    {
        // The resolved path is discarded; only the call's side effects or exceptions matter here.
        Resolve(EffectiveDirectory, groupBySession: true);
        return RecordingPathTemplate.GetSearchRoot(
            EffectiveDirectory,
            _settings.RecordingOutputDirectoryIsTemplate);
    }

    internal void SetDraft(string path, bool isTemplate)
    {
        // Unlike Apply, a busy gate makes SetDraft throw instead of returning an outcome.
        if (!_settings.NativePreferenceMutations.TryEnter())
            throw new InvalidOperationException("A native preference operation is already committing.");
        try
        {
            // Re-entering the same path and mode is a no-op and does not set the draft flag. If an
            // observer throws, the exception propagates with the draft already written; the
            // finally still releases the gate.
            if (EffectiveDirectory == path && _settings.RecordingOutputDirectoryIsTemplate == isTemplate)
                return;
            _hasUiDraft = true;
            _settings.RecordingOutputDirectory = path;
            _settings.RecordingOutputDirectoryIsTemplate = isTemplate;
            NotifyChanged(durable: false);
        }
        finally { _settings.NativePreferenceMutations.Exit(); }
    }

    public RecordingPathSettingsSnapshot Capture()
    {
        var path = _settings.RecordingOutputDirectory;
        // A blank path counts as default only when there is no draft; paths longer than 32768
        // characters are reported with a null Path.
        var isDefault = !_hasUiDraft && string.IsNullOrWhiteSpace(path);
        var isBounded = path is null || path.Length <= 32768;
        var mode = isDefault ? "default" : _settings.RecordingOutputDirectoryIsTemplate ? "template" : "literal";
        var value = new RecordingPathValue(isDefault ? null : isBounded ? path : null, mode);
        using var sourceHash = global::System.Security.Cryptography.IncrementalHash.CreateHash(
            global::System.Security.Cryptography.HashAlgorithmName.SHA256);
        // The path's UTF-16 bytes are hashed directly, and isNull separates a null path from an
        // empty one, since neither adds any path bytes.
        if (path is not null)
        {
            ReadOnlySpan<char> characters = path.AsSpan();
            sourceHash.AppendData(
                global::System.Runtime.InteropServices.MemoryMarshal.AsBytes(characters));
        }
        sourceHash.AppendData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            isNull = path is null,
            _hasUiDraft,
            isTemplate = _settings.RecordingOutputDirectoryIsTemplate,
            _settings.GroupRecordingsByAppSession
        })));
        var revision = _lifetimeId + ":" +
            Convert.ToHexStringLower(sourceHash.GetHashAndReset());

        string? currentPath = null;
        string? resolved = null;
        string? root = null;
        string? error = null;
        var valid = isBounded;
        // Validation reuses the Apply checks on the stored value; the four listed exception types
        // mark the snapshot invalid with an error code and leave the unresolved fields null, while
        // other exceptions escape Capture.
        try
        {
            if (!isBounded) throw new ArgumentException("Oversized stored path.");
            var change = RecordingPathChange.Create(value.Path, mode);
            ValidateHost(change);
            currentPath = EffectiveDirectory;
            resolved = Resolve(currentPath, groupBySession: true);
            root = GetSearchRoot();
        }
        catch (Exception exception) when (
            exception is ArgumentException or FormatException or
            NotSupportedException or IOException)
        {
            valid = false;
            error = "RECORDING_PATH_INVALID";
        }

        return new RecordingPathSettingsSnapshot(
            revision,
            value,
            valid,
            _settings.HasSettingsStore,
            _settings.GroupRecordingsByAppSession,
            currentPath,
            resolved,
            root,
            error,
            false);
    }

    public SettingsApplyOutcome<RecordingPathSettingsSnapshot> Apply(RecordingPathChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (!_settings.NativePreferenceMutations.TryEnter())
        {
            return new SettingsApplyOutcome<RecordingPathSettingsSnapshot>(
                SettingsCommitPhases.Rejected,
                false,
                SettingsDurabilityStates.NotAttempted,
                false,
                "native_settings_busy",
                Capture());
        }
        try { return ApplyCore(change); }
        finally { _settings.NativePreferenceMutations.Exit(); }
    }

    private SettingsApplyOutcome<RecordingPathSettingsSnapshot> ApplyCore(RecordingPathChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();

        // A change this host cannot use is rejected before any state is touched.
        try { ValidateHost(change); }
        catch (Exception exception) when (exception is ArgumentException or FormatException or
            NotSupportedException or IOException)
        {
            return new SettingsApplyOutcome<RecordingPathSettingsSnapshot>(
                SettingsCommitPhases.Rejected,
                false,
                SettingsDurabilityStates.NotAttempted,
                true,
                "recording_path_invalid_on_host",
                Capture());
        }
        var beforePath = _settings.RecordingOutputDirectory;
        var beforeTemplate = _settings.RecordingOutputDirectoryIsTemplate;
        var beforeDraft = _hasUiDraft;
        var afterTemplate = change.Value.Mode == "template";
        // A pending draft forces a commit even when path and mode are unchanged, so the draft flag
        // clears and observers receive durable true.
        var changed = (beforePath != change.Value.Path ||
                       beforeTemplate != afterTemplate) || beforeDraft;
        if (changed)
        {
            _settings.RecordingOutputDirectory = change.Value.Path;
            _settings.RecordingOutputDirectoryIsTemplate = afterTemplate;
            _hasUiDraft = false;
            // If an observer fails, the three previous values are restored and observers are told
            // again; a second failure reports Uncertain, and no save is attempted in either case.
            try { NotifyChanged(durable: true); }
            catch (Exception)
            {
                _settings.RecordingOutputDirectory = beforePath;
                _settings.RecordingOutputDirectoryIsTemplate = beforeTemplate;
                _hasUiDraft = beforeDraft;
                var rollbackSucceeded = true;
                try { NotifyChanged(durable: true); }
                catch (Exception)
                {
                    rollbackSucceeded = false;
                }
                return new SettingsApplyOutcome<RecordingPathSettingsSnapshot>(
                    rollbackSucceeded
                        ? SettingsCommitPhases.RolledBack
                        : SettingsCommitPhases.Uncertain,
                    false,
                    SettingsDurabilityStates.NotAttempted,
                    UiObserversNotified: rollbackSucceeded,
                    "recording_path_runtime_failed",
                    Capture());
            }
        }

        return NativeSettingsPersistence.Save(
            _settings,
            changed,
            observersNotified: true,
            Capture);
    }

    private void ValidateHost(RecordingPathChange change)
    {
        // A null path is checked as the default directory. The path must be fully qualified,
        // GetFullPath must accept it, and on Windows it must not contain <, >, ", |, ? or *.
        var path = change.Value.Path ?? RecordingPathTemplate.DefaultDirectory;
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("The path must be absolute on the Studio host.", nameof(change));
        _ = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows() && path.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0)
            throw new ArgumentException("Invalid Windows recording path.", nameof(change));
        // The path is first resolved with a title of 200 'x' characters and Unix-epoch timestamps
        // under the stored grouping setting, then with the live title and times and grouping as
        // the setting allows, and each result must pass the lexical policy.
        RecordingOutputPathPolicy.EnsureLexicallySupported(
            RecordingPathTemplate.Resolve(
                path,
                new RecordingPathContext(
                    new string('x', 200),
                    DateTimeOffset.UnixEpoch,
                    DateTimeOffset.UnixEpoch),
                groupBySession: _settings.GroupRecordingsByAppSession,
                isTemplate: change.Value.Mode is "template"));
        RecordingOutputPathPolicy.EnsureLexicallySupported(
            ResolveForMode(
                path,
                change.Value.Mode is "template",
                groupBySession: true));
    }

    private void NotifyChanged(bool durable)
    {
        Exception? failure = null;
        // Every observer runs even if earlier ones throw; the first exception is kept and rethrown
        // inside an InvalidOperationException after the loop.
        foreach (Action<bool> observer in Changed?.GetInvocationList() ?? [])
        {
            try { observer(durable); }
            catch (Exception exception) { failure ??= exception; }
        }
        if (failure is not null)
            throw new InvalidOperationException("A native path observer failed.", failure);
    }
}
