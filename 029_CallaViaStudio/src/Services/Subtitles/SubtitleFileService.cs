/*
 * Turns a video's speech transcript into an SRT file, placed next to the video or in a chosen
 * folder, plus a metadata sidecar that ties the SRT to this source and its content hash.
 * CreateAsync validates the request and, under the verified-only policy, refuses to overwrite an
 * existing SRT the store does not confirm as owned and current. It then transcribes, writes a
 * uniquely named staging file and reparses it. Before publishing, it checks that the video, SRT
 * and sidecar are unchanged since the start. It then publishes the SRT and the sidecar in that
 * order, keeping a rollback copy of each displaced file and undoing both on failure.
 */
using System.Text;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Services.Dubbing;

namespace CallaVia.Studio.Services.Subtitles;

public sealed class SubtitleFileService : ISubtitleFileService
{
    /// <summary>
    /// Used both to write and to reread the staging file, so the SRT has no byte-order mark and the
    /// reparse sees the same text.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    /// <summary>
    /// Snapshot of a file, compared by record value equality, so a change in any of the four fields
    /// counts as a change. A missing file is always (false, 0, 0, empty).
    /// </summary>
    private sealed record SubtitleFileState(
        bool Exists,
        long Length,
        long LastWriteTimeUtcTicks,
        string Sha256);

    /// <summary>
    /// Existed false means publishing only moved a new file into place and BackupPath was never
    /// created, so rollback deletes the target instead of restoring it.
    /// </summary>
    private sealed record SubtitleRollbackBackup(bool Existed, string BackupPath);

    private readonly IVideoTranscriptService _transcriptService;
    private readonly SubtitleArtifactMetadataStore _metadataStore;

    public SubtitleFileService(
        IVideoTranscriptService transcriptService,
        SubtitleArtifactMetadataStore? metadataStore = null)
    {
        _transcriptService = transcriptService ?? throw new ArgumentNullException(nameof(transcriptService));
        // When no store is supplied, each service gets its own default instance.
        _metadataStore = metadataStore ?? new SubtitleArtifactMetadataStore();
    }

