/*
 * Runs subtitle generation and soft-subtitle attachment for video files one at a time, through an
 * unbounded channel read by a single background loop. Every request passes through QueueWork.
 * Under a lock, it keys the job by operation and full path, then either reuses or rejects an
 * active job with that key or registers a new WorkItem, writes it to the channel and publishes a
 * snapshot. The loop claims each item once, waits for any dependency, runs the item's action with
 * a token linked to disposal, and completes the item's shared TaskCompletionSource. Disposal
 * completes the channel, cancels the loop and fails items that never started.
 */
using System.Threading.Channels;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Services.Subtitles;

/// <summary>
/// The single in-process owner of subtitle work. File calls reject a second run for the same
/// operation and input; automatic calls coalesce. Recognition and attachment execute one at a
/// time.
/// </summary>
public sealed class SubtitleJobCoordinator : IAsyncDisposable
{
    private readonly AppSettings _appSettings;
    private readonly ISubtitleFileService _subtitleFiles;
    private readonly ISubtitleMuxService _subtitleMux;
    private readonly Channel<WorkItem> _queue;
    /// <summary>
    /// Loop task started by the constructor; DisposeCoreAsync awaits it so that leftover items are
    /// drained before the token source is disposed.
    /// </summary>
    private readonly Task _worker;
    /// <summary>
    /// Set once under _admissionGate, so every DisposeAsync caller awaits the same disposal.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Maps each key to its registered job. The key is removed when the job finishes, fails or
    /// cannot be queued. Access to it and to WorkItem.Started is guarded by _admissionGate.
    /// </summary>
    private readonly Dictionary<string, WorkItem> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _admissionGate = new();
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly IRecordingService? _recordingService;

