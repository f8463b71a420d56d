/*
 * Keeps application settings in one JSON file that several processes may share. Loading migrates
 * from legacy per-user and shared locations, and changes are published through a staging file that
 * then replaces, or is moved onto, the destination. Load and Recover run under the _gate monitor
 * and a reentrant cross-process file lease. Save and SaveAsync serialize the model under
 * _writeQueueGate and chain the bytes onto _writeTail, so queued writes run one after another.
 * Each publication makes a three-way merge of the caller's document against _baselineDocument and
 * the file on disk, and treats the station profile properties as one unit that can conflict.
 * Failed loads, conflicts and unfinished publications set a write block or a sticky recovery
 * failure, and later saves return that failure instead of writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CallaVia.Studio.Services.Settings;
using CallaVia.Studio.Engine.Diagnostics;
using System.Linq;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Output;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Services;

internal sealed partial class AppSettingsFileStore
{
    /// <summary>
    /// Serves two roles: it bounds the retries for staging and recovery names, and
    /// FindPublicationCandidate uses it as the expected length of the GUID segment, which is 32 hex
    /// digits in the "N" format.
    /// </summary>
    private const int MaximumOwnedNameAttempts = 32;
    /// <summary>
    /// IsLegacySharedSettingsImported treats any integer marker at or above this value as proof
    /// that the shared file was already imported.
    /// </summary>
    private const int LegacySharedSettingsImportedVersion = 1;
    /// <summary>
    /// LoadCore uses this root property, matched case-sensitively, to force a migration save, and
    /// that save leaves it out of the published document.
    /// </summary>
    private const string LegacyProjectSyncLinksProperty = "projectSyncLinks";
    /// <summary>
    /// Holds the absolute path. The directory and file name below are derived from it and are used
    /// to build staging and candidate names beside the file.
    /// </summary>
    private readonly string _settingsPath;
    private readonly string _settingsDirectory;
    private readonly string _settingsFileName;
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Supplies the suffix of ".corrupt." recovery paths. CreateRecoveryPath rejects any value that
    /// is blank or that contains separators or invalid file-name characters.
    /// </summary>
    private readonly Func<string> _recoveryTokenFactory;
    /// <summary>
    /// May be null. Writes then take the queue path without secrets, and ProtectSettingsDocument
    /// throws when a legacy document still carries credentials.
    /// </summary>
    private readonly StreamingSecretPersistence? _streamingSecrets;
    /// <summary>
    /// Set only when a legacy shared path was given that differs, ignoring case, from the settings
    /// path. The migration lock path below is set alongside it.
    /// </summary>
    private readonly string? _legacySharedSettingsPath;
    private readonly string? _legacyMigrationLockPath;
    /// <summary>
    /// Guards all file state. AcquireFileLease and DetectPublicationRecovery throw unless the
    /// calling thread already holds this monitor.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Held while a model is serialized and enqueued, so the queue order matches the call order.
    /// Recover takes this monitor before _gate.
    /// </summary>
    private readonly object _writeQueueGate = new();
    /// <summary>
    /// Counts nested leases. Only the outermost acquisition takes the cross-process
    /// SharedStateFileLock, and inner leases just bump this counter.
    /// </summary>
    private int _fileLeaseDepth;
    /// <summary>
    /// Counts nested leases the same way for the legacy migration lock file. Only depth zero opens
    /// the lock file.
    /// </summary>
    private int _legacyMigrationLeaseDepth;
    /// <summary>
    /// Holds the last queued write. Each new write is a continuation of it, so writes run strictly
    /// in FIFO order on the thread pool.
    /// </summary>
    private Task _writeTail = Task.CompletedTask;
    private readonly string? _legacyUserSettingsPath;
    private readonly string? _legacyPerUserSettingsPath;
    /// <summary>
    /// Invoked at the start of every TryMigrateLegacyUserSettings call, before any legacy path is
    /// checked.
    /// </summary>
    private readonly Action? _prepareStorage;
    /// <summary>
    /// Once set by RequirePublicationRecovery, DetectPublicationRecovery, GetWriteBlockFailure and
    /// Recover return it in place of any new attempt.
    /// </summary>
    private AppSettingsSaveResult? _publicationRecoveryFailure;
    /// <summary>
    /// Holds the JSON bytes last loaded or published, which serve as the common ancestor of the
    /// three-way merge. While it is null, MergeWithCurrentDocument writes the local document
    /// unchanged.
    /// </summary>
    private byte[]? _baselineDocument;
    /// <summary>
    /// Receives the staging path, the destination and an optional backup path. By default it calls
    /// SettingsAtomicReplacement.Replace with a null fourth argument.
    /// </summary>
    private readonly Action<string, string, string?> _replaceSettingsFile;
    /// <summary>
    /// A non-null value makes queued saves fail with settings_save_blocked_by_load_failure.
    /// BlockWrites sets it and AllowWrites clears it.
    /// </summary>
    private string? _writeBlockCode;
    private string? _writeBlockDiagnostic;
    /// <summary>
    /// Set when the migration save in SaveCore fails. The next merge then re-sanitizes the on-disk
    /// document and drops the legacy project sync links before applying local changes.
    /// </summary>
    private bool _pendingWireMigration;
    /// <summary>
    /// Set by StationProfileConflict and cleared by a successful RecoverOwned. It makes
    /// RecoverOwned merge with disk even when no write block is active.
    /// </summary>
    private bool _stationConflict;
    /// <summary>
    /// Lists the machine-specific settings. TryMergeStationProfile compares and copies these nine
    /// properties together, and root-level ApplyLocalChanges skips them when stationRoot is set.
    /// </summary>
    private static readonly string[] StationProfileProperties =
    [
        "studioDisplayId", "calibrationDisplayId", "boardInputDeviceId", "touchMonitorInputDeviceId",
        "pendingCalibrationSystemResetMonitorPath", "touchCalibration", "touchCalibrationProfiles",
        "touchCalibrationDensity", "calibrationBackgroundCameraDeviceId"
    ];
    internal AppSettingsFileStore(
        string settingsPath,
        JsonSerializerOptions jsonOptions,
        Func<string>? recoveryTokenFactory = null,
        StreamingSecretPersistence? streamingSecrets = null,
        string? legacySharedSettingsPath = null,
        string? legacyUserSettingsPath = null,
        Action? prepareStorage = null,
        string? legacyPerUserSettingsPath = null,
        Action<string, string, string?>? replaceSettingsFile = null)
    {
        // A blank or null path fails fast here, because every derived path below depends on it.
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsPath);
        ArgumentNullException.ThrowIfNull(jsonOptions);

        // Normalizing first makes the equality test against the legacy path and the staging-name
        // prefix work on absolute paths.
        _settingsPath = Path.GetFullPath(settingsPath);
        // A root path has no parent. Staging files must sit beside the settings file, so such a
        // path is rejected.
        _settingsDirectory = Path.GetDirectoryName(_settingsPath)
            ?? throw new ArgumentException("The settings path must have a parent directory.", nameof(settingsPath));
        _settingsFileName = Path.GetFileName(_settingsPath);
        _jsonOptions = jsonOptions;
        _recoveryTokenFactory = recoveryTokenFactory ?? (static () => Guid.NewGuid().ToString("N"));
        _streamingSecrets = streamingSecrets;
        _legacyUserSettingsPath = legacyUserSettingsPath;
        _legacyPerUserSettingsPath = legacyPerUserSettingsPath;
        _prepareStorage = prepareStorage;
        _replaceSettingsFile = replaceSettingsFile
            ?? ((staging, destination, backup) => SettingsAtomicReplacement.Replace(staging, destination, backup, null));
        // A legacy shared path that resolves to the settings file itself is ignored, so migration
        // never reads and rewrites its own destination.
        if (!string.IsNullOrWhiteSpace(legacySharedSettingsPath))
        {
            var fullLegacyPath = Path.GetFullPath(legacySharedSettingsPath);
            if (!string.Equals(fullLegacyPath, _settingsPath, StringComparison.OrdinalIgnoreCase))
            {
                _legacySharedSettingsPath = fullLegacyPath;
                _legacyMigrationLockPath = fullLegacyPath + ".migration.lock";
            }
        }
    }

    internal string SettingsPath => _settingsPath;

    /// <summary>
    /// Loads the settings under the gate and the leases. An unfinished publication is reported as
    /// Unreadable together with its artifact path, and lock or I/O failures also become Unreadable
    /// and block writes.
    /// </summary>
    internal AppSettingsLoadResult Load()
    {
        lock (_gate)
        {
            try
            {
                // Leases are taken in the order file lease first, then migration lease.
                // SaveDocumentCore and Recover use the same order, and disposal releases them in
                // reverse.
                using var resourceLease = AcquireFileLease();
                using var migrationLease = AcquireLegacyPublicationLease();
                // This check runs before anything is read, so a half-finished replace is never
                // loaded as if it were the current settings.
                var recovery = DetectPublicationRecovery();
                if (recovery is not null)
                    return new AppSettingsLoadResult(
                        AppSettingsLoadStatus.Unreadable,
                        new AppSettings(),
                        recovery.DiagnosticCode,
                        recovery.RecoveryArtifactPath,
                        recovery.Failure);
                // Repairs the file's access rights only when the file exists. A missing file falls
                // through to LoadCore, which reports Missing.
                if (File.Exists(_settingsPath))
                    SharedMachineStateAccess.EnsureFileAccess(_settingsPath, _settingsPath);
                return LoadCore();
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or TimeoutException or NotSupportedException)
            {
                return BlockWritesAndReturnUnreadable("settings_read_failed", exception);
            }
        }
    }

    /// <summary>
    /// Runs both legacy migrations first, so the read below sees their published result. It then
    /// parses, migrates the model and saves when a migration changed something.
    /// </summary>
    private AppSettingsLoadResult LoadCore()
    {
        var migrationResult = TryMigrateLegacyUserSettings();
        if (migrationResult is not null)
            return migrationResult;

        var legacyResult = TryMigrateLegacySharedSettings();
        if (legacyResult is not null)
            return legacyResult;

        byte[] document;
        try
        {
            // A missing file or missing directory means first use. Writes stay allowed, and the
            // baseline becomes the serialized defaults.
            document = File.ReadAllBytes(_settingsPath);
        }
        catch (FileNotFoundException)
        {
            AllowWrites();
            var missing = Missing();
            CaptureBaseline(missing.Settings);
            return missing;
        }
        catch (DirectoryNotFoundException)
        {
            AllowWrites();
            var missing = Missing();
            CaptureBaseline(missing.Settings);
            return missing;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // Other read failures leave the file untouched but block writes, so defaults are not
            // saved over settings that could not be read.
            return BlockWritesAndReturnUnreadable("settings_read_failed", exception);
        }

        AppSettings? settings;
        bool legacyStreamingWireFound;
        try
        {
            // NormalizeStreamingWireDocument folds a legacy "streamingSettings" object into
            // "streaming" before binding. Its JsonException on unparsable bytes lands in the
            // corrupt-file branch.
            settings = JsonSerializer.Deserialize<AppSettings>(NormalizeStreamingWireDocument(document, out legacyStreamingWireFound), _jsonOptions);
        }
        catch (Exception exception)
            when (exception is JsonException or ArgumentException or InvalidDataException)
        {
            // Malformed JSON is moved aside to a recovery path. Defaults are then returned, and
            // writes may proceed.
            return PreserveCorrupt("settings_json_corrupt_preserved", exception);
        }
        catch (Exception exception)
            when (exception is NotSupportedException or InvalidOperationException or FormatException)
        {
            // These failures mean the JSON was readable but could not be bound. The file is kept
            // in place and writes are blocked instead.
            return BlockWritesAndReturnUnreadable("settings_deserialize_failed", exception);
        }

        // A document that is just the JSON literal null deserializes to null and is preserved as
        // corrupt.
        if (settings is null)
            return PreserveCorrupt("settings_json_root_null_preserved");

        if (legacyStreamingWireFound)
            settings.MarkLegacyStreamingSettingsWirePresent();
        // The file just parsed successfully, so any earlier pending migration of the wire format
        // no longer applies.
        _pendingWireMigration = false;

        // Serialized before any migration runs. SaveCore uses it as the merge baseline, so only
        // the properties that the migrations changed get applied to the on-disk document.
        var canonicalDocument = JsonSerializer.SerializeToUtf8Bytes(settings, _jsonOptions);
        // The non-short-circuit |= makes every later migration run even after one has already
        // asked for a save.
        var requiresSave = settings.MigrateCalibrationProfiles();
        if (_streamingSecrets is not null)
        {
            try
            {
                requiresSave |= _streamingSecrets.HydrateAppSettings(settings);
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidDataException or TimeoutException or NotSupportedException or InvalidOperationException)
            {
                // Secret hydration failed. The settings are still returned as Loaded, but writes
                // are blocked so the unresolved secret state cannot be saved over the file.
                BlockWrites("settings_streaming_secret_migration_failed", exception);
                CaptureBaseline(settings);
                return new AppSettingsLoadResult(
                    AppSettingsLoadStatus.Loaded,
                    settings,
                    "settings_streaming_secret_migration_failed",
                    null,
                    exception);
            }
        }

        var cameraPresets = settings.CameraPresets;
        if (cameraPresets is not null && cameraPresets.Count > 0)
        {
            // The camera preset migration inspects the original text, because the bound model no
            // longer shows how the presets were spelled on disk.
            var originalContent = Encoding.UTF8.GetString(document);
            requiresSave |= AppSettings.MigrateLegacyCameraPresets(settings, originalContent);
        }

        // A root "projectSyncLinks" property alone forces a save that drops it.
        requiresSave |= HasLegacyProjectSyncLinks(document);

        if (!requiresSave)
        {
            AllowWrites();
            CaptureBaseline(settings);
            return Loaded(settings);
        }

        // Publishes the migrated model onto the sanitized original document.
        var migrationSave = SaveCore(settings, document, canonicalDocument);
        // An uncertain outcome has already raised a publication recovery failure, so AllowWrites
        // is skipped and writes stay blocked.
        if (migrationSave.OutcomeUncertain)
        {
            return new AppSettingsLoadResult(
                AppSettingsLoadStatus.Loaded,
                settings,
                migrationSave.DiagnosticCode,
                migrationSave.RecoveryArtifactPath,
                migrationSave.Failure);
        }

        // Writes are allowed even when the migration save failed plainly, because SaveCore
        // restored the baseline and flagged the pending wire migration for the next merge.
        AllowWrites();
        if (migrationSave.Succeeded)
        {
            CaptureBaseline(settings);
            return Loaded(settings);
        }

        return new AppSettingsLoadResult(
            AppSettingsLoadStatus.Loaded,
            settings,
            "settings_migration_save_failed",
            null,
            migrationSave.Failure);
    }

    /// <summary>
    /// Captures the secret intent and serializes under _writeQueueGate, so this save's place in the
    /// queue matches its call order. It then blocks until the queued write finishes. A
    /// serialization failure returns before anything is queued.
    /// </summary>
    internal AppSettingsSaveResult Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Task<AppSettingsSaveResult>? nonSecretWrite;
        Task<PreparedDocumentSaveResult>? secretWrite;
        AppSettingsSecretWriteIntent? secretIntent;
        lock (_writeQueueGate)
        {
            // Without a secret store, or when the store reports no intent, the document goes
            // through the plain queue path.
            secretIntent = _streamingSecrets?.CaptureAppSettingsWriteIntent(settings);
            var serializationResult = TrySerialize(settings, out var document);
            if (serializationResult is not null)
                return serializationResult;

            if (secretIntent is null)
            {
                nonSecretWrite = EnqueueDocument(document);
                secretWrite = null;
            }
            else
            {
                nonSecretWrite = null;
                secretWrite = EnqueueDocument(document, secretIntent);
            }
        }

        if (nonSecretWrite is not null)
            return nonSecretWrite.GetAwaiter().GetResult();

        // The prepared write carries the secret ids it committed, and those ids are copied back
        // into the caller's model after a successful publish.
        var preparedSave = secretWrite!.GetAwaiter().GetResult();
        ApplyPreparedSecretId(settings, preparedSave, secretIntent!);
        return preparedSave.Result;
    }

    /// <summary>
    /// Retries after a blocked load or a station conflict. It drains the queue, then merges the
    /// caller's model with the freshly loaded file and reports the property names it changed.
    /// </summary>
    internal AppSettingsSaveResult Recover(AppSettings settings, out IReadOnlyCollection<string>? changedProperties)
    {
        changedProperties = null;
        lock (_writeQueueGate)
        {
            try
            {
                // Waits for every queued write while still holding _writeQueueGate, so no new
                // write can slip in ahead of recovery. A failed earlier write is logged by type
                // only.
                _writeTail.GetAwaiter().GetResult();
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException or NotSupportedException or CryptographicException)
            {
                DiagnosticsLogger.Log("AppSettingsFileStore", "Previous settings operation failed before recovery: type=" + exception.GetType().Name);
            }
            lock (_gate)
            {
                // A sticky publication failure cannot be cleared here and is returned as is.
                var pendingFailure = _publicationRecoveryFailure;
                if (pendingFailure is not null)
                    return pendingFailure;
                try
                {
                    using var resourceLease = AcquireFileLease();
                    using var migrationLease = AcquireLegacyPublicationLease();
                    // An unfinished publication found on disk takes precedence over the owned
                    // recovery merge.
                    return DetectPublicationRecovery() ?? RecoverOwned(settings, out changedProperties);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException or TimeoutException or JsonException
                        or InvalidOperationException or NotSupportedException or CryptographicException)
                {
                    // If the failure raised a publication recovery failure, that one is reported
                    // in place of the generic recovery failure.
                    return _publicationRecoveryFailure
                        ?? AppSettingsSaveResult.Failed("settings_recovery_failed", exception, null, false);
                }
            }
        }
    }

    /// <summary>
    /// Runs with _gate and both leases held. It reloads the file, merges the station profile and
    /// the local changes against the old baseline, and applies the result to the caller's model.
    /// </summary>
    private AppSettingsSaveResult RecoverOwned(AppSettings settings, out IReadOnlyCollection<string>? changedProperties)
    {
        changedProperties = null;
        // With no write block, no station conflict and no unresolved secret reference there is
        // nothing to reconcile, so it reports success without reloading.
        if (_writeBlockCode is null && !_stationConflict &&
            !settings.Streaming.HasUnresolvedSecretReference)
            return AppSettingsSaveResult.Success();
        var serializationResult = TrySerialize(settings, out var localDocument);
        if (serializationResult is not null) return serializationResult;
        var baseline = _baselineDocument;
        // A conflict without a block code still needs a code for BlockWrites, in case the merge
        // below fails again.
        var blockCode = _writeBlockCode ?? "settings_station_profile_conflict";
        // The merge needs the baseline from the failed load, and without it local changes cannot
        // be told apart from the on-disk state.
        if (baseline is null)
            return AppSettingsSaveResult.Failed(
                "settings_recovery_baseline_missing",
                new InvalidOperationException("The failed load baseline is unavailable."), null, false);
        try
        {
            // Captured before Load, because Load rehydrates secrets and may change what the
            // caller's settings would yield.
            var localIntent = _streamingSecrets?.CaptureAppSettingsWriteIntent(settings);
            // Load re-enters the _gate monitor, which is reentrant, and finds the file lease depth
            // above zero, so no second cross-process lock is taken. Load also resets
            // _baselineDocument, which is why every failure path below restores it.
            var currentLoad = Load();
            if (_publicationRecoveryFailure is { } recoveryFailure)
            {
                _baselineDocument = baseline;
                return recoveryFailure;
            }
            if (_writeBlockCode is not null)
            {
                _baselineDocument = baseline;
                return AppSettingsSaveResult.Failed(
                    "settings_recovery_failed",
                    currentLoad.Failure ??
                        new AppSettingsWriteBlockedException(_writeBlockCode, _writeBlockDiagnostic), null, false);
            }
            // Three-way merge inputs: the baseline is the last known disk state, local is the
            // caller's model, and current is what Load just read.
            var baselineNode = (JsonObject)ParseUtf8JsonNode(baseline);
            var localNode = (JsonObject)ParseUtf8JsonNode(localDocument);
            var currentNode = (JsonObject)JsonSerializer.SerializeToNode(currentLoad.Settings, _jsonOptions)!;
            // When both this process and another changed the station profile differently, writes
            // are blocked again under the original code.
            if (!TryMergeStationProfile(baselineNode, localNode, currentNode))
            {
                var conflict = StationProfileConflict();
                BlockWrites(blockCode, conflict.Failure);
                _baselineDocument = baseline;
                return conflict;
            }
            ApplyLocalChanges(baselineNode, localNode, currentNode, stationRoot: true);
            // The merged JSON is bound back into a model, and the store then hydrates its secrets.
            var recovered = JsonSerializer.Deserialize<AppSettings>(currentNode, _jsonOptions)
                ?? throw new JsonException("Recovered settings root is null.");
            _streamingSecrets?.HydrateAppSettings(recovered);
            // The caller's in-memory endpoint and key are reused only when the recovered secret id
            // is the one this process intended and the persisted RTMP URL did not change.
            if (localIntent is not null &&
                string.Equals(recovered.Streaming.StreamingSecretId,
                    localIntent.Streaming.PreferredSecretId, StringComparison.Ordinal) &&
                string.Equals(recovered.Streaming.PersistenceRtmpUrl,
                    settings.Streaming.PersistenceRtmpUrl, StringComparison.Ordinal))
            {
                recovered.Streaming.HydrateSecret(
                    localIntent.Streaming.Material.FullEndpoint,
                    localIntent.Streaming.Material.StreamKey);
            }
            // Copies the recovered values into the caller's settings object and returns the names
            // of the properties that changed.
            changedProperties = settings.ApplyRecoveredSettings(recovered);
            _stationConflict = false;
            return AppSettingsSaveResult.Success();
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException
                or InvalidOperationException or NotSupportedException or CryptographicException)
        {
            // On failure the old baseline is restored, and writes are blocked unless a sticky
            // publication failure takes precedence.
            _baselineDocument = baseline;
            if (_publicationRecoveryFailure is { } pendingRecovery)
                return pendingRecovery;
            BlockWrites(blockCode, exception);
            return AppSettingsSaveResult.Failed("settings_recovery_failed", exception, null, false);
        }
    }

    /// <summary>
    /// Follows the same steps as Save, but awaits the queued task instead of blocking. Only the
    /// capture, the serialization and the enqueue happen under the queue lock.
    /// </summary>
    internal async Task<AppSettingsSaveResult> SaveAsync(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Task<AppSettingsSaveResult>? nonSecretWrite;
        Task<PreparedDocumentSaveResult>? secretWrite;
        AppSettingsSecretWriteIntent? secretIntent;
        lock (_writeQueueGate)
        {
            secretIntent = _streamingSecrets?.CaptureAppSettingsWriteIntent(settings);
            var serializationResult = TrySerialize(settings, out var document);
            if (serializationResult is not null)
                return serializationResult;

            if (secretIntent is null)
            {
                nonSecretWrite = EnqueueDocument(document);
                secretWrite = null;
            }
            else
            {
                nonSecretWrite = null;
                secretWrite = EnqueueDocument(document, secretIntent);
            }
        }

        if (nonSecretWrite is not null)
            return await nonSecretWrite;

        var preparedSave = await secretWrite!;
        ApplyPreparedSecretId(
            settings,
            preparedSave,
            secretIntent!);
        return preparedSave.Result;
    }

    /// <summary>
    /// Copies a committed streaming secret id back into the model, together with the endpoint and
    /// key captured at enqueue time. Nothing is applied when publication failed.
    /// </summary>
    private static void ApplyPreparedSecretId(
        AppSettings settings,
        PreparedDocumentSaveResult prepared,
        AppSettingsSecretWriteIntent secretIntent)
    {
        if (!prepared.Result.Succeeded)
            return;

        if (prepared.SecretIds.StreamingSecretId is not null)
        {
            settings.Streaming.TryApplyPersistedSecretId(
                prepared.SecretIds.StreamingSecretId,
                secretIntent.Streaming.Material.FullEndpoint,
                secretIntent.Streaming.Material.StreamKey);
        }
    }

    /// <summary>
    /// Migrates from a legacy per-user location. Null means the caller should continue loading, and
    /// a result means the load ends here as Unreadable.
    /// </summary>
    private AppSettingsLoadResult? TryMigrateLegacyUserSettings()
    {
        try
        {
            _prepareStorage?.Invoke();
            // Neither legacy path is configured, so no lease is taken.
            if (_legacyUserSettingsPath is null && _legacyPerUserSettingsPath is null)
                return null;

            using var resourceLease = AcquireFileLease();
            // When a per-user legacy path is configured, RestoreSharedSettings runs instead, and
            // the legacy user copy is not consulted.
            if (_legacyPerUserSettingsPath is not null)
            {
                RestoreSharedSettings();
                return null;
            }

            // Copies the legacy user file only when the canonical file does not exist yet, so an
            // existing file is never overwritten by it.
            if (!File.Exists(_settingsPath) && File.Exists(_legacyUserSettingsPath))
            {
                var publication = SaveDocumentCore(File.ReadAllBytes(_legacyUserSettingsPath));
                // A failed publication becomes an IOException, so it takes the same catch path as
                // I/O errors.
                if (!publication.Succeeded)
                    throw new IOException("Settings migration publication failed.", publication.Failure);
            }
            return null;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or TimeoutException or NotSupportedException
                or InvalidOperationException or JsonException or CryptographicException or FormatException or ArgumentException)
        {
            // A publication that needs recovery outranks the generic migration failure code.
            if (_publicationRecoveryFailure is { } recoveryFailure)
            {
                return new AppSettingsLoadResult(
                    AppSettingsLoadStatus.Unreadable,
                    new AppSettings(),
                    recoveryFailure.DiagnosticCode,
                    recoveryFailure.RecoveryArtifactPath,
                    recoveryFailure.Failure);
            }
            return BlockWritesAndReturnUnreadable("legacy_user_settings_migration_failed", exception);
        }
    }

    /// <summary>
    /// Called on every publication from SaveDocumentCore. When a per-user legacy path is
    /// configured, it stamps "sharedSettingsRestoredVersion": 1 and first removes any case variants
    /// of that key.
    /// </summary>
    private byte[] AddSharedStorageMarker(byte[] document)
    {
        if (_legacyPerUserSettingsPath is null)
            return document;
        var root = ParseUtf8JsonNode(document) as JsonObject
            ?? throw new JsonException("Settings root must be an object.");
        RemovePropertyIgnoreCase(root, "sharedSettingsRestoredVersion");
        root["sharedSettingsRestoredVersion"] = 1;
        return JsonSerializer.SerializeToUtf8Bytes(root, _jsonOptions);
    }

    /// <summary>
    /// Imports a legacy shared file in two publications. The merged document is first published
    /// without the import marker, then the shared copy is sanitized, and only then is the marker
    /// stamped. An interruption before the marker makes the next load run the import again.
    /// </summary>
    private AppSettingsLoadResult? TryMigrateLegacySharedSettings()
    {
        var legacyPath = _legacySharedSettingsPath;
        // The first check skips the lock when no legacy file exists. The second check, under the
        // lock, covers another process that finished the import in the meantime.
        if (legacyPath is null || !File.Exists(legacyPath))
            return null;
        try
        {
            using var migrationLock = AcquireLegacyMigrationLock();
            if (!File.Exists(legacyPath))
                return null;
            var legacyOriginal = File.ReadAllBytes(legacyPath);
            var currentOriginal = File.Exists(_settingsPath) ? File.ReadAllBytes(_settingsPath) : null;
            // The import is skipped only when the canonical file carries the marker and the legacy
            // file no longer holds plaintext credentials. A legacy file with credentials is
            // re-sanitized even after import.
            if (currentOriginal is not null &&
                IsLegacySharedSettingsImported(currentOriginal) &&
                !LegacyDocumentContainsPlaintextCredentials(legacyOriginal))
                return null;

            // Without a canonical file, the sanitized legacy document becomes the whole settings.
            // Otherwise only the streaming secret reference is borrowed from it.
            var protectedLegacy = ProtectSettingsDocument(legacyOriginal);
            var mergedDocument = currentOriginal is null
                ? protectedLegacy.Document.ToArray()
                : MergeMissingLegacySecretReferences(ProtectSettingsDocument(currentOriginal), protectedLegacy.Document);
            // The marker is removed so that the first publication cannot claim an import that has
            // not finished yet.
            mergedDocument = RemovePropertyFromRoot(mergedDocument, "legacySharedSettingsImportedVersion");

            var migrationSave = SaveDocumentCore(mergedDocument);
            if (!migrationSave.Succeeded)
                throw new IOException("Per-user settings publication failed during legacy migration.", migrationSave.Failure);

            // Receives the legacy document already sanitized by ProtectSettingsDocument.
            PublishSanitizedLegacySharedSettings(protectedLegacy.Document);

            // Stamp the canonical document only after the shared copy was sanitized.
            var markedSave = SaveDocumentCore(AddLegacyImportMarker(mergedDocument));
            if (!markedSave.Succeeded)
                throw new IOException("Per-user legacy migration marker publication failed.", markedSave.Failure);

            return null;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or CryptographicException
                or JsonException or InvalidDataException or TimeoutException or NotSupportedException
                or InvalidOperationException or FormatException)
        {
            if (_publicationRecoveryFailure is { } recoveryFailure)
            {
                return new AppSettingsLoadResult(
                    AppSettingsLoadStatus.Unreadable,
                    new AppSettings(),
                    recoveryFailure.DiagnosticCode,
                    recoveryFailure.RecoveryArtifactPath,
                    recoveryFailure.Failure);
            }
            return BlockWritesAndReturnUnreadable("legacy_shared_settings_migration_failed", exception);
        }
    }

    /// <summary>
    /// Document holds the sanitized bytes. StreamingSecretResolved is true when the streaming
    /// secret id is non-empty and no secret reference remains unresolved.
    /// </summary>
    private readonly record struct ProtectedSettingsDocument(byte[] Document, bool StreamingSecretResolved);

    /// <summary>
    /// Binds a raw document, moves inline streaming credentials into the secret store through
    /// HydrateAppSettings, and returns the wire document rewritten without them.
    /// </summary>
    private ProtectedSettingsDocument ProtectSettingsDocument(byte[] document)
    {
        document = NormalizeStreamingWireDocument(document, out var legacyStreamingWireFound);
        var settings = JsonSerializer.Deserialize<AppSettings>(document, _jsonOptions)
            ?? throw new JsonException("Settings root is null during legacy migration.");
        if (legacyStreamingWireFound)
            settings.MarkLegacyStreamingSettingsWirePresent();
        // A document counts as holding credentials when the model reports an inline legacy secret,
        // when the stream key is non-empty, or when the policy finds sensitive data in the RTMP
        // URL.
        var hasLegacyCredentials = settings.Streaming.HasLegacyInlineSecret
            || !string.IsNullOrEmpty(settings.Streaming.StreamKey)
            || StreamingEndpointPersistencePolicy.ContainsSensitiveData(settings.Streaming.RtmpUrl);
        // Without a secret vault these credentials could only be dropped or kept in plaintext, so
        // the migration fails instead.
        if (_streamingSecrets is null && hasLegacyCredentials)
            throw new InvalidOperationException("Legacy credentials require a per-user secret vault.");
        _streamingSecrets?.HydrateAppSettings(settings);
        return new ProtectedSettingsDocument(
            SanitizeSettingsWireDocument(document, settings),
            !string.IsNullOrEmpty(settings.Streaming.StreamingSecretId) &&
            !settings.Streaming.HasUnresolvedSecretReference);
    }

    /// <summary>
    /// Collapses the streaming sections into one "streaming" object. It writes the persistence form
    /// of the URL, drops the stream key, writes the secret id or removes it when empty, and strips
    /// every OBS field and both legacy markers.
    /// </summary>
    private byte[] SanitizeSettingsWireDocument(byte[] document, AppSettings settings)
    {
        var root = ParseUtf8JsonNode(document) as JsonObject
            ?? throw new JsonException("Settings root must be an object during legacy migration.");
        var streaming = CanonicalizeStreamingObject(root);
        SetCanonicalStringProperty(streaming, "rtmpUrl", settings.Streaming.PersistenceRtmpUrl);
        RemovePropertyIgnoreCase(streaming, "streamKey");
        SetOrRemoveCanonicalStringProperty(streaming, "streamingSecretId", settings.Streaming.StreamingSecretId);
        RemovePropertyIgnoreCase(root, "obsWebSocketPassword");
        RemovePropertyIgnoreCase(root, "obsWebSocketSecretId");
        RemovePropertyIgnoreCase(root, "obsEnabled");
        RemovePropertyIgnoreCase(root, "obsWebSocketUrl");
        RemovePropertyIgnoreCase(root, "obsAutoConnect");
        RemovePropertyIgnoreCase(root, "legacySharedSettingsSanitizedVersion");
        RemovePropertyIgnoreCase(root, "legacySharedSettingsImportedVersion");
        var sanitized = JsonSerializer.SerializeToUtf8Bytes(root, _jsonOptions);
        // Final guard: if any credential survived the rewrite, the sanitized bytes are never
        // returned.
        if (LegacyDocumentContainsPlaintextCredentials(sanitized))
            throw new InvalidDataException("Legacy settings sanitization left plaintext credentials in the document.");
        return sanitized;
    }

    /// <summary>
    /// Keeps the current document's streaming settings unless its secret is missing or unresolved.
    /// In that case the legacy secret id and RTMP URL are copied over, but only when the legacy
    /// document actually has a secret id.
    /// </summary>
    private byte[] MergeMissingLegacySecretReferences(
        ProtectedSettingsDocument currentDocument,
        byte[] legacyDocument)
    {
        var root = ParseUtf8JsonNode(currentDocument.Document) as JsonObject
            ?? throw new JsonException("Current settings root must be an object during legacy migration.");
        var legacyRoot = ParseUtf8JsonNode(legacyDocument) as JsonObject
            ?? throw new JsonException("Legacy settings root must be an object during legacy migration.");
        var streaming = CanonicalizeStreamingObject(root);
        var legacyStreaming = CanonicalizeStreamingObject(legacyRoot);
        var currentSecretId = GetStringPropertyIgnoreCase(streaming, "streamingSecretId");
        var legacySecretId = GetStringPropertyIgnoreCase(legacyStreaming, "streamingSecretId");
        if (!currentDocument.StreamingSecretResolved || string.IsNullOrEmpty(currentSecretId))
        {
            if (!string.IsNullOrEmpty(legacySecretId))
            {
                SetCanonicalStringProperty(streaming, "rtmpUrl",
                    GetStringPropertyIgnoreCase(legacyStreaming, "rtmpUrl"));
                SetCanonicalStringProperty(streaming, "streamingSecretId", legacySecretId);
            }
        }
        return JsonSerializer.SerializeToUtf8Bytes(root, _jsonOptions);
    }

    /// <summary>
    /// A root that is not an object, a missing marker, a non-integer value or a value below 1 all
    /// count as not imported.
    /// </summary>
    private static bool IsLegacySharedSettingsImported(byte[] document)
    {
        if (ParseUtf8JsonNode(document) is not JsonObject root)
            return false;

        return GetPropertyIgnoreCase(root, "legacySharedSettingsImportedVersion") is JsonValue value &&
            value.TryGetValue<int>(out var version) && version >= LegacySharedSettingsImportedVersion;
    }

    /// <summary>
    /// Scans the raw JSON without binding it. It looks at a root "obsWebSocketPassword", and inside
    /// any "streaming" or "streamingSettings" object at "streamKey" and "rtmpUrl", all matched
    /// ignoring case.
    /// </summary>
    private static bool LegacyDocumentContainsPlaintextCredentials(byte[] document)
    {
        var root = ParseUtf8JsonNode(document) as JsonObject
            ?? throw new JsonException("Settings root must be an object during credential inspection.");
        foreach (var property in root)
        {
            var node = property.Value;
            if (string.Equals(property.Key, "obsWebSocketPassword", StringComparison.OrdinalIgnoreCase) &&
                NodeContainsCredential(node))
            {
                return true;
            }
        }

        foreach (var property in root)
        {
            var node = property.Value;
            if (!(string.Equals(property.Key, "streaming", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(property.Key, "streamingSettings", StringComparison.OrdinalIgnoreCase)))
                continue;

            // A streaming entry that is not an object ends the scan, and the answer is true unless
            // the entry is JSON null, since its content cannot be inspected.
            if (node is not JsonObject streamingObject)
                return node is not null;

            foreach (var streamingProperty in streamingObject)
            {
                var childNode = streamingProperty.Value;
                if (string.Equals(streamingProperty.Key, "streamKey", StringComparison.OrdinalIgnoreCase) &&
                    NodeContainsCredential(childNode))
                {
                    return true;
                }

                if (string.Equals(streamingProperty.Key, "rtmpUrl", StringComparison.OrdinalIgnoreCase))
                {
                    // An RTMP URL that is not a string cannot be checked by the policy, so it
                    // counts as a credential.
                    if (childNode is not JsonValue value || !value.TryGetValue(out string? endpoint))
                        return true;

                    if (StreamingEndpointPersistencePolicy.ContainsSensitiveData(endpoint ?? string.Empty))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Null and empty strings count as no credential. Any non-string scalar, such as a number or a
    /// boolean, counts as one, and so do objects and arrays.
    /// </summary>
    private static bool NodeContainsCredential(JsonNode? node)
    {
        if (node is null)
            return false;
        if (node is JsonValue value)
        {
            return !value.TryGetValue<string>(out var text) || !string.IsNullOrEmpty(text);
        }

        // Structured credential material cannot be migrated into a single
        // typed secret field. Fail closed instead of deleting it silently.
        return true;
    }

    /// <summary>
    /// Merges every "streaming" or "streamingSettings" entry, matched ignoring case, into one new
    /// "streaming" object and returns it. The stable sort puts streamingSettings first, so values
    /// under "streaming" win. For example, streamingSettings {rtmpUrl:a} and streaming {rtmpUrl:b}
    /// give {rtmpUrl:b}. Non-object entries are dropped, and an empty object is written when none
    /// existed.
    /// </summary>
    private static JsonObject CanonicalizeStreamingObject(JsonObject root)
    {
        var streamingKeys = new List<string>();
        var streamingObjects = new List<(string Key, JsonObject Value)>();
        foreach (var property in root)
        {
            if (!(string.Equals(property.Key, "streaming", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(property.Key, "streamingSettings", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            streamingKeys.Add(property.Key);
            if (property.Value is JsonObject obj)
                streamingObjects.Add((property.Key, obj));
        }

        var canonical = new JsonObject();
        foreach (var part in streamingObjects.OrderBy(item => string.Equals(
            item.Key,
            "streamingSettings",
            StringComparison.OrdinalIgnoreCase) ? 0 : 1))
            MergeJsonObjectProperties(canonical, part.Value);

        // Keys are collected first because a JsonObject cannot be changed while it is being
        // enumerated.
        foreach (var key in streamingKeys)
            root.Remove(key);

        root["streaming"] = canonical;
        return canonical;
    }

    /// <summary>
    /// Copies each source property and replaces any case variant already in the target. The value
    /// is deep-cloned because a JsonNode can have only one parent.
    /// </summary>
    private static void MergeJsonObjectProperties(JsonObject target, JsonObject source)
    {
        foreach (var property in source)
        {
            var key = property.Key;
            JsonNode? value = property.Value;
            RemovePropertyIgnoreCase(target, key);
            target[key] = value?.DeepClone();
        }
    }

    /// <summary>
    /// Returns the first key that matches ignoring case. The null result is the same for an absent
    /// key and for a JSON null value.
    /// </summary>
    private static JsonNode? GetPropertyIgnoreCase(JsonObject root, string propertyName)
    {
        foreach (var property in root)
        {
            if (string.Equals(property.Key, propertyName, StringComparison.OrdinalIgnoreCase))
                return property.Value;
        }

        return null;
    }

    /// <summary>
    /// Returns an empty string for an absent, null or non-string value, so callers can test with
    /// string.IsNullOrEmpty.
    /// </summary>
    private static string GetStringPropertyIgnoreCase(JsonObject root, string propertyName)
    {
        return GetPropertyIgnoreCase(root, propertyName) is JsonValue value && value.TryGetValue<string>(out var text)
            ? text ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Removes every case variant. ToArray snapshots the keys before any removal.
    /// </summary>
    private static void RemovePropertyIgnoreCase(JsonObject root, string propertyName)
    {
        foreach (var key in root.Select(static property => property.Key)
            .Where(name => string.Equals(name, propertyName, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            root.Remove(key);
        }
    }

    /// <summary>
    /// Stores the exact lowercase name after removing variants, and writes null as an empty string.
    /// </summary>
    private static void SetCanonicalStringProperty(JsonObject root, string propertyName, string value)
    {
        RemovePropertyIgnoreCase(root, propertyName);
        root[propertyName] = value ?? string.Empty;
    }

    /// <summary>
    /// Unlike SetCanonicalStringProperty, an empty or null value leaves the property absent.
    /// </summary>
    private static void SetOrRemoveCanonicalStringProperty(JsonObject root, string propertyName, string value)
    {
        RemovePropertyIgnoreCase(root, propertyName);
        if (!string.IsNullOrEmpty(value))
            root[propertyName] = value;
    }

    /// <summary>
    /// Re-serializes with the store's options, so the output formatting follows _jsonOptions and
    /// not the input's.
    /// </summary>
    private byte[] RemovePropertyFromRoot(byte[] document, string propertyName)
    {
        var root = ParseUtf8JsonNode(document) as JsonObject
            ?? throw new JsonException("Settings root must be an object.");

        RemovePropertyIgnoreCase(root, propertyName);
        return JsonSerializer.SerializeToUtf8Bytes(root, _jsonOptions);
    }

    private byte[] AddLegacyImportMarker(byte[] document)
    {
        var root = ParseUtf8JsonNode(document) as JsonObject
            ?? throw new JsonException("Settings root must be an object.");
        RemovePropertyIgnoreCase(root, "legacySharedSettingsImportedVersion");
        root["legacySharedSettingsImportedVersion"] = LegacySharedSettingsImportedVersion;
        return JsonSerializer.SerializeToUtf8Bytes(root, _jsonOptions);
    }

    /// <summary>
    /// Returns null when there is no legacy path or its directory does not exist.
    /// DetectPublicationRecovery demands the migration lease only when that directory exists.
    /// </summary>
    private IDisposable? AcquireLegacyPublicationLease()
    {
        var legacyDirectory = _legacySharedSettingsPath is null
            ? null
            : Path.GetDirectoryName(_legacySharedSettingsPath);
        return _legacySharedSettingsPath is not null &&
            Directory.Exists(legacyDirectory)
                ? AcquireLegacyMigrationLock()
                : null;
    }

    /// <summary>
    /// Opens the lock file with FileShare.None, so other processes wait. Contention is retried
    /// every 25 ms for up to 5 seconds, after which the IOException propagates. Nested calls return
    /// a lease without a stream that only decrements the depth.
    /// </summary>
    private IDisposable AcquireLegacyMigrationLock()
    {
        var lockPath = _legacyMigrationLockPath ?? throw new InvalidOperationException("Legacy migration lock path is unavailable.");
        if (_legacyMigrationLeaseDepth > 0)
        {
            _legacyMigrationLeaseDepth++;
            return new LegacyMigrationLease(this, null);
        }

        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                var stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough);
                _legacyMigrationLeaseDepth++;
                return new LegacyMigrationLease(this, stream);
            }
            catch (IOException) when (stopwatch.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(25));
            }
        }
    }

    /// <summary>
    /// Chains the write onto _writeTail. With TaskContinuationOptions.None the continuation runs
    /// even when the previous write faulted, so one failure does not stall later saves.
    /// TaskScheduler.Default keeps it off the caller's synchronization context.
    /// </summary>
    private Task<AppSettingsSaveResult> EnqueueDocument(byte[] document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Public callers already hold this monitor, so re-entering it is allowed and keeps the
        // tail update atomic.
        lock (_writeQueueGate)
        {
            var task = _writeTail.ContinueWith(
                _ => SaveDocument(document),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
            _writeTail = task;
            return task;
        }
    }

    /// <summary>
    /// The secret variant chains in the same way, but its result also carries the secret ids
    /// committed for this document.
    /// </summary>
    private Task<PreparedDocumentSaveResult> EnqueueDocument(
        byte[] document,
        AppSettingsSecretWriteIntent secretIntent)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(secretIntent);
        lock (_writeQueueGate)
        {
            var task = _writeTail.ContinueWith(
                _ => SavePreparedDocument(document, secretIntent),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
            _writeTail = task;
            return task;
        }
    }

    /// <summary>
    /// A sticky publication failure is reported before an ordinary load-failure block. A null
    /// result means writing may proceed.
    /// </summary>
    private AppSettingsSaveResult? GetWriteBlockFailure()
    {
        lock (_gate)
        {
            return _publicationRecoveryFailure is not null
                ? _publicationRecoveryFailure
                : _writeBlockCode is null
                    ? null
                    : AppSettingsSaveResult.Failed(
                        "settings_save_blocked_by_load_failure",
                        new AppSettingsWriteBlockedException(_writeBlockCode, _writeBlockDiagnostic),
                        null,
                        false);
        }
    }

    /// <summary>
    /// Writes a committed streaming secret id into the document. The lookup uses the exact key
    /// "streaming" and throws when that section is missing or is not an object.
    /// </summary>
    private byte[] ApplyAppSettingsSecretIds(
        byte[] document,
        AppSettingsSecretCommitResult secretIds)
    {
        var root = ParseUtf8JsonNode(document) as JsonObject
            ?? throw new JsonException("Settings root must be an object.");
        if (secretIds.StreamingSecretId is not null)
        {
            var streaming = root["streaming"] as JsonObject
                ?? throw new JsonException("Streaming settings section is missing.");
            streaming["streamingSecretId"] = secretIds.StreamingSecretId;
        }
        return JsonSerializer.SerializeToUtf8Bytes(root, _jsonOptions);
    }

    /// <summary>
    /// The originalModel bytes are the model before migration, with the station properties replaced
    /// by their raw values from disk. The differences between that baseline and the migrated model
    /// are applied onto the sanitized original document. Root properties the model does not know
    /// survive, because ApplyLocalChanges only touches names present in the baseline or the model.
    /// </summary>
    private AppSettingsSaveResult SaveCore(AppSettings settings, byte[] originalDocument, byte[] originalModel)
    {
        // Publish the sanitized original document with this process's model
        // changes applied; the original model stays the merge baseline.
        var originalNode = (JsonObject)ParseUtf8JsonNode(originalModel);
        var desired = (JsonObject)ParseUtf8JsonNode(SanitizeSettingsWireDocument(originalDocument, settings));
        var original = (JsonObject)ParseUtf8JsonNode(originalDocument);
        foreach (var property in StationProfileProperties)
        {
            RemovePropertyIgnoreCase(originalNode, property);
            var raw = GetPropertyIgnoreCase(original, property);
            if (raw is not null) originalNode[property] = raw.DeepClone();
        }
        var baselineDocument = JsonSerializer.SerializeToUtf8Bytes(originalNode, _jsonOptions);
        // Set before serialization, so a serialization failure still leaves a usable merge
        // baseline.
        _baselineDocument = baselineDocument;

        var serializationResult = TrySerialize(settings, out var document);
        if (serializationResult is not null)
            return serializationResult;
        var documentNode = (JsonObject)ParseUtf8JsonNode(document);
        // Called without stationRoot, so migrated station properties are applied too.
        ApplyLocalChanges(originalNode, documentNode, desired);
        RemovePropertyIgnoreCase(desired, LegacyProjectSyncLinksProperty);
        // Clearing the baseline makes MergeWithCurrentDocument skip merging and publish the
        // desired document exactly. A successful publish then stores the new baseline.
        _baselineDocument = null;
        var saveResult = SaveDocumentCore(JsonSerializer.SerializeToUtf8Bytes(desired, _jsonOptions));
        if (!saveResult.Succeeded)
        {
            // On failure the pre-migration baseline returns, and the next save re-sanitizes the
            // on-disk document before merging.
            _baselineDocument = baselineDocument;
            _pendingWireMigration = true;
        }

        return saveResult;
    }

    /// <summary>
    /// Strips a UTF-8 byte order mark and rewrites the document only when a non-null
    /// "streamingSettings" property exists. Otherwise the bytes come back unchanged, apart from the
    /// removed mark. A non-object root is returned as is for the deserializer to judge.
    /// </summary>
    internal byte[] NormalizeStreamingWireDocument(byte[] document, out bool legacyFound)
    {
        var span = (ReadOnlySpan<byte>)document;
        var hasPreamble = span.StartsWith(Encoding.UTF8.Preamble);
        if (hasPreamble)
            span = span[Encoding.UTF8.Preamble.Length..];

        var root = JsonNode.Parse(span) as JsonObject;
        if (root is null)
        {
            legacyFound = false;
            return hasPreamble ? span.ToArray() : document;
        }

        legacyFound = false;
        foreach (var (key, value) in root)
        {
            // Every case variant is tested, and the last match decides the flag.
            if (string.Equals(key, "streamingSettings", StringComparison.OrdinalIgnoreCase))
                legacyFound = value is not null;
        }
        if (!legacyFound)
            return hasPreamble ? span.ToArray() : document;

        CanonicalizeStreamingObject(root);
        return JsonSerializer.SerializeToUtf8Bytes(root, _jsonOptions);
    }

    /// <summary>
    /// Runs on the write queue. It checks the block under _gate at execution time, so a load
    /// failure raised after enqueue still stops this write.
    /// </summary>
    private AppSettingsSaveResult SaveDocument(byte[] document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate)
        {
            var blockedResult = GetWriteBlockFailure();
            return blockedResult ?? SaveDocumentCore(document);
        }
    }

    /// <summary>
    /// Returns null on success. On failure it returns the failure and sets document to an empty
    /// array so the out parameter is assigned.
    /// </summary>
    private AppSettingsSaveResult? TrySerialize(AppSettings settings, out byte[] document)
    {
        try
        {
            document = JsonSerializer.SerializeToUtf8Bytes(settings, _jsonOptions);
            return null;
        }
        catch (Exception exception)
            when (exception is JsonException or NotSupportedException or InvalidOperationException)
        {
            document = Array.Empty<byte>();
            return AppSettingsSaveResult.Failed(
                "settings_serialize_failed",
                exception,
                null,
                false);
        }
    }

    /// <summary>
    /// Takes both leases, adds the shared storage marker and publishes. Timeouts or I/O errors from
    /// taking the leases become settings_cross_process_lock_failed.
    /// </summary>
    private AppSettingsSaveResult SaveDocumentCore(
        byte[] document,
        string? backupPath = null)
    {
        try
        {
            using var resourceLease = AcquireFileLease();
            using var migrationLease = AcquireLegacyPublicationLease();
            return SaveDocumentWithCrossProcessLock(AddSharedStorageMarker(document), backupPath);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or TimeoutException or NotSupportedException)
        {
            return AppSettingsSaveResult.Failed(
                "settings_cross_process_lock_failed",
                exception,
                null,
                false);
        }
    }

    /// <summary>
    /// Publishes through a fresh staging file. The operation string records the stage reached, so a
    /// failure names where it stopped, and only a failed replace can leave an uncertain outcome.
    /// </summary>
    private AppSettingsSaveResult SaveDocumentWithCrossProcessLock(
        byte[] document,
        string? backupPath)
    {
        string? stagingPath = null;
        var stagingCreated = false;
        var operation = "createDirectory";
        try
        {
            Directory.CreateDirectory(_settingsDirectory);
            // Checked again under the cross-process lock, because another process may have left an
            // unfinished publication after this process loaded.
            var recovery = DetectPublicationRecovery();
            if (recovery is not null)
                return recovery;
            operation = "merge";
            // Re-reads the disk file and applies this process's changes onto it, so concurrent
            // edits by other processes are kept.
            var mergeResult = MergeWithCurrentDocument(document, out var mergedDocument);
            if (mergeResult is not null)
                return mergeResult;

            stagingPath = CreateOwnedStagingPath();
            operation = "stagingCreate";
            // CreateNew fails if the name appeared after CreateOwnedStagingPath checked it.
            // WriteThrough and the flush to disk make the bytes durable before the replace.
            using var stagingStream = new FileStream(
                stagingPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.WriteThrough);
            stagingCreated = true;
            operation = "stagingWrite";
            stagingStream.Write(mergedDocument);
            operation = "stagingFlush";
            stagingStream.Flush(flushToDisk: true);
            operation = "stagingClose";
            // The stream must be closed before the file can be replaced or moved. The later
            // dispose by using is a no-op.
            stagingStream.Dispose();

            operation = "stagingAccess";
            SharedMachineStateAccess.EnsureFileAccess(_settingsPath, stagingPath);
            // An existing file is swapped atomically through the replace delegate. A first
            // publication moves without overwrite, so a file created meanwhile by another process
            // fails the move.
            if (File.Exists(_settingsPath))
            {
                operation = "destinationAccess";
                SharedMachineStateAccess.EnsureFileAccess(_settingsPath, _settingsPath);
                operation = "publishReplace";
                _replaceSettingsFile(stagingPath, _settingsPath, backupPath);
            }
            else
            {
                operation = "publishMove";
                File.Move(stagingPath, _settingsPath, overwrite: false);
            }

            // The staging file now is the settings file, so clearing these keeps the finally block
            // from deleting it.
            stagingPath = null;
            stagingCreated = false;
            // The pre-merge local document, not the merged bytes, becomes the next baseline.
            _baselineDocument = document;
            _pendingWireMigration = false;
            return AppSettingsSaveResult.Success();
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // These two Windows HRESULTs during the replace mean its state may be partial, so
            // publication recovery is required instead of an ordinary failure.
            if (operation == "publishReplace" && OperatingSystem.IsWindows() &&
                ((uint)exception.HResult is 0x80070498 or 0x80070499))
            {
                // The replacement may have partly happened; keep the staging
                // file for explicit recovery.
                stagingCreated = false;
                return RequirePublicationRecovery(exception, operation, stagingPath);
            }
            return AppSettingsSaveResult.Failed("settings_publish_failed", exception, operation, false);
        }
        finally
        {
            // Deletes a staging file that was created but neither published nor kept for recovery.
            DeleteOwnedStaging(stagingCreated ? stagingPath : null);
        }
    }

    /// <summary>
    /// Requires _gate and a file lease. It looks for a leftover staging file beside the settings
    /// file, then for a ".migration.tmp" artifact beside the legacy file, and turns any artifact
    /// into a sticky recovery failure. A staging file that DeleteOwnedStaging could not remove is
    /// reported here too.
    /// </summary>
    private AppSettingsSaveResult? DetectPublicationRecovery()
    {
        if (!Monitor.IsEntered(_gate) || _fileLeaseDepth == 0)
            throw new InvalidOperationException("Publication recovery inspection requires settings ownership.");
        if (_publicationRecoveryFailure is not null)
            return _publicationRecoveryFailure;
        var publicationArtifact = FindPublicationCandidate(_settingsPath, ".tmp");
        if (publicationArtifact is null &&
            _legacySharedSettingsPath is not null)
        {
            var legacyDirectory = Path.GetDirectoryName(_legacySharedSettingsPath);
            // Scanning the legacy directory without the migration lock could catch another
            // process's artifact in the middle of its work, so this is refused.
            if (Directory.Exists(legacyDirectory) && _legacyMigrationLeaseDepth == 0)
                throw new IOException("Legacy publication recovery inspection requires migration ownership.");
            publicationArtifact = FindPublicationCandidate(
                _legacySharedSettingsPath,
                ".migration.tmp");
        }
        return publicationArtifact is null
            ? null
            : RequirePublicationRecovery(
                new IOException("An unfinished settings publication requires explicit native recovery."),
                "publicationRecovery",
                publicationArtifact);
    }

    /// <summary>
    /// Looks for names of the form prefix, 32-digit "N" GUID, suffix. For "settings.json" with
    /// ".tmp" that is ".settings.json.&lt;guid&gt;.tmp". A ".migration.tmp" name has the wrong
    /// length for the ".tmp" search and is skipped. Names are compared ignoring case on Windows.
    /// </summary>
    private static string? FindPublicationCandidate(string settingsPath, string suffix)
    {
        var directory = Path.GetDirectoryName(settingsPath);
        if (!Directory.Exists(directory))
            return null;

        var prefix = "." + Path.GetFileName(settingsPath) + ".";
        var candidateCount = 0;
        foreach (var candidatePath in Directory.EnumerateFiles(directory, prefix + "*" + suffix, SearchOption.TopDirectoryOnly))
        {
            // More than 128 matching files is treated as a state that cannot be judged, and the
            // scan fails instead of picking one.
            if (++candidateCount > 128)
                throw new IOException("Too many settings publication candidates to establish a safe state.");
            var fileName = Path.GetFileName(candidatePath);
            if (fileName.Length == prefix.Length + MaximumOwnedNameAttempts + suffix.Length &&
                fileName.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) &&
                fileName.EndsWith(suffix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) &&
                Guid.TryParseExact(
                    fileName.AsSpan(prefix.Length, MaximumOwnedNameAttempts),
                    "N",
                    out _))
            {
                return candidatePath;
            }
        }
        return null;
    }

    /// <summary>
    /// Blocks writes and stores the failure with the stage and artifact path. Every later save,
    /// load and recover then returns this same result.
    /// </summary>
    private AppSettingsSaveResult RequirePublicationRecovery(Exception failure, string stage, string? recoveryArtifactPath)
    {
        BlockWrites("settings_publication_recovery_required", failure);
        return _publicationRecoveryFailure = AppSettingsSaveResult.Failed(
            "settings_publication_recovery_required",
            failure,
            stage,
            true,
            recoveryArtifactPath);
    }

    /// <summary>
    /// Requires _gate so the depth counter is not raced. Only depth zero waits synchronously for
    /// the cross-process SharedStateFileLock, so nested calls from migrations and publication reuse
    /// it.
    /// </summary>
    private IDisposable AcquireFileLease()
    {
        if (!Monitor.IsEntered(_gate))
            throw new InvalidOperationException("Settings file ownership requires the store gate.");

        var ownership = _fileLeaseDepth == 0
            ? SharedStateFileLock.AcquireAsync(_settingsPath).AsTask().GetAwaiter().GetResult()
            : null;
        _fileLeaseDepth++;
        return new FileLease(this, ownership);
    }

    /// <summary>
    /// Decrements the depth, and releases the cross-process lock only for the outermost lease, the
    /// one that holds a non-null ownership.
    /// </summary>
    private sealed class FileLease(AppSettingsFileStore store, IAsyncDisposable? ownership) : IDisposable
    {
        public void Dispose()
        {
            store._fileLeaseDepth--;
            ownership?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Mirrors FileLease. The lock-file stream is disposed only by the outermost lease.
    /// </summary>
    private sealed class LegacyMigrationLease(AppSettingsFileStore store, IDisposable? ownership) : IDisposable
    {
        public void Dispose()
        {
            store._legacyMigrationLeaseDepth--;
            ownership?.Dispose();
        }
    }

    /// <summary>
    /// Matches the exact root property name. Unparsable bytes count as absent here, although
    /// LoadCore has already parsed them by this point.
    /// </summary>
    private static bool HasLegacyProjectSyncLinks(byte[] document)
    {
        try
        {
            using var json = JsonDocument.Parse(document);
            return json.RootElement.ValueKind == JsonValueKind.Object &&
                   json.RootElement.TryGetProperty(LegacyProjectSyncLinksProperty, out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Pairs the publication result with the secret ids committed for it, which
    /// ApplyPreparedSecretId copies into the model.
    /// </summary>
    private readonly record struct PreparedDocumentSaveResult(
        AppSettingsSaveResult Result,
        AppSettingsSecretCommitResult SecretIds);

    /// <summary>
    /// Skips merging when there is no baseline or no file yet. For example, baseline {a:1,b:1},
    /// local {a:2,b:1} and current {a:1,b:3} merge to {a:2,b:3}. The station profile is merged as
    /// one unit and may report a conflict.
    /// </summary>
    private AppSettingsSaveResult? MergeWithCurrentDocument(byte[] localDocument, out byte[] mergedDocument)
    {
        mergedDocument = localDocument;
        var baseline = _baselineDocument;
        if (baseline is null || !File.Exists(_settingsPath))
            return null;

        try
        {
            var baselineNode = ParseUtf8JsonNode(baseline);
            var localNode = ParseUtf8JsonNode(localDocument);
            var currentPublished = File.ReadAllBytes(_settingsPath);
            // After a failed migration save, the disk still holds the unsanitized wire format, so
            // it is protected before being merged into.
            var currentDocument = _pendingWireMigration
                ? ProtectSettingsDocument(currentPublished).Document
                : currentPublished;
            var currentNode = ParseUtf8JsonNode(currentDocument);

            if (baselineNode is not JsonObject baselineObject || localNode is not JsonObject localObject || currentNode is not JsonObject currentObject)
                return AppSettingsSaveResult.Failed("settings_merge_root_invalid", new JsonException("Settings merge requires JSON object roots."), null, false);

            if (!TryMergeStationProfile(baselineObject, localObject, currentObject))
                return StationProfileConflict();
            if (_pendingWireMigration)
                RemovePropertyIgnoreCase(currentObject, LegacyProjectSyncLinksProperty);
            ApplyLocalChanges(baselineObject, localObject, currentObject, stationRoot: true);
            mergedDocument = JsonSerializer.SerializeToUtf8Bytes(currentObject, _jsonOptions);
            return null;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or CryptographicException or TimeoutException or InvalidDataException or ArgumentException or FormatException or JsonException or NotSupportedException or InvalidOperationException)
        {
            return AppSettingsSaveResult.Failed("settings_merge_failed", exception, null, false);
        }
    }

    /// <summary>
    /// Strips a UTF-8 byte order mark before parsing. The JSON literal null yields null despite the
    /// suppression, and callers then cast it or test it with as.
    /// </summary>
    private static JsonNode ParseUtf8JsonNode(byte[] document)
    {
        var span = (ReadOnlySpan<byte>)document;
        if (span.StartsWith(Encoding.UTF8.Preamble))
            span = span[Encoding.UTF8.Preamble.Length..];
        return JsonNode.Parse(span)!;
    }

    /// <summary>
    /// Compares names case-sensitively. A property unchanged between baseline and local is skipped,
    /// one removed locally is removed from current, two objects recurse, and anything else, arrays
    /// included, replaces the current value. Properties that exist only in current are left
    /// untouched. Only the root call skips the station properties.
    /// </summary>
    private static void ApplyLocalChanges(JsonObject baseline, JsonObject local, JsonObject current, bool stationRoot = false)
    {
        var propertyNames = new HashSet<string>(baseline.Select(static property => property.Key), StringComparer.Ordinal);
        propertyNames.UnionWith(local.Select(static property => property.Key));

        foreach (var propertyName in propertyNames)
        {
            if (stationRoot && Array.Exists(StationProfileProperties, name => string.Equals(name, propertyName, StringComparison.OrdinalIgnoreCase)))
                continue;
            var baselineHasProperty = baseline.TryGetPropertyValue(propertyName, out var baselineProperty);
            var localHasProperty = local.TryGetPropertyValue(propertyName, out var localProperty);

            if (baselineHasProperty == localHasProperty && JsonNode.DeepEquals(baselineProperty, localProperty))
                continue;

            if (!localHasProperty)
            {
                current.Remove(propertyName);
                continue;
            }

            if (baselineProperty is JsonObject baselineObject &&
                localProperty is JsonObject localObject &&
                current[propertyName] is JsonObject currentObject)
            {
                ApplyLocalChanges(baselineObject, localObject, currentObject);
                continue;
            }

            current[propertyName] = localProperty?.DeepClone();
        }
    }

    /// <summary>
    /// Returns true without touching current when the local station profile is unchanged. When
    /// current still equals either the baseline or the local snapshot, the local snapshot is
    /// written over all nine properties. Otherwise it reports a conflict: baseline display A, local
    /// B and current C fail, while current A becomes B.
    /// </summary>
    private bool TryMergeStationProfile(JsonObject baseline, JsonObject local, JsonObject current)
    {
        static JsonObject SnapshotOf(JsonObject source, JsonObject defaults)
        {
            var snapshot = new JsonObject();
            foreach (var property in StationProfileProperties)
            {
                // Missing properties take their default values, so an absent key and a key holding
                // the default compare equal.
                snapshot[property] = (GetPropertyIgnoreCase(source, property) ?? GetPropertyIgnoreCase(defaults, property))?.DeepClone();
            }
            return snapshot;
        }
        // Serializes a fresh default model on each call to supply those fill-in values.
        var defaults = (JsonObject)JsonSerializer.SerializeToNode(new AppSettings(), _jsonOptions)!;
        var baselineSnapshot = SnapshotOf(baseline, defaults);
        var localSnapshot = SnapshotOf(local, defaults);
        if (JsonNode.DeepEquals(baselineSnapshot, localSnapshot)) return true;
        var currentSnapshot = SnapshotOf(current, defaults);
        if (!JsonNode.DeepEquals(baselineSnapshot, currentSnapshot) &&
            !JsonNode.DeepEquals(localSnapshot, currentSnapshot))
            return false;
        foreach (var property in StationProfileProperties)
        {
            RemovePropertyIgnoreCase(current, property);
            current[property] = localSnapshot[property]?.DeepClone();
        }
        return true;
    }

    /// <summary>
    /// Sets _stationConflict so a later Recover attempts the merge. The failure itself does not
    /// block writes.
    /// </summary>
    private AppSettingsSaveResult StationProfileConflict()
    {
        _stationConflict = true;
        return AppSettingsSaveResult.Failed(
            "settings_station_profile_conflict",
            new InvalidOperationException("Another Studio session changed the station profile. Reload the settings before retrying."),
            null,
            false);
    }

    /// <summary>
    /// A serialization failure leaves the baseline null, and later saves then publish without
    /// merging.
    /// </summary>
    private void CaptureBaseline(AppSettings settings)
    {
        var serializationResult = TrySerialize(settings, out var document);
        _baselineDocument = serializationResult is null ? document : null;
    }

    /// <summary>
    /// Returns the first GUID-named sibling that does not exist, trying up to 32 times. The
    /// CreateNew open in publication is the final guard against a race.
    /// </summary>
    private string CreateOwnedStagingPath()
    {
        for (var attempt = 0; attempt < MaximumOwnedNameAttempts; attempt++)
        {
            var path = Path.Combine(_settingsDirectory, $".{_settingsFileName}.{Guid.NewGuid():N}.tmp");
            if (!File.Exists(path))
                return path;
        }

        throw new IOException("Unable to reserve a unique settings staging path.");
    }

    // Preserve malformed bytes before defaults can be saved over them.
    private AppSettingsLoadResult PreserveCorrupt(
        string preservedDiagnosticCode,
        Exception? parsingFailure = null)
    {
        // Each attempt draws a new token. A move that fails while both files still exist is taken
        // as a name collision and retried. Any other failure, or 32 collisions, ends in
        // PreservationFailed, which blocks writes.
        for (var attempt = 0; attempt < MaximumOwnedNameAttempts; attempt++)
        {
            string recoveryPath;
            try
            {
                recoveryPath = CreateRecoveryPath();
            }
            catch (Exception exception)
                when (exception is ArgumentException or IOException or NotSupportedException)
            {
                return PreservationFailed(exception);
            }

            try
            {
                File.Move(_settingsPath, recoveryPath, overwrite: false);
                // The corrupt bytes are safely moved aside, so saving defaults over the now-absent
                // path is allowed.
                AllowWrites();
                var result = new AppSettingsLoadResult(
                    AppSettingsLoadStatus.CorruptPreserved,
                    new AppSettings(),
                    preservedDiagnosticCode,
                    recoveryPath,
                    parsingFailure);
                CaptureBaseline(result.Settings);
                return result;
            }
            catch (IOException) when (File.Exists(_settingsPath) && File.Exists(recoveryPath))
            {
                // The generated sibling name was claimed very narrowly.
                continue;
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                return PreservationFailed(exception);
            }
        }

        return PreservationFailed(new IOException("Unable to reserve a unique settings recovery path."));
    }

    /// <summary>
    /// Builds "&lt;settings path&gt;.corrupt.&lt;token&gt;" after checking that the token is one
    /// non-blank file-name component.
    /// </summary>
    private string CreateRecoveryPath()
    {
        var suffix = _recoveryTokenFactory();
        if (string.IsNullOrWhiteSpace(suffix) ||
            suffix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            suffix.Contains(Path.DirectorySeparatorChar) ||
            suffix.Contains(Path.AltDirectorySeparatorChar))
        {
            throw new ArgumentException("The recovery token must be a single valid file-name component.");
        }

        return _settingsPath + ".corrupt." + suffix;
    }

    /// <summary>
    /// Best-effort cleanup: a failed delete is ignored here, and DetectPublicationRecovery later
    /// reports the leftover file.
    /// </summary>
    private static void DeleteOwnedStaging(string? stagingPath)
    {
        if (stagingPath is null)
            return;

        try
        {
            File.Delete(stagingPath);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // Publication already reached a definite conclusion.
        }
    }

    private static AppSettingsLoadResult Loaded(AppSettings settings)
        => new(AppSettingsLoadStatus.Loaded, settings, null, null, null);

    private static AppSettingsLoadResult Missing()
        => new(AppSettingsLoadStatus.Missing, new AppSettings(), null, null, null);

    /// <summary>
    /// Unreadable results carry fresh defaults, so callers always receive a usable settings object.
    /// </summary>
    private static AppSettingsLoadResult Unreadable(string diagnosticCode, Exception failure)
        => new(AppSettingsLoadStatus.Unreadable, new AppSettings(), diagnosticCode, null, failure);

    /// <summary>
    /// Blocks writes first, then captures the defaults as the baseline, so a later Recover has
    /// something to merge against.
    /// </summary>
    private AppSettingsLoadResult BlockWritesAndReturnUnreadable(string diagnosticCode, Exception failure)
    {
        BlockWrites(diagnosticCode, failure);
        var result = Unreadable(diagnosticCode, failure);
        CaptureBaseline(result.Settings);
        return result;
    }

    /// <summary>
    /// Reached when the corrupt file could not be moved. The file is still in place, so writes stay
    /// blocked to avoid overwriting it.
    /// </summary>
    private AppSettingsLoadResult PreservationFailed(Exception failure)
    {
        const string diagnosticCode = "settings_json_corrupt_preservation_failed";
        BlockWrites(diagnosticCode, failure);
        var result = new AppSettingsLoadResult(AppSettingsLoadStatus.CorruptPreservationFailed, new AppSettings(), diagnosticCode, null, failure);
        CaptureBaseline(result.Settings);
        return result;
    }

    /// <summary>
    /// Clears both fields together, so GetWriteBlockFailure sees no stale diagnostic.
    /// </summary>
    private void AllowWrites()
    {
        _writeBlockCode = null;
        _writeBlockDiagnostic = null;
    }

    /// <summary>
    /// Stores the code and a text description of the failure for AppSettingsWriteBlockedException.
    /// A null failure is passed to DescribeFailure as is.
    /// </summary>
    private void BlockWrites(string diagnosticCode, Exception? failure)
    {
        _writeBlockCode = diagnosticCode;
        _writeBlockDiagnostic = AppSettingsDiagnostics.DescribeFailure(failure);
    }
}