    public async Task<SubtitleFileResult> CreateAsync(
        SubtitleFileRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateSource(request.VideoPath);

        // A relative or missing output folder is rejected before any transcription work starts.
        if (request.OutputDirectory is not null &&
            (!Path.IsPathFullyQualified(request.OutputDirectory) ||
             !Directory.Exists(request.OutputDirectory)))
            throw new ArgumentException("The subtitle output directory must be an existing absolute directory.", nameof(request));

        var sourceIdentity = SubtitleArtifactMetadataStore.CaptureSource(request.VideoPath);
        // Example: video C:\v\talk.mp4 with no OutputDirectory gives C:\v\talk.srt, and with
        // OutputDirectory D:\out it gives D:\out\talk.srt.
        var srtPath = request.OutputDirectory is null
            ? Path.ChangeExtension(request.VideoPath, ".srt")
            : Path.Combine(
                Path.GetFullPath(request.OutputDirectory),
                Path.GetFileNameWithoutExtension(request.VideoPath) + ".srt");
        var metadataPath = SubtitleArtifactMetadataStore.GetMetadataPath(srtPath);

        // A verified sidecar proves that the existing SRT was produced by
        // CallaVia for this source generation. Hand-made files and stale
        // sidecars fail here before any speech recognition work starts.
        var initialSrt = await CaptureFileStateAsync(srtPath, cancellationToken).ConfigureAwait(false);
        var initialMetadata = await CaptureFileStateAsync(metadataPath, cancellationToken).ConfigureAwait(false);
        // The exception is thrown only when all three hold: the policy is
        // ReplaceVerifiedExistingOnly, the SRT exists, and the store does not report it as owned
        // and current. With any other policy, or with no SRT yet, this check passes.
        var mustReplaceVerifiedSubtitle =
            request.ExistingSubtitlePolicy == ExistingSubtitlePolicy.ReplaceVerifiedExistingOnly
            && File.Exists(srtPath)
            && !await _metadataStore.IsOwnedAndCurrentAsync(
                request.VideoPath,
                srtPath,
                cancellationToken).ConfigureAwait(false);
        if (mustReplaceVerifiedSubtitle)
            throw new InvalidOperationException(
                $"Файл «{Path.GetFileName(srtPath)}» уже существует и не подтверждён как созданный CallaVia для этой версии записи. Используйте «Пересоздать субтитры» для явной замены.");

        var transcript = await _transcriptService.GetTranscriptAsync(
            new VideoTranscriptRequest(
                request.VideoPath,
                request.LanguageHint,
                request.Model,
                request.ExistingSubtitlePolicy,
                request.RequireLocalModels),
            cancellationToken).ConfigureAwait(false);

        // An empty transcript stops here, so an SRT with no cues is never written.
        if (transcript.Segments.Count == 0)
            throw new InvalidOperationException("В аудиодорожке не обнаружена речь.");

        // The staging file sits in the same folder as the target, so the later Move or Replace
        // stays within one directory.
        var stagingPath = CreateStagingPath(srtPath);
        SubtitleMetadataStaging? metadataStaging = null;
        try
        {
            var content = BuildSrt(transcript.Segments);
            await WriteStagingAsync(stagingPath, content, cancellationToken).ConfigureAwait(false);
            // The file is reparsed from disk and its cue count must equal the segment count, so a
            // BuildSrt or write error is caught before anything is published.
            ValidateStaging(stagingPath, transcript.Segments.Count);
            // This is the first of two source checks after transcription; the second comes after
            // the sidecar staging is created, just before publishing.
            var transcribedSourceIdentity = SubtitleArtifactMetadataStore.CaptureSource(request.VideoPath);
            if (!SubtitleArtifactMetadataStore.SameSource(sourceIdentity, transcribedSourceIdentity))
                throw new IOException("Исходная видеозапись изменилась во время распознавания; субтитры не опубликованы.");

            // Hash the immutable staging file, not the final destination.
            // This proves exactly which bytes are being promoted and avoids
            // reparsing a file that another user-mode process could replace.
            var contentSha256 = await SubtitleArtifactMetadataStore.ComputeHashAsync(
                stagingPath,
                cancellationToken).ConfigureAwait(false);
            metadataStaging = await _metadataStore.CreateStagingAsync(
                srtPath,
                sourceIdentity,
                contentSha256,
                request.Model.Id,
                request.LanguageHint,
                cancellationToken).ConfigureAwait(false);

            // The crucial linearization point: if the caller cancelled or
            // either file changed externally while ASR was running, promote
            // nothing and remove the staging metadata in the finally block.
            cancellationToken.ThrowIfCancellationRequested();
            EnsureSourceUnchanged(request.VideoPath, sourceIdentity);
            await EnsureFileStateUnchangedAsync(srtPath, initialSrt, cancellationToken).ConfigureAwait(false);
            await EnsureFileStateUnchangedAsync(metadataPath, initialMetadata, cancellationToken).ConfigureAwait(false);

            // Publish the only user-visible artifact and its internal
            // marker as a transaction. .NET on Windows cannot atomically
            // replace multiple files, therefore each target is revalidated
            // and captured immediately before replacement. A replace error
            // restores the previous bytes; a metadata failure also restores
            // the previous SRT that was just published.
            await PublishPairTransactionallyAsync(
                stagingPath,
                srtPath,
                initialSrt,
                metadataStaging,
                initialMetadata).ConfigureAwait(false);

            return new SubtitleFileResult(srtPath, transcript.Segments.Count, transcript.Source);
        }
        finally
        {
            // Runs on success too. After a successful publish the staging files have already been
            // moved away, and the existence check makes the deletes no-ops.
            DeleteOwnedStaging(stagingPath);
            if (metadataStaging is not null)
                DeleteOwnedStaging(metadataStaging.StagingPath);
        }
    }

    /// <summary>
    /// Hashes the file before reading its length and time; Refresh makes those two values come from
    /// after the hash rather than from the FileInfo created at the start.
    /// </summary>
    private static async Task<SubtitleFileState> CaptureFileStateAsync(
        string path,
        CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return new SubtitleFileState(false, 0, 0, string.Empty);
        var sha256 = await SubtitleArtifactMetadataStore.ComputeHashAsync(
            path,
            cancellationToken).ConfigureAwait(false);
        info.Refresh();
        return new SubtitleFileState(true, info.Length, info.LastWriteTimeUtc.Ticks, sha256);
    }

    private static async Task EnsureFileStateUnchangedAsync(
        string path,
        SubtitleFileState expected,
        CancellationToken cancellationToken)
    {
        // The staging contents are only published while the target matches the snapshot taken
        // before transcription, including the case where the target was absent then and must still
        // be absent.
        if (await CaptureFileStateAsync(path, cancellationToken).ConfigureAwait(false) != expected)
            throw new IOException(
                $"Файл «{Path.GetFileName(path)}» изменился во время распознавания; новый результат не опубликован.");
    }

