/*
 * Moves streaming endpoint and stream key material out of app settings and project output graphs
 * into a vault, and restores it when they are loaded. The Hydrate methods run on load: inline
 * material is written to the vault and the object keeps only the returned id, while a bare id is
 * resolved back into URL and key or flagged as unavailable. On save, app settings go through a
 * captured intent that is committed with PersistMaterial before the id is applied back, and
 * ProtectSnapshot strips project RTMP nodes down to an id and a persistence endpoint. Vault writes
 * go through PutIfAbsent with generated GUID ids on retry, and read failures of known kinds are
 * logged and treated as unavailable rather than thrown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

/// <summary>
/// FullEndpoint is the complete URL as held in memory, not the reduced form that ProtectSnapshot
/// writes to the project.
/// </summary>
internal sealed record StreamingSecretMaterial(string FullEndpoint, string StreamKey);

/// <summary>
/// Migrated is true when at least one RTMP node had inline material written to the vault.
/// </summary>
internal readonly record struct ProjectSecretHydrationResult(
    ProjectDto Snapshot,
    bool Migrated);

/// <summary>
/// PreferredSecretId is tried first; null or empty makes PersistMaterial generate a new id.
/// </summary>
internal sealed record StreamingSecretWriteIntent(
    string? PreferredSecretId,
    StreamingSecretMaterial Material);

internal sealed record AppSettingsSecretWriteIntent(StreamingSecretWriteIntent Streaming);

/// <summary>
/// The id under which the material was stored, which can differ from the preferred one.
/// </summary>
internal readonly record struct AppSettingsSecretCommitResult(string? StreamingSecretId);

internal sealed class StreamingSecretPersistence : IProjectSnapshotProtector
{
    /// <summary>
    /// Upper bound on ids tried by PersistMaterial before it throws IOException; every attempt
    /// after the first rejected one uses a fresh GUID.
    /// </summary>
    private const int MaximumSecretIdAttempts = 32;
    private readonly IStreamingSecretVault _vault;

    /// <summary>
    /// Process-wide instance over the default vault; the internal constructor accepts any other
    /// IStreamingSecretVault.
    /// </summary>
    internal static StreamingSecretPersistence Shared { get; } = new(new StreamingSecretVault());

    internal StreamingSecretPersistence(IStreamingSecretVault vault)
    {
        _vault = vault ?? throw new ArgumentNullException(nameof(vault));
    }

    /// <summary>
    /// Legacy wire fields are consumed first. Inline material, or a legacy inline secret, is then
    /// written to the vault and the settings keep the id; otherwise an existing id is resolved into
    /// URL and key. Returns true when legacy data was consumed or material was moved to the vault.
    /// </summary>
    internal bool HydrateAppSettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var migrated = settings.ConsumeLegacyStreamingSettingsWire();
        var streaming = settings.Streaming;
        if (streaming.HasLegacyInlineSecret ||
            HasMaterial(streaming.RtmpUrl, streaming.StreamKey))
        {
            var material = new StreamingSecretMaterial(streaming.RtmpUrl, streaming.StreamKey);
            // The existing id is passed as preferred so it is kept when the vault reports Written
            // or Current; otherwise a new id replaces it.
            streaming.StreamingSecretId = PersistMaterial(streaming.StreamingSecretId, material);
            streaming.MarkInlineSecretMigrated();
            migrated = true;
        }
        else if (!string.IsNullOrEmpty(streaming.StreamingSecretId))
        {
            if (TryReadReferencedSecret(streaming.StreamingSecretId, out var material) &&
                HasMaterial(material.FullEndpoint, material.StreamKey))
            {
                streaming.HydrateSecret(material.FullEndpoint, material.StreamKey);
            }
            else
            {
                // The id stays in place and is only flagged, so an unreadable vault entry does not
                // lose its reference.
                streaming.MarkSecretReferenceUnavailable();
            }
        }

        return migrated;
    }

    /// <summary>
    /// Writes the settings' streaming material to the vault; nothing happens when capture finds no
    /// material. The committed id is applied together with the endpoint and key that were captured,
    /// not whatever the settings hold at that moment.
    /// </summary>
    internal void PrepareAppSettingsForSave(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var intent = CaptureAppSettingsWriteIntent(settings);
        if (intent is null)
        {
            return;
        }

        var commit = CommitAppSettingsWriteIntent(intent);
        if (commit.StreamingSecretId is not null)
        {
            settings.Streaming.TryApplyPersistedSecretId(
                commit.StreamingSecretId,
                intent.Streaming.Material.FullEndpoint,
                intent.Streaming.Material.StreamKey);
        }
    }

    /// <summary>
    /// Captures one immutable copy of the secret reference and material which will
    /// be saved as a unit, or null when there is nothing to save.
    /// </summary>
    internal AppSettingsSecretWriteIntent? CaptureAppSettingsWriteIntent(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var streaming = settings.Streaming;
        StreamingSecretWriteIntent? streamingIntent = null;
        // Nothing is captured while the reference is unresolved, even when the fields hold
        // material.
        if (!streaming.HasUnresolvedSecretReference &&
            HasMaterial(streaming.RtmpUrl, streaming.StreamKey))
        {
            streamingIntent = new StreamingSecretWriteIntent(
                streaming.StreamingSecretId,
                new StreamingSecretMaterial(streaming.RtmpUrl, streaming.StreamKey));
        }

        return streamingIntent is { } ? new AppSettingsSecretWriteIntent(streamingIntent) : null;
    }

    /// <summary>
    /// Persists a captured intent to the vault.
    /// </summary>
    internal AppSettingsSecretCommitResult CommitAppSettingsWriteIntent(
        AppSettingsSecretWriteIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);

        return new AppSettingsSecretCommitResult(CommitWriteIntent(intent.Streaming));
    }

    /// <summary>
    /// Returns the id used; throws IOException once every allowed attempt has been rejected.
    /// </summary>
    internal string CommitWriteIntent(StreamingSecretWriteIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        return PersistMaterial(intent.PreferredSecretId, intent.Material);
    }

    /// <summary>
    /// Returns a copy in which every RTMP node has an empty stream key, a URL reduced by
    /// GetPersistenceEndpoint and the vault id of its material. Nodes without Rtmp pass through,
    /// and a missing or empty graph returns the input itself.
    /// </summary>
    public ProjectDto ProtectSnapshot(ProjectDto snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var graph = snapshot.OutputGraph;
        if (graph?.Nodes is not { Count: > 0 } nodes)
        {
            return snapshot;
        }

        var protectedNodes = new List<Domain.Output.OutputNodeDto>(nodes.Count);
        foreach (var node in nodes)
        {
            if (node.Rtmp is not { } rtmp)
            {
                protectedNodes.Add(node);
                continue;
            }

            var secretId = rtmp.StreamingSecretId;
            // With an unresolved reference the fields are not written to the vault, but the node
            // is still stripped below and keeps its existing id.
            if (HasMaterial(rtmp.Url, rtmp.StreamKey) && !rtmp.HasUnresolvedSecretReference)
            {
                var material = new StreamingSecretMaterial(rtmp.Url, rtmp.StreamKey);
                secretId = PersistMaterial(secretId, material);
            }

            // The with expressions build new records, so the caller's snapshot and nodes stay
            // unchanged.
            protectedNodes.Add(node with
            {
                Rtmp = rtmp with
                {
                    Url = Domain.Output.StreamingEndpointPersistencePolicy.GetPersistenceEndpoint(
                        rtmp.Url),
                    StreamKey = string.Empty,
                    StreamingSecretId = secretId
                }
            });
        }

        return snapshot with { OutputGraph = graph with { Nodes = protectedNodes } };
    }

    /// <summary>
    /// Rehydrates a loaded wire snapshot without mutating its immutable nodes. The
    /// returned flag is true when inline material was moved into the vault.
    /// </summary>
    internal ProjectSecretHydrationResult HydrateProjectSnapshot(ProjectDto snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var graph = snapshot.OutputGraph;
        if (graph?.Nodes is not { Count: > 0 } nodes)
        {
            return new ProjectSecretHydrationResult(snapshot, false);
        }

        var migrated = false;
        var hydratedNodes = new List<Domain.Output.OutputNodeDto>(nodes.Count);
        foreach (var node in nodes)
        {
            if (node.Rtmp is not { } rtmp)
            {
                hydratedNodes.Add(node);
                continue;
            }

            var result = rtmp;
            // Inline material takes precedence over an id: it is stored (reusing the id when
            // accepted) and the node keeps its loaded Url and StreamKey with the new id.
            if (HasMaterial(rtmp.Url, rtmp.StreamKey))
            {
                var material = new StreamingSecretMaterial(rtmp.Url, rtmp.StreamKey);
                var secretId = PersistMaterial(rtmp.StreamingSecretId, material);
                migrated = true;
                result = rtmp with
                {
                    StreamingSecretId = secretId,
                    HasUnresolvedSecretReference = false
                };
            }
            else if (!string.IsNullOrEmpty(rtmp.StreamingSecretId))
            {
                if (TryReadReferencedSecret(rtmp.StreamingSecretId, out var material) &&
                    HasMaterial(material.FullEndpoint, material.StreamKey))
                {
                    result = rtmp with
                    {
                        Url = material.FullEndpoint,
                        StreamKey = material.StreamKey,
                        HasUnresolvedSecretReference = false
                    };
                }
                else
                {
                    // Url stays as loaded and the key is emptied; the flag records that the vault
                    // could not supply usable material.
                    result = rtmp with
                    {
                        StreamKey = string.Empty,
                        HasUnresolvedSecretReference = true
                    };
                }
            }

            hydratedNodes.Add(node with { Rtmp = result });
        }

        return new ProjectSecretHydrationResult(
            snapshot with { OutputGraph = graph with { Nodes = hydratedNodes } },
            migrated);
    }

    /// <summary>
    /// Applies the same rules as HydrateProjectSnapshot to the live domain project, mutating each
    /// RtmpOutputConfig in place; nodes with any other config type are skipped.
    /// </summary>
    internal bool HydrateProject(Domain.Project.Project project)
    {
        ArgumentNullException.ThrowIfNull(project);

        var migrated = false;
        foreach (var node in project.OutputGraph.Nodes)
        {
            if (node.Config is not Domain.Output.RtmpOutputConfig rtmp)
            {
                continue;
            }

            if (HasMaterial(rtmp.Url, rtmp.StreamKey))
            {
                var material = new StreamingSecretMaterial(rtmp.Url, rtmp.StreamKey);
                var secretId = PersistMaterial(rtmp.StreamingSecretId, material);
                rtmp.StreamingSecretId = secretId;
                migrated = true;
            }
            else if (!string.IsNullOrEmpty(rtmp.StreamingSecretId))
            {
                if (TryReadReferencedSecret(rtmp.StreamingSecretId, out var material) &&
                    HasMaterial(material.FullEndpoint, material.StreamKey))
                {
                    rtmp.HydrateSecretReference(
                        rtmp.StreamingSecretId,
                        material.FullEndpoint,
                        material.StreamKey);
                }
                else
                {
                    rtmp.MarkSecretReferenceUnavailable();
                }
            }
        }

        return migrated;
    }

    /// <summary>
    /// Material exists when the key is non-empty or the persistence policy finds sensitive data in
    /// the endpoint; a plain endpoint without a key counts as nothing to store.
    /// </summary>
    private static bool HasMaterial(string? endpoint, string? streamKey)
    {
        return !string.IsNullOrEmpty(streamKey) ||
               Domain.Output.StreamingEndpointPersistencePolicy.ContainsSensitiveData(endpoint);
    }

    /// <summary>
    /// Tries the given id first, then fresh GUIDs in "N" form. Written or Current ends the loop
    /// with that id; any other result clears it so the next pass generates one, e.g. a rejected
    /// preferred id is followed by a new GUID on the second attempt.
    /// </summary>
    private string PersistMaterial(string? secretId, StreamingSecretMaterial material)
    {
        ArgumentNullException.ThrowIfNull(material);

        var allocatedSecretId = secretId;
        for (var attempt = 0; attempt < MaximumSecretIdAttempts; attempt++)
        {
            if (string.IsNullOrEmpty(allocatedSecretId))
            {
                allocatedSecretId = Guid.NewGuid().ToString("N");
            }
            // A caller-supplied id that is not a canonical GUID throws InvalidDataException here
            // before the vault is called.
            ValidateSecretId(allocatedSecretId);

            var result = _vault.PutIfAbsent(allocatedSecretId, material);
            if (result is StreamingSecretVaultWriteResult.Written or StreamingSecretVaultWriteResult.Current)
            {
                return allocatedSecretId;
            }

            allocatedSecretId = string.Empty;
        }

        throw new IOException("Unable to allocate an immutable streaming secret identifier.");
    }

    private bool TryRead(
        string? secretId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out StreamingSecretMaterial? material)
    {
        ValidateSecretId(secretId);
        return _vault.TryRead(secretId, out material);
    }

    private bool TryReadReferencedSecret(
        string? secretId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out StreamingSecretMaterial? material)
    {
        // An unreadable secret must not prevent opening a project or remove its reference.
        try
        {
            // Only the listed exception types are logged and turned into false, including
            // InvalidDataException from a malformed id; any other exception propagates to the
            // caller.
            return TryRead(secretId, out material);
        }
        catch (Exception error) when (error is
            System.Security.Cryptography.CryptographicException or
            UnauthorizedAccessException or
            IOException or
            InvalidDataException or
            JsonException or
            TimeoutException or
            NotSupportedException)
        {
            DiagnosticsLogger.Warn(
                nameof(StreamingSecretPersistence),
                "Referenced streaming secret unavailable; preserving its reference without blocking the document.\n" +
                    AppSettingsDiagnostics.DescribeFailure(error));
            material = null;
            return false;
        }
    }

    /// <summary>
    /// Accepts only 32 hexadecimal digits without hyphens or braces; null, empty or any other
    /// format throws.
    /// </summary>
    private static void ValidateSecretId(string? secretId)
    {
        if (!Guid.TryParseExact(secretId, "N", out _))
        {
            throw new InvalidDataException("Streaming secret id is not a canonical opaque identifier.");
        }
    }
}
