using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Services;

internal sealed partial class AppSettingsFileStore
{
    private const int LegacySharedSettingsSanitizedVersion = 1;

    /// <summary>
    /// Publishes the legacy per-user document as the shared settings file when none exists yet; an
    /// existing shared file is never replaced by the older per-user copy.
    /// </summary>
    private void RestoreSharedSettings()
    {
        var legacy = _legacyPerUserSettingsPath!;
        if (File.Exists(_settingsPath) || !File.Exists(legacy))
            return;
        var publication = SaveDocumentCore(File.ReadAllBytes(legacy));
        if (!publication.Succeeded)
            throw new IOException("Shared settings restoration failed.", publication.Failure);
    }

    /// <summary>
    /// Replaces the legacy shared file with its sanitized form through a sibling staging file, so an
    /// interrupted write leaves a ".migration.tmp" artifact that the next load detects.
    /// </summary>
    private void PublishSanitizedLegacySharedSettings(byte[] sanitizedDocument)
    {
        var legacyPath = _legacySharedSettingsPath
            ?? throw new InvalidOperationException("No legacy shared settings path is configured.");
        var root = ParseUtf8JsonNode(sanitizedDocument) as JsonObject
            ?? throw new JsonException("Settings root must be an object.");
        RemovePropertyIgnoreCase(root, "legacySharedSettingsSanitizedVersion");
        root["legacySharedSettingsSanitizedVersion"] = LegacySharedSettingsSanitizedVersion;
        var document = JsonSerializer.SerializeToUtf8Bytes(root, _jsonOptions);

        var directory = Path.GetDirectoryName(legacyPath)!;
        var stagingPath = Path.Combine(directory, $".{Path.GetFileName(legacyPath)}.{Guid.NewGuid():N}.migration.tmp");
        var published = false;
        try
        {
            using (var staging = new FileStream(stagingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                staging.Write(document);
                staging.Flush(flushToDisk: true);
            }
            SharedMachineStateAccess.EnsureFileAccess(legacyPath, stagingPath);
            _replaceSettingsFile(stagingPath, legacyPath, null);
            published = true;
        }
        finally
        {
            if (!published)
                DeleteOwnedStaging(stagingPath);
        }
    }

    /// <summary>
    /// Commits the captured secret to the vault first, then publishes the document carrying the
    /// resulting secret id; a vault failure publishes nothing.
    /// </summary>
    private PreparedDocumentSaveResult SavePreparedDocument(byte[] document, AppSettingsSecretWriteIntent secretIntent)
    {
        lock (_gate)
        {
            var blocked = GetWriteBlockFailure();
            if (blocked is not null)
                return new PreparedDocumentSaveResult(blocked, new AppSettingsSecretCommitResult(null));
            AppSettingsSecretCommitResult secretIds;
            byte[] prepared;
            try
            {
                secretIds = _streamingSecrets!.CommitAppSettingsWriteIntent(secretIntent);
                prepared = ApplyAppSettingsSecretIds(document, secretIds);
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException
                    or InvalidDataException or JsonException or NotSupportedException or InvalidOperationException)
            {
                return new PreparedDocumentSaveResult(
                    AppSettingsSaveResult.Failed("settings_streaming_secret_write_failed", exception, "secretCommit", false),
                    new AppSettingsSecretCommitResult(null));
            }
            return new PreparedDocumentSaveResult(SaveDocumentCore(prepared), secretIds);
        }
    }
}