    /// <summary>
    /// Returns normally when the store's SameSource reports the current capture equal to the one
    /// taken at the start, and throws otherwise.
    /// </summary>
    private static void EnsureSourceUnchanged(string videoPath, SubtitleSourceIdentity expected)
    {
        var actual = SubtitleArtifactMetadataStore.CaptureSource(videoPath);
        if (!SubtitleArtifactMetadataStore.SameSource(expected, actual))
            throw new IOException("Исходная видеозапись изменилась во время распознавания; субтитры не опубликованы.");
    }

    private async Task PublishPairTransactionallyAsync(
        string srtStagingPath,
        string srtPath,
        SubtitleFileState expectedSrt,
        SubtitleMetadataStaging metadataStaging,
        SubtitleFileState expectedMetadata)
    {
        SubtitleRollbackBackup? srtBackup = null;
        SubtitleRollbackBackup? metadataBackup = null;
        // These two flags decide in the finally block whether the backups can be deleted. They
        // stay false when the rollback itself failed.
        var commitCompleted = false;
        var rollbackCompleted = false;
        try
        {
            // Preserve a successful public-before-metadata publication order,
            // but keep each old external version recoverable until the pair is
            // complete.
            _metadataStore.BeforeSrtPublish(srtPath);
            // If this call throws, srtBackup stays null and the outer rollback skips the SRT,
            // because PublishWithVerifiedBackupAsync handles its own restore when its backup check
            // fails.
            srtBackup = await PublishWithVerifiedBackupAsync(srtStagingPath, srtPath, expectedSrt)
                .ConfigureAwait(false);
            _metadataStore.BeforePublishStaging(metadataStaging);
            metadataBackup = await PublishWithVerifiedBackupAsync(
                    metadataStaging.StagingPath,
                    metadataStaging.TargetPath,
                    expectedMetadata)
                .ConfigureAwait(false);
            commitCompleted = true;
        }
        catch (Exception publishError)
        {
            var rollbackErrors = new List<Exception>();
            // Rollback runs in the reverse order of publishing, sidecar first, then SRT. Each
            // failure is collected so that one error does not stop the other restore.
            TryRestoreRollbackBackup(metadataStaging.TargetPath, metadataBackup, rollbackErrors);
            TryRestoreRollbackBackup(srtPath, srtBackup, rollbackErrors);
            rollbackCompleted = rollbackErrors.Count == 0;
            // Only an incomplete rollback replaces the original exception. It names the backup
            // paths that remain on disk and wraps the publish error together with every rollback
            // error.
            if (!rollbackCompleted)
            {
                var preservedBackups = string.Join(", ", new[]
                {
                    srtBackup?.BackupPath,
                    metadataBackup?.BackupPath,
                }.Where(path => !string.IsNullOrWhiteSpace(path)));
                throw new IOException(
                    "Не удалось опубликовать SRT и полностью восстановить предыдущие файлы. " +
                    "Резервные копии сохранены: " + preservedBackups,
                    new AggregateException(new[] { publishError }.Concat(rollbackErrors)));
            }

            // A full rollback rethrows the original publish error unchanged, with its stack trace.
            throw;
        }
        finally
        {
            // Retain both backups after an incomplete rollback so the user and
            // the renderer cannot lose the known previous subtitle version.
            if (commitCompleted || rollbackCompleted)
            {
                DeleteRollbackBackup(srtBackup);
                DeleteRollbackBackup(metadataBackup);
            }
        }
    }

    /// <summary>
    /// Example: target talk.srt gets backup path talk.srt.&lt;32 hex digits&gt;.rollback. The name
    /// is computed even when no backup is made.
    /// </summary>
    private static async Task<SubtitleRollbackBackup> PublishWithVerifiedBackupAsync(
        string stagingPath,
        string targetPath,
        SubtitleFileState expectedTarget)
    {
        var backupPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".rollback";
        // If the target did not exist at capture time, the staging file is moved into place. Move
        // fails if a file has appeared there since.
        if (!expectedTarget.Exists)
        {
            File.Move(stagingPath, targetPath);
            return new SubtitleRollbackBackup(false, backupPath);
        }

        // Replace puts the staging bytes at the target and moves the previous target to backupPath
        // in one call.
        File.Replace(stagingPath, targetPath, backupPath);
        // The target was revalidated immediately before this operation, but the
        // three API steps are still not atomic. Verify the preserved backup and
        // restore it if a writer won the narrow remaining interval.
        if (await CaptureFileStateAsync(backupPath, CancellationToken.None).ConfigureAwait(false) != expectedTarget)
        {
            var changed = new SubtitleRollbackBackup(true, backupPath);
            var restoreErrors = new List<Exception>();
            TryRestoreRollbackBackup(targetPath, changed, restoreErrors);
            if (restoreErrors.Count > 0)
                throw new IOException(
                    $"Файл «{Path.GetFileName(targetPath)}» изменился непосредственно перед публикацией, а автоматическое восстановление не удалось. Резервная копия сохранена: {backupPath}",
                    new AggregateException(restoreErrors));
            throw new IOException(
                $"Файл «{Path.GetFileName(targetPath)}» изменился непосредственно перед публикацией; внешний вариант восстановлен.");
        }

        return new SubtitleRollbackBackup(true, backupPath);
    }

