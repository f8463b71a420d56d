/*
 * Holds one published clipboard payload for copied scene elements and turns copy, cut and paste
 * requests into transfers of elements and their resources between project storage contexts. Copy
 * and cut capture the selection and copy its resources into a fresh clipboard storage lease. They
 * write the serialized JSON through the caller's callback, then publish it as the current payload.
 * Paste reads text back and inserts a text or browser element for non-package text; otherwise it
 * restores the package, staging resources from the retained payload's storage when the JSON
 * matches exactly. A lock guards the shared state, semaphores order the operations, and a
 * reference count keeps payload storage alive until every user has released it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services;

/// <summary>
/// Disposal is deferred while operations are running: the last operation to exit performs the
/// teardown instead of the caller of Dispose.
/// </summary>
public sealed class ElementClipboardSession : IDisposable
{
    /// <summary>
    /// Guards the payload, the paste cascade, the operation count and the dispose request; it is
    /// held only for short in-memory steps and never across an await.
    /// </summary>
    private readonly Lock _clipboardLock = new();
    /// <summary>
    /// Orders copies against each other only, so a copy can overlap a cut or paste, which use the
    /// other gate.
    /// </summary>
    private readonly SemaphoreSlim _copyGate = new(1, 1);
    /// <summary>
    /// Shared by cut and paste, so a paste never runs while a cut is between publishing and
    /// removing, and cascade offsets are computed one paste at a time.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    private readonly ElementTransferService _transfer;
    private readonly IProjectResourceTransfer _resourceTransfer;
    private readonly IClipboardStorageLeaseFactory _storageLeaseFactory;
    /// <summary>
    /// Random per instance and reported in snapshots, so equal generations from two different
    /// sessions can still be told apart.
    /// </summary>
    private readonly string _publicationEpoch = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The session owns one reference to this holder; pastes borrow extra references through
    /// RetainCurrentPayload.
    /// </summary>
    private PayloadHolder? _currentPayload;
    private string? _lastPastedJson;
    /// <summary>
    /// Counts how many times in a row the same JSON was pasted; it drives the paste offset.
    /// </summary>
    private int _pasteSequence;
    private int _activeOperationCount;
    private int _disposeRequested;
    private int _isDisposed;
    /// <summary>
    /// Rises by one on each successful publication in TryReplacePayload.
    /// </summary>
    private long _publicationGeneration;

    public ElementClipboardSession(
        ElementTransferService transfer,
        IProjectResourceTransfer resourceTransfer,
        IClipboardStorageLeaseFactory storageLeaseFactory)
    {
        _transfer = transfer ?? throw new ArgumentNullException(nameof(transfer));
        _resourceTransfer = resourceTransfer ?? throw new ArgumentNullException(nameof(resourceTransfer));
        _storageLeaseFactory = storageLeaseFactory ?? throw new ArgumentNullException(nameof(storageLeaseFactory));
    }

    /// <summary>
    /// All values are read under the lock, so the count, the payload flag and the generation
    /// describe the same moment.
    /// </summary>
    internal ElementClipboardPublicationSnapshot CapturePublicationState()
    {
        using Lock.Scope scope = _clipboardLock.EnterScope();
        return new ElementClipboardPublicationSnapshot(
            _publicationEpoch,
            _publicationGeneration,
            _activeOperationCount,
            _currentPayload is not null,
            Volatile.Read(ref _isDisposed) != 0);
    }

    public async Task<bool> CopyAsync(Project sourceProject, ProjectStorageContext sourceContext, Scene sourceScene,
        IReadOnlyCollection<SceneElement> selected, Func<string, Task> writeTextAsync)
    {
        return await CopyAsync(sourceProject, sourceContext, sourceScene, selected, writeTextAsync, CancellationToken.None);
    }

    public async Task<bool> CopyAsync(
        Project sourceProject,
        ProjectStorageContext sourceContext,
        Scene sourceScene,
        IReadOnlyCollection<SceneElement> selected,
        Func<string, Task> writeTextAsync,
        CancellationToken cancellationToken)
    {
        // Checked before the operation is counted and again after the gate wait, because Dispose
        // can arrive while waiting.
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(sourceContext);
        ArgumentNullException.ThrowIfNull(sourceScene);
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(writeTextAsync);
        using IDisposable operation = EnterOperation();
        await _copyGate.WaitAsync(cancellationToken);
        try
        {
            ThrowIfDisposed();
            sourceContext.ThrowIfClosed();
            ElementTransferPackage package = _transfer.Capture(
                sourceProject.AudioRouting,
                sourceScene,
                selected,
                sourceContext.ResourceBasePath);
            // An empty capture leaves the published payload and the cascade untouched.
            if (package.Items.Count == 0)
            {
                return false;
            }

            // Resources are copied into new storage before any text is written, so published
            // clipboard text refers to storage that already exists.
            PayloadHolder? replacement = await CreatePayloadAsync(sourceContext, package, cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // If Dispose ran during the copy, the finally releases the unpublished holder and
                // its storage is disposed.
                if (Volatile.Read(ref _isDisposed) != 0)
                {
                    return false;
                }

                // Clipboard text is written before publication; if publication then fails, paste
                // finds no payload with equal JSON for that text.
                await writeTextAsync(replacement.ClipboardJson);
                if (!TryReplacePayload(replacement))
                {
                    return false;
                }

                // Clearing the local hands ownership to the session, so the finally does not
                // release the published holder.
                replacement = null;
                // New content restarts the cascade, so the next paste is offset by 24 again.
                ResetPasteCascade();
                cancellationToken.ThrowIfCancellationRequested();
                return true;
            }
            finally
            {
                replacement?.Release();
            }
        }
        finally
        {
            _copyGate.Release();
        }
    }

    public async Task<bool> CutAsync(
        Project sourceProject,
        ProjectStorageContext sourceContext,
        Scene sourceScene,
        IReadOnlyCollection<SceneElement> selected,
        IUndoableSceneOperations? undoableOperations,
        Func<string, Task> writeTextAsync,
        Func<bool>? canCommit = null)
    {
        return await CutAsync(
            sourceProject, sourceContext, sourceScene, selected, undoableOperations,
            writeTextAsync, canCommit, CancellationToken.None);
    }

    public async Task<bool> CutAsync(
        Project sourceProject,
        ProjectStorageContext sourceContext,
        Scene sourceScene,
        IReadOnlyCollection<SceneElement> selected,
        IUndoableSceneOperations? undoableOperations,
        Func<string, Task> writeTextAsync,
        Func<bool>? canCommit,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(sourceContext);
        ArgumentNullException.ThrowIfNull(sourceScene);
        ArgumentNullException.ThrowIfNull(selected);
        // Null is rejected here even though the parameter type allows it.
        ArgumentNullException.ThrowIfNull(undoableOperations);
        ArgumentNullException.ThrowIfNull(writeTextAsync);
        using IDisposable operation = EnterOperation();
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            ThrowIfDisposed();
            sourceContext.ThrowIfClosed();
            // Only unlocked elements still in the scene qualify, and only when their group has no
            // locked member.
            var cuttable = GetCuttableSelection(sourceScene, selected);
            if (cuttable.Count == 0)
            {
                return false;
            }

            ElementTransferPackage selectionSnapshot = _transfer.Capture(
                sourceProject.AudioRouting,
                sourceScene,
                cuttable,
                sourceContext.ResourceBasePath);
            HashSet<string> capturedIds = selectionSnapshot.Items
                .Select(static item => item.Element.Id)
                .ToHashSet(StringComparer.Ordinal);
            // The live scene instances are picked by captured id in scene order; these are the
            // objects removed later.
            List<SceneElement> capturedElements = sourceScene.Elements
                .Where(element => capturedIds.Contains(element.Id))
                .ToList();
            if (capturedElements.Count == 0)
            {
                return false;
            }

            // Kept to compare against a second capture made after the awaits below.
            string sourceSnapshotJson = _transfer.Serialize(selectionSnapshot);
            PayloadHolder? replacement = await CreatePayloadAsync(
                sourceContext,
                selectionSnapshot,
                cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Volatile.Read(ref _isDisposed) != 0)
                {
                    return false;
                }

                await writeTextAsync(replacement.ClipboardJson);
                if (!TryReplacePayload(replacement))
                {
                    return false;
                }

                replacement = null;
                ResetPasteCascade();
            }
            finally
            {
                replacement?.Release();
            }

            // The clipboard already holds the cut content here, so a cancel or a declined commit
            // leaves the elements in place and the result behaves like a copy.
            cancellationToken.ThrowIfCancellationRequested();
            if (canCommit is not null && !canCommit())
            {
                return false;
            }

            // Re-evaluated because the scene may have changed during the awaits, for example
            // through elements being locked or removed.
            cuttable = GetCuttableSelection(sourceScene, cuttable);
            if (cuttable.Count == 0)
            {
                return false;
            }

            ElementTransferPackage removalSnapshot = _transfer.Capture(
                sourceProject.AudioRouting,
                sourceScene,
                cuttable,
                sourceContext.ResourceBasePath);
            HashSet<string> removalIds = removalSnapshot.Items
                .Select(static item => item.Element.Id)
                .ToHashSet(StringComparer.Ordinal);
            // For example, if one of three captured elements became locked, the new id set has two
            // entries and nothing is removed.
            if (!capturedIds.SetEquals(removalIds))
            {
                return false;
            }

            // Any property change since the first capture also aborts, so only elements identical
            // to the clipboard content are removed.
            if (!string.Equals(sourceSnapshotJson, _transfer.Serialize(removalSnapshot), StringComparison.Ordinal))
            {
                return false;
            }

            // Removal goes through the undoable operations, so the cut can be undone.
            undoableOperations.RemoveElements(sourceScene, capturedElements, null);
            return true;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async Task<ElementTransferResult?> PasteAsync(
        Project targetProject,
        ProjectStorageContext targetContext,
        Scene targetScene,
        IUndoableSceneOperations undoableOperations,
        Func<Task<string?>> readTextAsync,
        Func<bool>? canCommit = null,
        Action? beginMutation = null,
        Action? endMutation = null)
    {
        return await PasteAsync(
            targetProject, targetContext, targetScene, undoableOperations, readTextAsync,
            canCommit, beginMutation, endMutation, CancellationToken.None);
    }

    public async Task<ElementTransferResult?> PasteAsync(
        Project targetProject,
        ProjectStorageContext targetContext,
        Scene targetScene,
        IUndoableSceneOperations undoableOperations,
        Func<Task<string?>> readTextAsync,
        Func<bool>? canCommit,
        Action? beginMutation,
        Action? endMutation,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(targetContext);
        ArgumentNullException.ThrowIfNull(targetScene);
        ArgumentNullException.ThrowIfNull(undoableOperations);
        ArgumentNullException.ThrowIfNull(readTextAsync);
        using IDisposable operation = EnterOperation();
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            ThrowIfDisposed();
            targetContext.ThrowIfClosed();
            cancellationToken.ThrowIfCancellationRequested();
            // WaitAsync stops waiting on cancellation, but the read callback itself keeps running.
            string? json = await readTextAsync().WaitAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // Text that is not an element package becomes a single text or browser element sized
            // against the scene.
            if (!ClipboardContentRouting.IsElementPackage(json))
            {
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfDisposed();
                targetContext.ThrowIfClosed();
                if (canCommit is not null && !canCommit())
                {
                    return null;
                }

                var element = ClipboardContentRouting.CreateTextOrBrowser(json, targetScene.Metadata.Size);
                // The new element takes the top z-index of the scene before it is added.
                element.ZIndex = UndoableSceneOperations.TopZIndex(targetScene);
                // The end callback runs even when the add throws, so begin and end always pair up.
                beginMutation?.Invoke();
                try { undoableOperations.AddElement(targetScene, element); }
                finally { endMutation?.Invoke(); }
                return new ElementTransferResult([element], Array.Empty<AnimationEntryDto>());
            }

            ElementTransferPackage package = _transfer.Deserialize(json);
            // Buses from the package are merged into the target routing here, before the restore
            // and the commit checks.
            AudioRoutingTransfer.Merge(targetProject.AudioRouting, package.AudioBuses);
            // A payload is borrowed only when its JSON equals the pasted text exactly; text from
            // another source gets null.
            PayloadHolder? sourcePayload = RetainCurrentPayload(json);
            // Local resource paths cannot be resolved without source storage, so such a package is
            // refused rather than pasted with broken references.
            if (sourcePayload is null && HasOwnedResources(package))
            {
                throw new InvalidOperationException(
                    "Resource-bearing element clipboard package has no owned source storage context.");
            }

            int nextSequence;
            using (Lock.Scope _ = _clipboardLock.EnterScope())
            {
                // For example, the first paste of new JSON gives 1 and an offset of (24, 24);
                // pasting it again gives 2 and (48, 48); different JSON restarts at 1.
                nextSequence = string.Equals(_lastPastedJson, json, StringComparison.Ordinal)
                    ? _pasteSequence + 1
                    : 1;
            }

            var viewportCenter = new CallaVia.Studio.Domain.Vector2D(24d * nextSequence, 24d * nextSequence);
            StagedElementTransferResult? staged = null;
            try
            {
                ElementTransferResult result;
                // The staged restore prepares resources in the target context; they are committed
                // only through the CommitResources callback passed to AddElements.
                if (sourcePayload is not null)
                {
                    // Source storage is checked before and after staging, because the payload can
                    // be closed while the restore awaits.
                    sourcePayload.Storage.Context.ThrowIfClosed();
                    staged = await _transfer.RestoreStagedAsync(
                        package,
                        targetScene.Metadata.Size,
                        sourcePayload.Storage.Context,
                        targetContext,
                        _resourceTransfer,
                        viewportCenter,
                        cancellationToken);
                    sourcePayload.Storage.Context.ThrowIfClosed();
                    result = staged.Result;
                }
                else
                {
                    // Without borrowed storage the package is restored with no resource copying.
                    result = _transfer.Restore(package, targetScene.Metadata.Size, viewportCenter);
                }

                // An empty result returns null without advancing the cascade.
                if (result.Elements.Count == 0)
                {
                    return null;
                }

                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfDisposed();
                targetContext.ThrowIfClosed();
                // Declining the commit here leaves the scene unchanged; the staged resources are
                // disposed in the finally.
                if (canCommit is not null && !canCommit())
                {
                    return null;
                }

                // Pasted elements are stacked above everything on the scene, keeping their copied order.
                UndoableSceneOperations.StackOnTop(targetScene, result.Elements);
                beginMutation?.Invoke();
                try
                {
                    // Last disposal check before the scene is changed.
                    ThrowIfDisposed();
                    undoableOperations.AddElements(
                        targetScene, result.Elements, result.Animations,
                        staged is null ? null : new Action(staged.CommitResources),
                        targetProject, package.AudioBuses);
                }
                finally
                {
                    endMutation?.Invoke();
                }

                // The cascade advances only after the elements were added, so failed or declined
                // pastes do not shift the next offset.
                using (Lock.Scope _ = _clipboardLock.EnterScope())
                {
                    _lastPastedJson = json;
                    _pasteSequence = nextSequence;
                }
                return result;
            }
            finally
            {
                // The nested finally releases the borrowed payload even when disposing the staged
                // result throws.
                try
                {
                    if (staged is not null)
                    {
                        await staged.DisposeAsync();
                    }
                }
                finally
                {
                    // If the payload was replaced meanwhile, this may be the last reference and
                    // its storage is disposed here.
                    sourcePayload?.Release();
                }
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Repeat calls return at once; the flag is set under the same lock EnterOperation uses, so no
    /// operation can start once Dispose has decided.
    /// </summary>
    public void Dispose()
    {
        bool disposeNow = false;
        // With operations running, only a request is recorded, and ExitOperation of the last one
        // performs the teardown.
        using (Lock.Scope _ = _clipboardLock.EnterScope())
        {
            if (_isDisposed != 0)
            {
                return;
            }

            Volatile.Write(ref _isDisposed, 1);
            if (_activeOperationCount == 0)
            {
                disposeNow = true;
            }
            else
            {
                _disposeRequested = 1;
            }
        }

        if (disposeNow)
        {
            DisposeCore();
        }
    }

    private IDisposable EnterOperation()
    {
        using (Lock.Scope _ = _clipboardLock.EnterScope())
        {
            ThrowIfDisposed();
            // Overflow throws instead of wrapping to a negative count.
            _activeOperationCount = checked(_activeOperationCount + 1);
        }

        return new OperationLease(this);
    }

    private void ExitOperation()
    {
        bool disposeNow = false;
        using (Lock.Scope _ = _clipboardLock.EnterScope())
        {
            // A count below zero is reset to zero before throwing, so later leases still count
            // correctly.
            _activeOperationCount--;
            if (_activeOperationCount < 0)
            {
                _activeOperationCount = 0;
                throw new InvalidOperationException("Element clipboard operation lease released more than once.");
            }

            // The request is cleared under the lock, so only one exiting operation can run the
            // teardown, and it runs outside the lock.
            if (_activeOperationCount == 0 && _disposeRequested != 0)
            {
                _disposeRequested = 0;
                disposeNow = true;
            }
        }

        if (disposeNow)
        {
            DisposeCore();
        }
    }

    /// <summary>
    /// Only the session's own reference is released; storage borrowed by a running paste stays
    /// alive until that paste releases it.
    /// </summary>
    private void DisposeCore()
    {
        PayloadHolder? previous;
        using (Lock.Scope _ = _clipboardLock.EnterScope())
        {
            previous = _currentPayload;
            _currentPayload = null;
        }
        previous?.Release();
        ResetPasteCascade();
        _copyGate.Dispose();
        _operationGate.Dispose();
    }

    private void ResetPasteCascade()
    {
        using (Lock.Scope _ = _clipboardLock.EnterScope())
        {
            _lastPastedJson = null;
            _pasteSequence = 0;
        }
    }

    /// <summary>
    /// Copies every item's resources from the source context into a new storage lease and returns a
    /// holder with one reference owned by the caller.
    /// </summary>
    private async Task<PayloadHolder> CreatePayloadAsync(
        ProjectStorageContext sourceContext,
        ElementTransferPackage sourcePackage,
        CancellationToken cancellationToken)
    {
        // Recorded so a reload of the source during the copy can be detected even if the context
        // reopens.
        long sourceGeneration = sourceContext.Generation;
        IClipboardStorageLease storage = _storageLeaseFactory.Create(Guid.NewGuid())
            ?? throw new InvalidOperationException("Clipboard storage factory returned a null lease.");

        try
        {
            storage.Context.ThrowIfClosed();
            // Cancels the copy when the caller cancels or when either the source or the storage
            // context ends its lifetime.
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, sourceContext.LifetimeToken, storage.Context.LifetimeToken);
            CancellationToken operationToken = linkedCancellation.Token;
            IProjectResourceTransferBatch resourceBatch = _resourceTransfer.BeginBatch(sourceContext, storage.Context);
            try
            {
                var items = new List<ElementTransferItem>(sourcePackage.Items.Count);
                foreach (ElementTransferItem item in sourcePackage.Items)
                {
                    operationToken.ThrowIfCancellationRequested();
                    var copiedElement = await resourceBatch.CopyElementAsync(
                        item.Element, sourceContext.ResourceBasePath, operationToken);
                    // Each item keeps its other fields, but it points at the copied element and at
                    // the new storage base path.
                    items.Add(item with
                    {
                        Element = copiedElement,
                        ResourceBasePath = storage.Context.ResourceBasePath
                    });
                }
                operationToken.ThrowIfCancellationRequested();
                // A closed or regenerated source aborts as a cancellation before the batch is
                // committed.
                if (sourceContext.IsClosed || sourceContext.Generation != sourceGeneration)
                {
                    throw new OperationCanceledException(
                        "The source document closed while elements were being copied.", operationToken);
                }
                // The batch is committed only after every element was copied and the source check
                // passed.
                resourceBatch.Commit();
                var payload = new PayloadHolder(
                    _transfer.Serialize(sourcePackage with { Items = items }), storage);
                // Clearing the local keeps the outer finally from disposing storage that the
                // returned holder now owns.
                storage = null!;
                return payload;
            }
            finally
            {
                if (resourceBatch is not null)
                {
                    await resourceBatch.DisposeAsync();
                }
            }
        }
        finally
        {
            // On any failure before the handoff, the storage lease is disposed here.
            storage?.Dispose();
        }
    }

    /// <summary>
    /// Publishes the replacement and drops the session's reference to the previous payload; on a
    /// disposed session the caller keeps ownership and must release it.
    /// </summary>
    private bool TryReplacePayload(PayloadHolder replacement)
    {
        PayloadHolder? previous;
        using (Lock.Scope _ = _clipboardLock.EnterScope())
        {
            if (_isDisposed != 0)
            {
                return false;
            }

            previous = _currentPayload;
            _currentPayload = replacement;
            _publicationGeneration++;
        }

        // Released outside the lock, because this can dispose storage.
        previous?.Release();
        return true;
    }

    /// <summary>
    /// Retaining under the lock keeps a concurrent replacement from dropping the count to zero
    /// between the read and the retain.
    /// </summary>
    private PayloadHolder? RetainCurrentPayload(string clipboardJson)
    {
        using Lock.Scope _ = _clipboardLock.EnterScope();
        var payload = _currentPayload;
        if (payload is null || !string.Equals(payload.ClipboardJson, clipboardJson, StringComparison.Ordinal))
        {
            return null;
        }

        payload.Retain();
        return payload;
    }

    /// <summary>
    /// True when any item carries a storage base path, a local primary resource, or a local path
    /// under one of its resource keys.
    /// </summary>
    private static bool HasOwnedResources(ElementTransferPackage package)
    {
        foreach (ElementTransferItem item in package.Items)
        {
            if (!string.IsNullOrWhiteSpace(item.ResourceBasePath))
            {
                return true;
            }

            ResourceReference? primaryResource = item.Element.Resource;
            if (primaryResource is not null && !primaryResource.IsEmpty && IsLocalPath(primaryResource.Path))
            {
                return true;
            }

            foreach (string key in item.Element.ResourceKeys ?? [])
            {
                if (ResourcePropertyPath.TryReadString(item.Element.Properties, key, out string? path) &&
                    IsLocalPath(path))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsLocalPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Relative paths and file URIs count as local: "img/a.png" fails the absolute parse and
        // gives true, while an http URI gives false.
        return !Uri.TryCreate(path, UriKind.Absolute, out var uri) || uri.IsFile;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _isDisposed) != 0, this);
    }

    /// <summary>
    /// For example, if selected A and B share a group that also has a locked member C, neither A
    /// nor B is cuttable, while an ungrouped unlocked D is.
    /// </summary>
    private static List<SceneElement> GetCuttableSelection(
        Scene scene,
        IReadOnlyCollection<SceneElement> selected)
    {
        var unlocked = selected
            .Where(element => !element.IsLocked && scene.Elements.Contains(element))
            .ToHashSet();
        var blockedGroups = scene.Elements
            .Where(element => element.IsLocked && element.GroupId is not null)
            .Select(static element => element.GroupId!)
            .ToHashSet(StringComparer.Ordinal);
        return unlocked
            .Where(element => element.GroupId is null || !blockedGroups.Contains(element.GroupId))
            .ToList();
    }

    private sealed class OperationLease : IDisposable
    {
        private Action? _release;

        public OperationLease(ElementClipboardSession owner)
        {
            _release = owner.ExitOperation;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: only the first call decrements the session's
            // operation count.
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }

    private sealed class PayloadHolder
    {
        /// <summary>
        /// Starts at one for the creator, which either publishes the holder or releases it.
        /// </summary>
        private int _referenceCount = 1;

        public PayloadHolder(string clipboardJson, IClipboardStorageLease storage)
        {
            ClipboardJson = clipboardJson ?? throw new ArgumentNullException(nameof(clipboardJson));
            Storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        public string ClipboardJson { get; }
        public IClipboardStorageLease Storage { get; }

        /// <summary>
        /// The compare-and-swap loop never raises a count that has reached zero, so a holder whose
        /// storage is disposed cannot be revived.
        /// </summary>
        public void Retain()
        {
            int observed;
            do
            {
                observed = Volatile.Read(ref _referenceCount);
                if (observed == 0)
                {
                    throw new ObjectDisposedException(nameof(PayloadHolder));
                }
            }
            while (Interlocked.CompareExchange(ref _referenceCount, observed + 1, observed) != observed);
        }

        public void Release()
        {
            // The release that reaches zero disposes the storage exactly once; a release below
            // zero throws.
            int remaining = Interlocked.Decrement(ref _referenceCount);
            if (remaining == 0)
            {
                Storage.Dispose();
                return;
            }

            if (remaining < 0)
            {
                throw new InvalidOperationException(
                    "Element clipboard payload released more than retained.");
            }
        }
    }
}
