/*
 * Copies selected slides out of a presentation into a private clipboard payload and pastes or
 * transfers them into another presentation. A copy takes a detached JSON snapshot of each scene
 * and copies its background and element resources into a storage lease owned by a
 * reference-counted holder. It then publishes that holder only if no newer copy, Clear or disposal
 * has changed the publication generation. A paste retains the holder, decodes the scenes and
 * restores them with fresh ids through a resource batch. It then commits one undoable
 * slide-collection change, after rechecking that neither document changed in the meantime. A
 * transfer chains a copy and a paste on a separate service instance, and a move also removes the
 * slides from the source in the same batch.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Collections.Immutable;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>
/// Copies ordered slide snapshots between presentations. Resource transfer copies every referenced
/// payload; import performs a separate restore into the target; publication is one undoable
/// scene-list operation.
/// </summary>
public sealed class SlideClipboardService : ISlideClipboardService, IDisposable
{
    /// <summary>
    /// Pastes reject any payload whose FormatVersion differs from this value, with an
    /// InvalidDataException.
    /// </summary>
    public const int CurrentFormatVersion = 1;
    /// <summary>
    /// Shared by the detached-snapshot round trip, scene payload serialization and paste decoding,
    /// so all three read and write the same JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CallaVia.Studio.Domain.Serialization.ProjectSerializer.CreateCompactJsonOptions();
    private readonly CallaVia.Studio.Domain.Serialization.IElementSerializer _elementSerializer;
    private readonly CallaVia.Studio.Domain.Serialization.IElementFactory _elementFactory;
    private readonly IProjectResourceTransfer _resourceTransfer;
    private readonly IClipboardStorageLeaseFactory _storageLeaseFactory;

    /// <summary>
    /// Ties a payload to the storage lease that holds its copied resources. The count starts at 1
    /// for the clipboard's own reference, and each paste adds one while it reads.
    /// </summary>
    private sealed class PayloadHolder(SlideClipboardPayload payload, IClipboardStorageLease storage)
    {
        private int _referenceCount = 1;
        public SlideClipboardPayload Payload { get; } = payload;
        public IClipboardStorageLease Storage { get; } = storage;
        /// <summary>
        /// Uses a compare-exchange loop rather than a plain increment, so a holder whose count
        /// already reached 0 can never be revived after its storage was disposed.
        /// </summary>
        public void Retain()
        {
            int current;
            do
            {
                current = Volatile.Read(ref _referenceCount);
                if (current == 0)
                {
                    throw new ObjectDisposedException(nameof(PayloadHolder));
                }
            }
            while (Interlocked.CompareExchange(ref _referenceCount, current + 1, current) != current);
        }

        /// <summary>
        /// The storage lease is disposed by whichever caller drops the count to exactly 0. A
        /// negative result means an extra Release and throws instead of disposing twice.
        /// </summary>
        public void Release()
        {
            int remaining = Interlocked.Decrement(ref _referenceCount);
            switch (remaining)
            {
                case 0:
                    Storage.Dispose();
                    break;
                case < 0:
                    throw new InvalidOperationException("Clipboard payload released more than retained.");
            }
        }
    }

    /// <summary>
    /// The published payload, or null when empty. It is read and replaced only under
    /// _clipboardLock, and the replaced holder is released after the lock is left.
    /// </summary>
    private PayloadHolder? _current;

    // The lock protects clipboard handoff between UI code and background operations. It must never wrap
    // awaited resource IO, which acquires storage and document gates and can wait on document work.
    private readonly Lock _clipboardLock = new();

    // A publication generation identifies one complete clipboard operation. Clear, disposal and a newer operation
    // invalidates an older result even if its caller expects it to finish shortly afterward.
    private long _publicationGeneration;
    /// <summary>
    /// An int rather than a bool so it can go through Volatile.Read and Volatile.Write; 0 means
    /// live and 1 means disposed.
    /// </summary>
    private int _isDisposed;

    /// <summary>
    /// Describes the source side of a transfer: the session, storage and generation, and the
    /// content revision seen before copying. The paste rechecks these, and a move (Copy false) also
    /// removes SceneIds from the source.
    /// </summary>
    private sealed record SlideTransferState(
        PresentationDocumentSession Source,
        ProjectStorageContext Storage,
        long Generation,
        long Revision,
        IReadOnlySet<Guid> SceneIds,
        bool Copy);

    public SlideClipboardService(
        CallaVia.Studio.Domain.Serialization.IElementSerializer elementSerializer,
        CallaVia.Studio.Domain.Serialization.IElementFactory elementFactory,
        IProjectResourceTransfer resourceTransfer,
        IClipboardStorageLeaseFactory storageLeaseFactory)
    {
        _elementSerializer = elementSerializer ?? throw new ArgumentNullException(nameof(elementSerializer));
        _elementFactory = elementFactory ?? throw new ArgumentNullException(nameof(elementFactory));
        _resourceTransfer = resourceTransfer ?? throw new ArgumentNullException(nameof(resourceTransfer));
        _storageLeaseFactory = storageLeaseFactory ?? throw new ArgumentNullException(nameof(storageLeaseFactory));
    }

    /// <summary>
    /// The lock gives a consistent read of _current against a concurrent replacement, but the
    /// answer can be stale as soon as it returns.
    /// </summary>
    public bool HasSlides { get { using var _ = _clipboardLock.EnterScope(); return _current?.Payload?.Scenes.Length > 0; } }
    public int SlideCount { get { using var _ = _clipboardLock.EnterScope(); return _current?.Payload.Scenes.Length ?? 0; } }

    /// <summary>
    /// Restores scenes from one storage context into another without touching the clipboard. Call
    /// PrepareAsync exactly once, then Commit to keep the copied resources; disposing without
    /// Commit leaves that outcome to the batch.
    /// </summary>
    internal sealed class PreparedImport(
        SlideClipboardService service,
        ProjectStorageContext source,
        ProjectStorageContext target,
        IProjectResourceTransferBatch resources) : IAsyncDisposable
    {
        private int _preparationStarted;
        private bool _prepared;
        internal IReadOnlyList<Scene> Scenes { get; private set; } = Array.Empty<Scene>();

        internal async Task PrepareAsync(IReadOnlyList<Scene> scenes, CancellationToken cancellationToken)
        {
            // The exchange makes a second call fail even when the first is still running, so two
            // preparations can never fill the same batch.
            if (Interlocked.Exchange(ref _preparationStarted, 1) != 0)
            {
                throw new InvalidOperationException("Import preparation can run only once.");
            }
            var restored = new List<Scene>(scenes.Count);
            foreach (var scene in scenes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each live scene is serialized and made relative to the source base path first,
                // so RestoreSceneAsync sees the same relative form as a clipboard payload.
                var snapshot = ResourcePath.RelativizeLiveScene(scene.ToDto(service._elementSerializer), source.ResourceBasePath);
                restored.Add(await service.RestoreSceneAsync(snapshot, target.ResourceBasePath, resources, cancellationToken));
            }
            Scenes = restored;
            // Set only after every scene was restored, so a cancelled or failed preparation leaves
            // Commit refusing to run.
            _prepared = true;
        }

        internal void Commit()
        {
            if (!_prepared)
            {
                throw new InvalidOperationException("Import preparation did not complete.");
            }
            resources.Commit();
        }

        public ValueTask DisposeAsync() => resources.DisposeAsync();
    }

    /// <summary>
    /// Bumping the generation makes any copy still in flight fail its final handoff, so a Clear is
    /// not undone by an older copy finishing afterwards.
    /// </summary>
    public void Clear()
    {
        PayloadHolder? old;
        using (_clipboardLock.EnterScope())
        {
            _publicationGeneration++;
            old = _current;
            _current = null;
        }
        // Released outside the lock because dropping the last reference disposes storage, which
        // must not run while the clipboard lock is held.
        old?.Release();
    }

    public void Dispose()
    {
        PayloadHolder? old;
        using (_clipboardLock.EnterScope())
        {
            // Repeated Dispose calls return here without bumping the generation again or releasing
            // twice.
            if (_isDisposed != 0)
            {
                return;
            }
            Volatile.Write(ref _isDisposed, 1);
            _publicationGeneration++;
            old = _current;
            _current = null;
        }
        old?.Release();
    }

    public async Task<int> CopySlidesAsync(
        PresentationDocumentSession sourceDocument,
        IReadOnlyCollection<Guid> selectedSceneIds,
        CancellationToken cancellationToken = default)
    {
        // Taken before the argument checks, so even a copy that returns 0 early invalidates older
        // copies still in flight. It also throws ObjectDisposedException once disposed.
        long publicationGeneration = CapturePublicationGeneration();
        ArgumentNullException.ThrowIfNull(sourceDocument);
        ArgumentNullException.ThrowIfNull(selectedSceneIds);
        sourceDocument.StorageContext.ThrowIfClosed();
        cancellationToken.ThrowIfCancellationRequested();
        // A document that is not ready, for example mid-undo or with an open text editor, yields 0
        // copied slides rather than an exception.
        if (!IsReadyForSlidePublication(sourceDocument))
        {
            return 0;
        }
        // Committed edits must be captured in the requested clipboard, not merely queued for a later
        // autosave.
        sourceDocument.UndoServices.Recorder.Flush();
        var sourceStorage = sourceDocument.StorageContext;
        var selectedSet = selectedSceneIds.ToHashSet();
        // Scenes are taken in document order, not selection order, and ids that are not in the
        // project are dropped. If 5 ids are passed and 2 are stale, only 3 scenes are copied and 3
        // is returned.
        var orderedScenes = sourceDocument.Project.Scenes.Where(scene => selectedSet.Contains(scene.Metadata.Id)).ToArray();
        if (orderedScenes.Length == 0)
        {
            return 0;
        }
        // The generation and content version are captured after the flush and compared again
        // before publishing; any edit during the resource copy abandons the copy.
        long sourceGeneration = sourceStorage.Generation;
        long sourceContentVersion = sourceDocument.Project.ContentVersion;

        // Snapshots are detached from the live scenes before any resource is copied.
        var snapshots = orderedScenes
            .Select(sourceScene => (sourceScene.Metadata.Id, Dto: CreateDetachedSnapshot(sourceScene, sourceStorage.ResourceBasePath)))
            .ToArray();
        // Captures the audio bus definitions that the copied elements refer to, so a paste can
        // merge them into the target routing.
        var audioBuses = AudioRoutingTransfer.Capture(sourceDocument.Project.AudioRouting, orderedScenes.SelectMany(scene => scene.Elements));
        var payloadId = Guid.NewGuid();
        // The lease is keyed by the new payload id and owns the staging storage until it is handed
        // to a PayloadHolder.
        var stagingLease = _storageLeaseFactory.Create(payloadId)
            ?? throw new InvalidOperationException("Clipboard storage factory returned a null lease.");
        PayloadHolder? replacement = null;
        IProjectResourceTransferBatch? resourceBatch = null;
        Exception? operationFailure = null;
        try
        {
            stagingLease.Context.ThrowIfClosed();
            // Cancels resource IO when the caller cancels or when either the source storage or the
            // staging storage ends its lifetime.
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                sourceStorage.LifetimeToken,
                stagingLease.Context.LifetimeToken);
            var operationToken = linkedCancellation.Token;

            resourceBatch = _resourceTransfer.BeginBatch(sourceStorage, stagingLease.Context);
            var snapshotsBuilder = ImmutableArray.CreateBuilder<SlideClipboardScenePayload>(snapshots.Length);
            foreach (var (sceneId, dto) in snapshots)
            {
                operationToken.ThrowIfCancellationRequested();
                var copied = await CopySceneResourcesAsync(dto, resourceBatch, operationToken);
                // Backgrounds and element files are serialized as copied relative resources; other element
                // properties continue through normal element serialization.
                snapshotsBuilder.Add(new SlideClipboardScenePayload(
                    sceneId,
                    ImmutableArray.Create<byte>(JsonSerializer.SerializeToUtf8Bytes(copied, JsonOptions))));
            }

            operationToken.ThrowIfCancellationRequested();
            // The storage context is compared by reference and generation, so a document that was
            // reopened or had its storage replaced counts as closed.
            if (sourceStorage.IsClosed
                || !ReferenceEquals(sourceDocument.StorageContext, sourceStorage)
                || sourceStorage.Generation != sourceGeneration)
            {
                throw new OperationCanceledException("The source document closed while slides were being copied.", operationToken);
            }
            if (!CanPublishSlides(sourceDocument, sourceStorage, sourceGeneration, sourceContentVersion))
            {
                return 0;
            }
            // Resources are committed before the holder is built, so a published payload always
            // points at committed staging files.
            resourceBatch.Commit();
            replacement = new PayloadHolder(
                new SlideClipboardPayload(CurrentFormatVersion, payloadId, snapshotsBuilder.MoveToImmutable(), Array.AsReadOnly(audioBuses))
                {
                    SourceDocumentSessionId = sourceDocument.SessionId,
                },
                stagingLease);
            // From here the holder owns the lease; clearing the local stops the finally block from
            // disposing it a second time.
            stagingLease = null;
            // The handoff is rejected if a newer copy, Clear or disposal changed the generation.
            var replaced = replacement;
            // On failure, replacement is still set, so the finally block releases it and the count
            // falls from 1 to 0, disposing the staging storage.
            if (!TryReplacePayload(replaced, publicationGeneration))
            {
                // Only a completed operation may leave the clipboard empty. A cancelled publication must not erase an
                // older payload that the user still expects Paste to offer.
                return 0;
            }
            // The clipboard holds the sole owner reference after replacement. Do not dispose
            // the locally owned object here and then retain or read that released holder.
            replacement = null;
            // The count of scenes actually copied, which TransferSlidesAsync compares with the
            // number of requested ids.
            return orderedScenes.Length;
        }
        catch (Exception exception)
        {
            operationFailure = exception;
            throw;
        }
        finally
        {
            // Disposal may wait for storage-epoch work; clipboard handoff must already be unlocked.
            await CompleteClipboardOperationAsync(operationFailure, resourceBatch, replacement, stagingLease);
        }
    }

    /// <summary>
    /// A menu paste places the slides after the anchor scene and has no source document to update.
    /// </summary>
    public Task<IReadOnlyList<Scene>> PasteSlidesAsync(
        PresentationDocumentSession targetDocument,
        Guid insertionAnchorId,
        CancellationToken cancellationToken = default)
        => PasteSlidesCoreAsync(targetDocument, insertionAnchorId, beforeAnchor: false, transfer: null, cancellationToken: cancellationToken);

    private async Task<IReadOnlyList<Scene>> PasteSlidesCoreAsync(
        PresentationDocumentSession targetDocument,
        Guid insertionAnchorId,
        bool beforeAnchor,
        SlideTransferState? transfer,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(targetDocument);
        // An empty anchor is a caller error and throws, while an anchor that is no longer in the
        // project just yields an empty result further down.
        if (insertionAnchorId == Guid.Empty)
        {
            throw new ArgumentException("Insertion anchor id must not be empty.", nameof(insertionAnchorId));
        }
        targetDocument.StorageContext.ThrowIfClosed();
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsReadyForSlidePublication(targetDocument))
        {
            return Array.Empty<Scene>();
        }
        var targetStorage = targetDocument.StorageContext;
        // The holder is retained under the lock, so a concurrent Clear or copy cannot dispose its
        // storage while this paste reads from it.
        var snapshot = RetainCurrentPayload();
        if (snapshot is null)
        {
            return Array.Empty<Scene>();
        }
        IProjectResourceTransferBatch? resourceBatch = null;
        Exception? operationFailure = null;
        try
        {
            if (snapshot.Payload.FormatVersion != CurrentFormatVersion)
            {
                throw new InvalidDataException($"Unsupported slide clipboard format {snapshot.Payload.FormatVersion}.");
            }

            // Every scene is decoded and validated before any resource IO, so a malformed or
            // rejected payload fails without a partial copy.
            var decodedScenes = new List<SceneDto>(snapshot.Payload.Scenes.Length);
            foreach (var scenePayload in snapshot.Payload.Scenes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var decoded = DeserializeScene(scenePayload);
                // The flag tells the validator whether the payload came from this same document
                // session.
                SceneManagementService.ValidatePresenterCopyOrigin(
                    decoded,
                    snapshot.Payload.SourceDocumentSessionId == targetDocument.SessionId);
                decodedScenes.Add(decoded);
            }

            targetDocument.UndoServices.Recorder.Flush();
            // The revision is read after the flush, so edits committed just before the paste do
            // not look like concurrent changes later.
            long targetRevision = targetDocument.Project.ContentVersion;
            AudioRoutingTransfer.Merge(targetDocument.Project.AudioRouting, snapshot.Payload.AudioBuses);
            long targetGeneration = targetStorage.Generation;
            // Checked before any resource is copied, so a deleted anchor costs no IO.
            if (FindSceneIndex(targetDocument.Project, insertionAnchorId) < 0)
            {
                return Array.Empty<Scene>();
            }

            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, targetStorage.LifetimeToken, snapshot.Storage.Context.LifetimeToken);
            var operationToken = linkedCancellation.Token;
            resourceBatch = _resourceTransfer.BeginBatch(snapshot.Storage.Context, targetStorage);
            var stagedScenes = new List<Scene>(snapshot.Payload.Scenes.Length);
            foreach (var sourceDto in decodedScenes)
            {
                operationToken.ThrowIfCancellationRequested();
                stagedScenes.Add(await RestoreSceneAsync(sourceDto, targetStorage.ResourceBasePath, resourceBatch, operationToken));
            }
            operationToken.ThrowIfCancellationRequested();
            // A payload with zero scenes ends here with no command or undo entry created.
            if (stagedScenes.Count == 0)
            {
                return Array.Empty<Scene>();
            }
            // Restoring resources is awaited, so both documents and the anchor are checked again
            // before anything is published.
            if (!CanPublishSlides(targetDocument, targetStorage, targetGeneration, targetRevision)
                || (transfer is not null
                    && !CanPublishSlides(transfer.Source, transfer.Storage, transfer.Generation, transfer.Revision))
                || FindSceneIndex(targetDocument.Project, insertionAnchorId) < 0)
            {
                return Array.Empty<Scene>();
            }
            PublishPreparedSlides(
                targetDocument, targetStorage, targetGeneration, targetRevision, insertionAnchorId, beforeAnchor,
                stagedScenes, snapshot.Payload.AudioBuses, resourceBatch, transfer, operationToken);
            // The returned scenes are the freshly created instances with new ids, not the
            // clipboard snapshots.
            return stagedScenes.ToArray();
        }
        catch (Exception exception)
        {
            operationFailure = exception;
            throw;
        }
        finally
        {
            // No resource, stream, storage lease or clipboard reference survives this attempt.
            await CompleteClipboardOperationAsync(operationFailure, resourceBatch, snapshot, null);
        }
    }

    /// <summary>
    /// Copies or moves slides between two different open documents through a private clipboard,
    /// leaving the shared clipboard untouched. insertionIndex may equal the target scene count,
    /// which means append.
    /// </summary>
    public async Task<IReadOnlyList<Scene>> TransferSlidesAsync(
        PresentationDocumentSession source,
        PresentationDocumentSession target,
        IReadOnlyCollection<Guid> sceneIds,
        int insertionIndex,
        bool copy,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(sceneIds);
        var selectedIds = sceneIds.ToHashSet();
        if (ReferenceEquals(source, target))
        {
            throw new ArgumentException("Transfer requires different documents.");
        }
        if (insertionIndex < 0 || insertionIndex > target.Project.Scenes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(insertionIndex));
        }
        if (!IsReadyForSlidePublication(source) || !IsReadyForSlidePublication(target))
        {
            return Array.Empty<Scene>();
        }
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, source.StorageContext.LifetimeToken, target.StorageContext.LifetimeToken);
        // A separate instance with the same dependencies gets its own payload and generation, so
        // this transfer can neither overwrite nor be cancelled by user copy and paste.
        var transfer = new SlideClipboardService(
            _elementSerializer,
            _elementFactory,
            _resourceTransfer,
            _storageLeaseFactory);
        Exception? operationFailure = null;
        try
        {
            // Both recorders are flushed before the versions are read, so the revisions used by
            // the publication checks include pending edits.
            source.UndoServices.Recorder.Flush();
            target.UndoServices.Recorder.Flush();
            long sourceVersion = source.Project.ContentVersion;
            long targetVersion = target.Project.ContentVersion;
            var sourceStorage = source.StorageContext;
            var targetStorage = target.StorageContext;
            long sourceGeneration = sourceStorage.Generation;
            long targetGeneration = targetStorage.Generation;
            var targetScenesBeforeTransfer = target.Project.Scenes.ToArray();
            // The insertion point is stored as a neighbouring scene, so a target with no scenes
            // has no anchor and yields an empty result.
            if (targetScenesBeforeTransfer.Length == 0)
            {
                return Array.Empty<Scene>();
            }
            // With 3 target scenes, index 1 gives "before scene 1", while index 3 gives "after
            // scene 2", the last scene.
            bool beforeAnchor = insertionIndex < targetScenesBeforeTransfer.Length;
            // Store the neighbor rather than the target index so unrelated concurrent edits before the deferred
            // publication gate cannot shift the requested insertion position.
            Guid anchor = beforeAnchor
                ? targetScenesBeforeTransfer[insertionIndex].Metadata.Id
                : targetScenesBeforeTransfer[^1].Metadata.Id;
            // Fewer copied scenes than requested ids means some ids were missing from the source
            // or the copy was abandoned, and the whole transfer is dropped.
            if (await transfer.CopySlidesAsync(source, selectedIds, cancellationToken: cancellation.Token) != selectedIds.Count)
            {
                return Array.Empty<Scene>();
            }
            // The transfer uses its own clipboard instance, so the shared clipboard that Paste replays is left untouched.
            if (!CanPublishSlides(target, targetStorage, targetGeneration, targetVersion))
            {
                return Array.Empty<Scene>();
            }
            // The transfer state lets the paste recheck the source and, for a move, remove the
            // copied scenes in the same publication.
            return await transfer.PasteSlidesCoreAsync(
                target, anchor, beforeAnchor,
                new SlideTransferState(source, sourceStorage, sourceGeneration, sourceVersion, selectedIds, copy),
                cancellation.Token);
        }
        catch (Exception exception)
        {
            operationFailure = exception;
            throw;
        }
        finally
        {
            try
            {
                // Disposing the private instance releases its payload and the staging storage. A
                // dispose failure with no earlier failure propagates as it is.
                transfer.Dispose();
            }
            catch (Exception disposeFailure) when (operationFailure is not null)
            {
                throw new AggregateException(
                    "Slide transfer and clipboard cleanup failed.",
                    operationFailure,
                    disposeFailure);
            }
        }
    }

    /// <summary>
    /// The batch is opened immediately and is disposed through the returned PreparedImport.
    /// </summary>
    internal PreparedImport BeginImport(ProjectStorageContext source, ProjectStorageContext target)
        => new(this, source, target, _resourceTransfer.BeginBatch(source, target));

    /// <summary>
    /// The JSON round trip yields a SceneDto that shares no objects with the live scene, so later
    /// edits to the document cannot change the snapshot.
    /// </summary>
    private SceneDto CreateDetachedSnapshot(Scene scene, string? sourceResourceBasePath)
    {
        var dto = scene.ToDto(_elementSerializer);
        return JsonSerializer.Deserialize<SceneDto>(JsonSerializer.SerializeToUtf8Bytes(
            ResourcePath.RelativizeLiveScene(dto, sourceResourceBasePath), JsonOptions), JsonOptions)
            ?? throw new JsonException("Scene snapshot deserialized to null.");
    }

    /// <summary>
    /// Each element goes through the batch, which returns an element pointing at the copied
    /// resource. An empty background resource is kept as it is, without a copy.
    /// </summary>
    private async Task<SceneDto> CopySceneResourcesAsync(SceneDto source, IProjectResourceTransferBatch resourceBatch, CancellationToken cancellationToken)
    {
        var background = source.BackgroundResource;
        if (background is not null && !background.IsEmpty)
        {
            background = await resourceBatch.CopyBackgroundAsync(background, null, cancellationToken);
        }
        var elements = new List<SceneElementDto>(source.Elements.Count);
        foreach (var element in source.Elements)
        {
            cancellationToken.ThrowIfCancellationRequested();
            elements.Add(await resourceBatch.CopyElementAsync(element, null, cancellationToken));
        }
        // Source metadata is never mutated.
        return source with { BackgroundResource = background, Elements = elements };
    }

    /// <summary>
    /// Builds a live Scene from a snapshot with a new scene id and new element ids, copying each
    /// resource into the target through the batch.
    /// </summary>
    private async Task<Scene> RestoreSceneAsync(SceneDto source, string targetResourceBasePath, IProjectResourceTransferBatch resourceBatch, CancellationToken cancellationToken)
    {
        // Copy the background resource before assigning a new Scene identity.
        var background = source.BackgroundResource;
        if (background is not null && !background.IsEmpty)
        {
            background = await resourceBatch.CopyBackgroundAsync(background, null, cancellationToken);
        }
        var metadata = new SceneMetadata
        {
            Id = Guid.NewGuid(),
            Title = source.Title,
            Size = ReadSceneSize(source),
            BackgroundResource = background,
            BackgroundColor = string.IsNullOrWhiteSpace(source.BackgroundColor) ? null : ColorRgba.FromHex(source.BackgroundColor),
            TeleprompterText = source.TeleprompterText ?? string.Empty,
            Transition = source.Transition,
        };
        var target = new Scene(metadata);
        // Maps source element ids to the new ids so animations and scene data can be rewritten to
        // point at the copies.
        var elementIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var ambiguousSourceIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sourceElement in source.Elements)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The id is replaced after the copy, so the factory and the opaque store both see the
            // new id, never the source id.
            var element = await resourceBatch.CopyElementAsync(sourceElement, null, cancellationToken)
                with
            { Id = Guid.NewGuid().ToString("N") };
            var runtimeElement = _elementFactory.CreateElement(element, metadata.Size);
            if (runtimeElement is null)
            {
                // A type known to the registry must be constructible. Every other clipboard payload is
                // preserved as opaque data from a newer or unavailable extension.
                if (ElementTypeRegistry.Instance.IsRegistered(element.Type))
                {
                    throw new InvalidOperationException(
                        $"Не удалось восстановить элемент типа '{element.Type}' при вставке слайда.");
                }

                target.AddPreservedOpaqueElement(element);
                // A second element with the same source id marks that id as ambiguous, and only
                // the last mapping is kept in elementIdMap.
                if (elementIdMap.ContainsKey(sourceElement.Id))
                {
                    ambiguousSourceIds.Add(sourceElement.Id);
                }
                elementIdMap[sourceElement.Id] = element.Id;

                continue;
            }

            runtimeElement.RestoreCopiedSerializationData(element);
            // Runs after the copied serialization data is restored, so the element's relative
            // resource paths resolve against the target project.
            Project.ApplyResourceBasePath(runtimeElement, targetResourceBasePath);
            target.AddElement(runtimeElement);
            if (elementIdMap.ContainsKey(sourceElement.Id))
            {
                ambiguousSourceIds.Add(sourceElement.Id);
            }
            elementIdMap[sourceElement.Id] = runtimeElement.Id;
        }
        // Animations are remapped only after every element exists, so a reference to any element
        // in the scene can be resolved.
        ImportAnimations(target, source.Animations ?? [], elementIdMap, ambiguousSourceIds);
        metadata.Speaker = source.Speaker;
        target.RestoreCopiedSerializationData(source, elementIdMap);
        return target;
    }

    private static void ImportAnimations(
        Scene target,
        IReadOnlyList<AnimationEntryDto> sourceAnimations,
        IReadOnlyDictionary<string, string> elementIdMap,
        IReadOnlySet<string> ambiguousSourceIds)
    {
        // An empty list skips the remapping and canonicalization entirely.
        if (sourceAnimations.Count == 0)
        {
            return;
        }

        // The ambiguous set is passed along so the remapping can deal with source ids that were
        // mapped more than once.
        var remapped = AnimationSerialization.RemapEntryIdentities(
            sourceAnimations,
            elementIdMap,
            ambiguousSourceIds);
        target.ImportAnimations(
            ElementTransferService.CanonicalizeAnimations(remapped));
    }

    // Each copy captures a new generation; a later copy, Clear or disposal makes its publication fail.
    private long CapturePublicationGeneration()
    {
        // The increment and the disposal check happen under the same lock as TryReplacePayload, so
        // a generation taken here cannot be raced by a Clear.
        using var _ = _clipboardLock.EnterScope();
        ObjectDisposedException.ThrowIf(_isDisposed != 0, this);
        return ++_publicationGeneration;
    }

    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(Volatile.Read(ref _isDisposed) != 0, this);

    /// <summary>
    /// Runs every cleanup step even when an earlier one throws. When all of them succeed, the
    /// operation's own exception, if any, is rethrown unchanged by the caller.
    /// </summary>
    private static async ValueTask CompleteClipboardOperationAsync(
        Exception? operationFailure,
        IProjectResourceTransferBatch? resources,
        PayloadHolder? payload,
        IClipboardStorageLease? storage)
    {
        List<Exception>? cleanupFailures = null;

        // Cancel/dispose active resource streams before releasing their epochs.
        try
        {
            if (resources is not null)
            {
                await resources.DisposeAsync();
            }
        }
        catch (Exception exception)
        {
            (cleanupFailures ??= []).Add(exception);
        }

        try
        {
            payload?.Release();
        }
        catch (Exception exception)
        {
            (cleanupFailures ??= []).Add(exception);
        }

        try
        {
            storage?.Dispose();
        }
        catch (Exception exception)
        {
            (cleanupFailures ??= []).Add(exception);
        }
        if (cleanupFailures is not null)
        {
            if (operationFailure is not null)
            {
                // The operation failure comes first, so the aggregate shows the primary cause
                // ahead of the cleanup errors.
                cleanupFailures.Insert(0, operationFailure);
            }
            throw new AggregateException("Clipboard operation cleanup failed.", cleanupFailures);
        }
    }

    /// <summary>
    /// A document is ready only when open, not closing, with no text editor open. Unless
    /// ownsPublication is set, it also needs no undo command executing and no slide publication in
    /// progress.
    /// </summary>
    private static bool IsReadyForSlidePublication(PresentationDocumentSession document, bool ownsPublication = false)
        => document is { State: PresentationDocumentState.Ready, IsClosing: false }
            && !document.StorageContext.IsClosed
            && document.TextEditing.Active is not { IsClosed: false }
            && (ownsPublication
                || (!document.UndoServices.Manager.IsExecuting
                    && !document.Project.IsPublishingSlides));

    /// <summary>
    /// Adds to readiness that the same storage instance, the same generation and the same content
    /// revision are still current; any intervening edit bumps the revision and fails this check.
    /// </summary>
    private static bool CanPublishSlides(
        PresentationDocumentSession document,
        ProjectStorageContext storage,
        long generation,
        long revision,
        bool ownsPublication = false)
        => IsReadyForSlidePublication(document, ownsPublication)
            && ReferenceEquals(document.StorageContext, storage)
            && storage.Generation == generation
            && document.Project.ContentVersion == revision;

    /// <summary>
    /// Builds the new scene lists, wraps them in undoable commands for the target and, on a move,
    /// the source, and applies both in one batch.
    /// </summary>
    private static void PublishPreparedSlides(
        PresentationDocumentSession target,
        ProjectStorageContext targetStorage,
        long targetGeneration,
        long targetRevision,
        Guid anchor,
        bool beforeAnchor,
        IReadOnlyList<Scene> additions,
        IReadOnlyList<AudioBusDefinition> buses,
        IProjectResourceTransferBatch resources,
        SlideTransferState? transfer,
        CancellationToken cancellationToken)
    {
        var targetScenes = target.Project.Scenes.ToArray();
        var updatedTargetScenes = targetScenes.ToList();
        // The anchor is looked up again in the current list, because scenes may have changed since
        // the caller checked it.
        int anchorIndex = Array.FindIndex(targetScenes, scene => scene.Metadata.Id == anchor);
        if (anchorIndex < 0)
        {
            throw new OperationCanceledException("Paste anchor disappeared.", cancellationToken);
        }
        // With anchor index 2 and beforeAnchor false, the additions start at index 3, right after
        // the anchor.
        updatedTargetScenes.InsertRange(beforeAnchor ? anchorIndex : anchorIndex + 1, additions);
        var updatedRouting = AudioRoutingTransfer.Merge(target.Project.AudioRouting, buses);
        // The kind chooses the localized undo label: a menu paste, a copying transfer or a moving
        // transfer.
        var kind = transfer is null ? "SlideMenuPaste" : transfer.Copy ? "SlideMenuCopy" : "SlideTransferMove";
        var targetCommand = new SlideCollectionChangeCommand(
            target.Project, targetScenes, updatedTargetScenes, target.Project.CurrentScene, target.Project.AudioRouting,
            LocalizationManager.Instance.Get(kind), additions[^1], target.SlideSelection,
            afterRouting: updatedRouting);

        SlideCollectionChangeCommand? sourceCommand = null;
        Scene[]? updatedSourceScenes = null;
        Scene? sourceSelection = null;
        if (transfer is not null && !transfer.Copy)
        {
            var source = transfer.Source;
            var sourceScenes = source.Project.Scenes.ToArray();
            updatedSourceScenes = sourceScenes.Where(scene => !transfer.SceneIds.Contains(scene.Metadata.Id)).ToArray();
            // A move that takes every source slide leaves one blank scene the size of the source's
            // first scene, so the source never ends up empty.
            if (updatedSourceScenes.Length == 0)
            {
                updatedSourceScenes =
                [
                    new Scene(new SceneMetadata { Size = sourceScenes[0].Metadata.Size }),
                ];
            }
            // The current scene stays selected if it survives the move; otherwise its old index is
            // clamped. With 4 scenes, current index 3, and scenes 2 and 3 moved, 2 remain and
            // Clamp(3, 0, 1) selects index 1.
            sourceSelection = updatedSourceScenes.FirstOrDefault(scene => ReferenceEquals(scene, source.Project.CurrentScene))
                ?? updatedSourceScenes[Math.Clamp(source.Project.CurrentSceneIndex, 0, updatedSourceScenes.Length - 1)];
            sourceCommand = new SlideCollectionChangeCommand(
                source.Project, sourceScenes, updatedSourceScenes, source.Project.CurrentScene,
                source.Project.AudioRouting, LocalizationManager.Instance.Get(kind), sourceSelection, source.SlideSelection);
        }

        // Prepared histories are committed only after the batch succeeds, so a cancelled
        // publication records no undo entry in either document.
        CommandHistoryPublication? history = sourceCommand is null
            ? CommandHistoryPublication.Prepare((target.UndoServices.Manager, targetCommand))
            : CommandHistoryPublication.Prepare((target.UndoServices.Manager, targetCommand), (transfer!.Source.UndoServices.Manager, sourceCommand));
        try
        {
            // ownsPublication skips the busy checks that this publication itself triggers. The
            // source only gets that exemption on a move, since a copy never modifies it.
            void PublishGuard(bool externalChanges)
            {
                cancellationToken.ThrowIfCancellationRequested();
                history.EnsureValid();
                if (externalChanges || !CanPublishSlides(target, targetStorage, targetGeneration, targetRevision, ownsPublication: true)
                    || (transfer is not null && !CanPublishSlides(transfer.Source, transfer.Storage, transfer.Generation, transfer.Revision, ownsPublication: !transfer.Copy)))
                {
                    throw new OperationCanceledException("The document changed before slide publication committed.", cancellationToken);
                }
            }

            PublishGuard(false);
            var replacements = new List<ProjectSlideReplacement>
            {
                new(target.Project, updatedTargetScenes, additions[^1].Metadata.Id, updatedRouting, PublishGuard),
            };
            if (sourceCommand is not null)
            {
                replacements.Add(new ProjectSlideReplacement(transfer!.Source.Project, updatedSourceScenes!, sourceSelection!.Metadata.Id, transfer.Source.Project.AudioRouting, PublishGuard));
            }
            // Resources are committed inside the batch callback after a final guard, so copied
            // files are kept only when the slide replacement goes ahead.
            Project.ReplaceSlidesBatch(replacements, () =>
            {
                PublishGuard(false);
                resources.Commit();
            });
            // Both commands are marked as already applied before their history entries are
            // committed.
            targetCommand.CompleteInitialPublication();
            sourceCommand?.CompleteInitialPublication();
            history.Commit();
        }
        finally
        {
            history?.Dispose();
        }
    }

    /// <summary>
    /// A missing width or height falls back to 1920 by 1080 as a pair, never one default mixed with
    /// a read value.
    /// </summary>
    private static CallaVia.Studio.Domain.Size2D ReadSceneSize(SceneDto scene)
    {
        // All values remain culture independent; invalid scalar kinds are rejected rather than being
        // substituted for default dimensions.
        const double defaultWidth = 1920;
        const double defaultHeight = 1080;
        if (!scene.Properties.TryGetValue("width", out var width)
            || !scene.Properties.TryGetValue("height", out var height))
        {
            return new CallaVia.Studio.Domain.Size2D(defaultWidth, defaultHeight);
        }

        return new CallaVia.Studio.Domain.Size2D(ReadDouble(width), ReadDouble(height));
    }

    private static double ReadDouble(object value)
    {
        if (value is JsonElement element && element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out double raw))
        {
            return raw;
        }
        return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static SceneDto DeserializeScene(SlideClipboardScenePayload scenePayload)
    {
        // A JSON null literal yields null from the serializer, which is turned into a
        // JsonException here.
        return JsonSerializer.Deserialize<SceneDto>(scenePayload.SceneJson.AsSpan(), JsonOptions)
            ?? throw new JsonException("Clipboard scene deserialized to null.");
    }

    /// <summary>
    /// Returns the position of the first scene with the id, or -1 when there is none.
    /// </summary>
    private static int FindSceneIndex(Project project, Guid sceneId)
    {
        for (int i = 0; i < project.Scenes.Count; i++)
        {
            if (project.Scenes[i].Metadata.Id == sceneId)
            {
                return i;
            }
        }
        return -1;
    }

    private bool TryReplacePayload(PayloadHolder replacement, long publicationGeneration)
    {
        PayloadHolder? old;
        using (_clipboardLock.EnterScope())
        {
            // Fails when the service was disposed or any newer copy, Clear or Dispose has moved
            // the generation past the captured value.
            if (_isDisposed != 0 || _publicationGeneration != publicationGeneration)
            {
                return false;
            }
            old = _current;
            _current = replacement;
        }
        // The old holder is released only after the lock is left, because a final release disposes
        // its storage.
        old?.Release();
        return true;
    }

    private PayloadHolder? RetainCurrentPayload()
    {
        using (_clipboardLock.EnterScope())
        {
            // Retain throws ObjectDisposedException if the count already reached 0. A non-null
            // result carries one reference that the caller must release.
            _current?.Retain();
            return _current;
        }
    }
}