    /// <summary>Initializes the single-worker queue and subscribes to recording completion.</summary>
    public SubtitleJobCoordinator(
        AppSettings appSettings,
        ISubtitleFileService subtitleFiles,
        ISubtitleMuxService subtitleMux,
        IRecordingService? recordingService = null)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _subtitleFiles = subtitleFiles ?? throw new ArgumentNullException(nameof(subtitleFiles));
        _subtitleMux = subtitleMux ?? throw new ArgumentNullException(nameof(subtitleMux));
        _recordingService = recordingService;
        // One reader matches the single loop, and several writers are allowed because requests can
        // arrive from any thread. Disabling synchronous continuations keeps TryWrite, which is
        // called under the lock, from resuming the reader on the writer's thread.
        _queue = Channel.CreateUnbounded<WorkItem>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
        });
        // Removed again in DisposeCoreAsync so that no automatic job is requested after shutdown
        // starts.
        if (_recordingService is not null)
            _recordingService.RecordingCompleted += OnRecordingCompleted;
        _worker = ProcessQueueAsync();
    }

    /// <summary>
    /// Handler exceptions are swallowed by Publish. Some snapshots are raised while _admissionGate
    /// is held, so handlers should return quickly.
    /// </summary>
    public event Action<SubtitleJobSnapshot>? JobChanged;

    /// <summary>
    /// Executes a user-requested file operation with one fresh settings snapshot. Unlike the
    /// automatic methods, an existing job for the same operation and input is an error because
    /// its file might still be in use.
    /// </summary>
    internal Task<string> RunOwnedFileJobAsync(
        SubtitleJobOperation operation,
        string videoPath,
        string outputDirectory,
        string? subtitlePath,
        CancellationToken cancellationToken)
    {
        // videoPath is validated later, in QueueWork.
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        var settings = CaptureSettings();
        // Both branches pass rejectExisting, so an active job with the same key throws
        // InvalidOperationException. Generation here never triggers an automatic attachment.
        // Without a subtitle path, one is derived beside the video: C:\v\a.mp4 gives C:\v\a.srt.
        return operation switch
        {
            SubtitleJobOperation.GenerateSubtitles =>
                QueueGeneration(
                    videoPath, settings, ExistingSubtitlePolicy.ForceRecognition,
                    cancellationToken, outputDirectory, attachWhenGenerated: false,
                    rejectExisting: true),
            SubtitleJobOperation.AttachSoftSubs =>
                QueueAttachment(videoPath, subtitlePath ?? Path.ChangeExtension(videoPath, ".srt"),
                    settings.Language, dependency: null, cancellationToken, outputDirectory,
                    rejectExisting: true).Completion.Task,
            _ => throw new ArgumentOutOfRangeException(nameof(operation)),
        };
    }

    /// <summary>
    /// Uses the default attachWhenGenerated of true, so a successful generation queues a mux in the
    /// captured language. An active generation for the same video is reused, not rejected.
    /// </summary>
    public Task GenerateSubtitlesAsync(string videoPath, CancellationToken cancellationToken = default)
    {
        var settings = CaptureSettings();
        return QueueGeneration(
            videoPath, settings, ExistingSubtitlePolicy.ForceRecognition, cancellationToken);
    }

    /// <summary>
    /// Attaches the subtitle file beside the video, waiting first for a pending generation of
    /// the same input.
    /// </summary>
    public Task AttachSoftSubsAsync(string videoPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(videoPath);
        var settings = CaptureSettings();
        // The lookup and the registration happen under one lock hold, so a generation found here
        // is still registered when the attachment takes it as its dependency. QueueWork enters the
        // same lock again while it is held.
        lock (_admissionGate)
        {
            var generationKey = CreateKey(videoPath, SubtitleJobOperation.GenerateSubtitles);
            // With no active generation the dependency stays null, and the attachment reads the
            // .srt beside the video directly.
            _active.TryGetValue(generationKey, out var dependency);
            return QueueAttachment(
                videoPath,
                Path.ChangeExtension(videoPath, ".srt"),
                settings.Language,
                dependency?.Completion.Task,
                cancellationToken).Completion.Task;
        }
    }

    /// <summary>
    /// Internal automatic entry point. The captured snapshot preserves the guarantee that this
    /// work cannot be affected by a later settings change for the same recording.
    /// </summary>
    internal Task ProcessAutomaticAsync(
        string videoPath,
        CancellationToken cancellationToken = default)
    {
        var settings = CaptureSettings();
        // Settings are captured before AutoGenerate is checked. When AutoGenerate is off, nothing
        // is queued and a completed task is returned.
        return settings.AutoGenerate
            ? ProcessAutomaticCoreAsync(videoPath, settings, cancellationToken)
            : Task.CompletedTask;
    }

    private async Task ProcessAutomaticCoreAsync(
        string videoPath,
        JobSettings settings,
        CancellationToken cancellationToken)
    {
        await QueueGeneration(
            videoPath, settings, ExistingSubtitlePolicy.ReplaceVerifiedExistingOnly, cancellationToken)
            .ConfigureAwait(false);
    }

    private Task<string> QueueGeneration(
        string videoPath,
        JobSettings settings,
        ExistingSubtitlePolicy existingSubtitlePolicy,
        CancellationToken cancellationToken,
        string? outputDirectory = null,
        bool attachWhenGenerated = true,
        bool rejectExisting = false)
    {
        // If a job with this key is already active, this action and these settings are discarded
        // and the caller receives the existing job's task.
        return QueueWork(
            videoPath,
            SubtitleJobOperation.GenerateSubtitles,
            SubtitleJobState.Queued,
            dependency: null,
            action: async ct =>
            {
                var result = await _subtitleFiles.CreateAsync(
                    new SubtitleFileRequest(videoPath, settings.Language, settings.Model, existingSubtitlePolicy, true)
                    {
                        OutputDirectory = outputDirectory,
                    }, ct).ConfigureAwait(false);
                return result.SrtPath;
            },
            cancellationToken,
            attachWhenGenerated ? settings.Language : null,
            rejectExisting).Completion.Task;
    }

    private WorkItem QueueAttachment(
        string videoPath,
        string subtitlePath,
        string language,
        Task<string>? dependency,
        CancellationToken cancellationToken,
        string? outputDirectory = null,
        bool rejectExisting = false)
    {
        return QueueWork(
            videoPath,
            SubtitleJobOperation.AttachSoftSubs,
            dependency is null ? SubtitleJobState.Queued : SubtitleJobState.Waiting,
            dependency,
            async ct =>
            {
                // With a dependency, subtitlePath is ignored and the dependency's resulting SRT
                // path is muxed. The dependency has already completed by this point because
                // ProcessWorkAsync awaited it.
                var input = dependency is null ? subtitlePath : await dependency.ConfigureAwait(false);
                var result = await _subtitleMux.MuxAsync(
                    new SubtitleMuxRequest(videoPath, input, language) { OutputDirectory = outputDirectory }, null, ct).ConfigureAwait(false);
                return result.OutputPath;
            },
            cancellationToken,
            rejectExisting: rejectExisting);
    }

    private WorkItem QueueWork(
        string videoPath,
        SubtitleJobOperation operation,
        SubtitleJobState initialState,
        Task<string>? dependency,
        Func<CancellationToken, Task<string>> action,
        CancellationToken cancellationToken,
        string? attachmentLanguage = null,
        bool rejectExisting = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(videoPath);
        var key = CreateKey(videoPath, operation);
        lock (_admissionGate)
        {
            if (_active.TryGetValue(key, out var activeWork))
            {
                if (rejectExisting)
                    throw new InvalidOperationException(
                        "An existing subtitle job owns this input and operation.");
                // Duplicate callers share the first item's completion, and their own cancellation
                // token is never used.
                return activeWork;
            }

            // Continuations must never run inline on the worker. Competing callers share this
            // task instead of writing a second instance to the queue.
            var completion = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var work = new WorkItem(
                key, videoPath, operation, dependency, action, completion,
                cancellationToken, attachmentLanguage);
            // Registered before the write so that a concurrent caller finds this item instead of
            // creating a second one.
            _active.Add(key, work);
            // TryWrite fails only after DisposeCoreAsync has completed the writer. Marking the
            // item started keeps the drain from touching it.
            if (!_queue.Writer.TryWrite(work))
            {
                work.Started = true;
                _active.Remove(key);
                Publish(new SubtitleJobSnapshot(
                    videoPath, operation, SubtitleJobState.Failed, null, "Очередь обработки субтитров закрыта."));
                completion.TrySetException(
                    new InvalidOperationException("Очередь обработки субтитров закрыта."));
            }
            else
            {
                Publish(new SubtitleJobSnapshot(videoPath, operation, initialState, null, null));
            }
            return work;
        }
    }

    private async Task ProcessQueueAsync()
    {
        try
        {
            // Ends normally once the completed channel is empty, or throws when disposal cancels
            // the token.
            await foreach (var work in _queue.Reader.ReadAllAsync(_disposeCts.Token).ConfigureAwait(false))
                await ProcessWorkAsync(work).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_disposeCts.IsCancellationRequested)
        {
        }
        finally
        {
            // Items left in the channel after cancellation are failed and canceled. Items already
            // run inline fail TryClaim and are skipped.
            while (_queue.Reader.TryRead(out var pending))
            {
                if (!TryClaim(pending))
                    continue;
                Publish(new SubtitleJobSnapshot(
                    pending.VideoPath, pending.Operation, SubtitleJobState.Failed,
                    null, "Операция отменена."));
                pending.Completion.TrySetCanceled(_disposeCts.Token);
                RemoveActive(pending);
            }
        }
    }

    private async Task ProcessWorkAsync(WorkItem work)
    {
        // An automatic attachment is both written to the channel and run inline, and claiming
        // ensures that it executes only once.
        if (!TryClaim(work))
            return;
        // Stops the job when either the coordinator is disposed or the caller cancels.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            _disposeCts.Token, work.CancellationToken);
        try
        {
            if (work.Dependency is not null)
            {
                try
                {
                    // WaitAsync only stops this wait; it does not cancel the dependency itself. A
                    // canceled dependency surfaces as an OperationCanceledException and is
                    // rethrown unchanged.
                    await work.Dependency.WaitAsync(linkedCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other dependency fault fails the attachment and keeps the original
                    // exception as its inner exception.
                    throw new InvalidOperationException(
                        "Soft-subs не созданы: не удалось подготовить файл субтитров.", ex);
                }
                Publish(new SubtitleJobSnapshot(work.VideoPath, work.Operation, SubtitleJobState.Queued, null, null));
            }

            // Catches a cancellation that arrived during the dependency wait or before this item
            // was dequeued, before Running is published.
            linkedCts.Token.ThrowIfCancellationRequested();
            Publish(new SubtitleJobSnapshot(work.VideoPath, work.Operation, SubtitleJobState.Running, null, null));
            var result = await work.Action(linkedCts.Token).ConfigureAwait(false);
            var language = work.AttachmentLanguage;
            // File completion must not wait for the queued attachment behind other recordings.
            // Like an explicit attachment, automatic mux remains a child of this generation:
            // shutdown cancels both.
            var attachment = language is null
                ? null
                : QueueAttachment(work.VideoPath, result, language, null, work.CancellationToken);
            // The key is removed before the completion is set, so a continuation of the caller can
            // register a new job for the same video.
            RemoveActive(work);
            Publish(new SubtitleJobSnapshot(work.VideoPath, work.Operation, SubtitleJobState.Completed, result, null));
            work.Completion.TrySetResult(result);
            if (attachment is not null)
            {
                // The attachment runs at once on this worker, ahead of other queued recordings,
                // and its copy in the channel is later skipped by TryClaim.
                await ProcessWorkAsync(attachment).ConfigureAwait(false);
                await ObserveAutomaticAsync(attachment.Completion.Task).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            RemoveActive(work);
            Publish(new SubtitleJobSnapshot(
                work.VideoPath, work.Operation, SubtitleJobState.Failed, null, "Операция отменена."));
            work.Completion.TrySetCanceled(linkedCts.Token);
        }
        catch (Exception ex)
        {
            RemoveActive(work);
            Publish(new SubtitleJobSnapshot(work.VideoPath, work.Operation, SubtitleJobState.Failed, null, ex.Message));
            work.Completion.TrySetException(ex);
        }
        finally
        {
            // A repeated call is harmless, and the reference check in RemoveActive keeps it from
            // removing a newer job that reused the key.
            RemoveActive(work);
        }
    }

    /// <summary>
    /// Checks and sets the flag under the lock so that the inline path, the loop and the drain
    /// cannot all start the same item.
    /// </summary>
    private bool TryClaim(WorkItem work)
    {
        lock (_admissionGate)
        {
            if (work.Started)
                return false;
            work.Started = true;
            return true;
        }
    }

    private void RemoveActive(WorkItem work)
    {
        lock (_admissionGate)
        {
            // Only the registered instance is removed. A finished job therefore cannot unregister
            // a later job with the same key.
            if (_active.TryGetValue(work.Key, out var current) && ReferenceEquals(current, work))
                _active.Remove(work.Key);
        }
    }

    private void OnRecordingCompleted(string videoPath)
    {
        if (string.IsNullOrWhiteSpace(videoPath))
            return;
        // Fire-and-forget: faults are swallowed, and outcomes reach listeners only through
        // JobChanged.
        _ = ObserveAutomaticAsync(ProcessAutomaticAsync(videoPath));
    }

    // Swallows faults of fire-and-forget work; cancellation and model failures remain visible
    // via JobChanged.
    private static async Task ObserveAutomaticAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (Exception) { }
    }

    private JobSettings CaptureSettings()
    {
        var settings = _appSettings.SubtitleSettings;
        // The model is resolved at capture time, so a later settings change cannot alter an
        // already queued job.
        return new(settings.Language, settings.ResolveCurrentModel(), settings.AutoGenerateAfterRecording);
    }

    private void Publish(SubtitleJobSnapshot snapshot)
    {
        // Invoke each subscriber separately so a faulty listener does not suppress state
        // publication for the others.
        var invocationList = JobChanged?.GetInvocationList();
        if (invocationList is null)
            return;
        foreach (var invoker in invocationList)
        {
            try { ((Action<SubtitleJobSnapshot>)invoker)(snapshot); }
            catch (Exception) { }
        }
    }

    private static string CreateKey(string videoPath, SubtitleJobOperation operation)
        => $"{operation}:{Path.GetFullPath(videoPath)}";

    public ValueTask DisposeAsync()
    {
        // Start at most one disposal. A later caller observes and awaits the operation that owns
        // cancellation rather than racing CancellationTokenSource.Dispose against CancelAsync.
        lock (_admissionGate)
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        if (_recordingService is not null)
            _recordingService.RecordingCompleted -= OnRecordingCompleted;

        // After this call, new submissions fail in QueueWork instead of entering the channel.
        _queue.Writer.TryComplete();
        try
        {
            // A failed cancel is logged, and the worker is still awaited so that it can drain the
            // channel.
            try { await _disposeCts.CancelAsync().ConfigureAwait(false); }
            catch (Exception ex) { Engine.Diagnostics.DiagnosticsLogger.Error(nameof(SubtitleJobCoordinator), ex); }
            await _worker.ConfigureAwait(false);
        }
        finally
        {
            // Disposed only after the worker has finished, because the worker still reads the
            // token while draining.
            _disposeCts.Dispose();
        }
    }

    private sealed record JobSettings(
        string Language,
        CallaVia.Studio.Engine.Subtitles.Registry.SubtitleModelEntry Model,
        bool AutoGenerate);

    /// <summary>
    /// One queued job. Completion is shared by every caller that requests the same key while the
    /// job is active.
    /// </summary>
    private sealed record WorkItem(
        string Key,
        string VideoPath,
        SubtitleJobOperation Operation,
        Task<string>? Dependency,
        Func<CancellationToken, Task<string>> Action,
        TaskCompletionSource<string> Completion,
        CancellationToken CancellationToken,
        string? AttachmentLanguage)
    {
        /// <summary>
        /// Guarded by _admissionGate; set once, either by TryClaim or by a failed queue write.
        /// </summary>
        internal bool Started;
    }
}