    /// <summary>
    /// Restores one target from its backup. Errors go into the list instead of propagating; a null
    /// backup means that step never published.
    /// </summary>
    private static void TryRestoreRollbackBackup(
        string targetPath,
        SubtitleRollbackBackup? backup,
        ICollection<Exception> errors)
    {
        if (backup is null) return;
        try
        {
            if (!backup.Existed)
            {
                if (File.Exists(targetPath)) File.Delete(targetPath);
                return;
            }

            if (!File.Exists(backup.BackupPath)) throw new FileNotFoundException(
                "Файл отката не найден.", backup.BackupPath);
            // Replace needs an existing destination, so Move covers the case where the target was
            // deleted in the meantime.
            if (File.Exists(targetPath))
                File.Replace(backup.BackupPath, targetPath, null);
            else
                File.Move(backup.BackupPath, targetPath);
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
    }

    private static void DeleteRollbackBackup(SubtitleRollbackBackup? backup)
    {
        if (backup is not null) DeleteOwnedStaging(backup.BackupPath);
    }

    private static void ValidateSource(string videoPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(videoPath);
        if (!File.Exists(videoPath))
            throw new FileNotFoundException("Видеофайл не найден.", videoPath);
    }

    /// <summary>
    /// Example: C:\v\talk.srt gives C:\v\talk.&lt;32 hex digits&gt;.part.srt. The GUID keeps
    /// concurrent runs from sharing a staging file.
    /// </summary>
    private static string CreateStagingPath(string srtPath)
    {
        var directory = Path.GetDirectoryName(srtPath)
                        ?? throw new InvalidOperationException("Не удалось определить папку файла субтитров.");
        var fileName = Path.GetFileNameWithoutExtension(srtPath);
        return Path.Combine(
            directory,
            $"{fileName}.{Guid.NewGuid():N}.part.srt");
    }

    /// <summary>
    /// Segments are appended in list order, so cue numbering follows the transcript's order.
    /// </summary>
    private static string BuildSrt(IReadOnlyList<Domain.Subtitles.SubtitleSegment> segments)
    {
        var accumulator = new SrtAccumulator();
        foreach (var segment in segments)
        {
            var item = segment;
            accumulator.Append(in item);
        }

        return accumulator.ToSrtString();
    }

    private static async Task WriteStagingAsync(
        string stagingPath,
        string content,
        CancellationToken cancellationToken)
    {
        // CreateNew fails if the path already exists, and FileShare.None blocks other handles
        // while writing. WriteThrough plus the final disk flush push the bytes out before hashing
        // and publishing.
        await using var stream = new FileStream(
            stagingPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            16 * 1024,
            FileOptions.Asynchronous | FileOptions.WriteThrough);
        // leaveOpen lets the explicit stream flush below run after the writer has flushed, and the
        // writer is disposed before the stream.
        await using var writer = new StreamWriter(stream, Utf8WithoutBom, leaveOpen: true);
        await writer.WriteAsync(content.AsMemory(), cancellationToken).ConfigureAwait(false);
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    private static void ValidateStaging(string stagingPath, int expectedCueCount)
    {
        var cues = DubSrtParser.Parse(File.ReadAllText(stagingPath, Utf8WithoutBom));
        if (cues.Count != expectedCueCount)
            throw new InvalidDataException(
                $"Проверка SRT не пройдена: ожидалось {expectedCueCount} реплик, прочитано {cues.Count}.");
    }

    /// <summary>
    /// Used for staging, sidecar staging and rollback files. A missing path is skipped, so it can
    /// run in finally blocks regardless of how far publishing got.
    /// </summary>
    private static void DeleteOwnedStaging(string stagingPath)
    {
        try
        {
            if (File.Exists(stagingPath)) File.Delete(stagingPath);
        }
        catch (Exception)
        {
            // Never mask the primary success/failure with a temporary-file
            // cleanup failure. The unique name makes retry/manual cleanup safe.
        }
    }
}
