/*
 * Copies the resource files that scene elements and backgrounds point at from a source project
 * storage context into a target one, and rewrites the stored relative paths to point at the target
 * copies. BeginBatch captures both contexts' generations and the target resource manager in a
 * batch. Each copy call is counted at admission and then runs alone behind a one-slot semaphore.
 * It resolves the stored path under the source root, opens the file and checks the opened file's
 * real path against that root, registers the stream with the target manager and records the
 * returned id. glTF manifests are parsed so that their buffer and image sidecars are copied too,
 * with their URIs rewritten relative to the manifest's new location. Commit forgets the recorded
 * ids; disposing an uncommitted batch cancels running work, waits for admitted copies, then
 * releases and removes each recorded resource.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Services;

namespace CallaVia.Studio.Services;

/// <summary>
/// Copies resources between two explicit project storage contexts.
/// </summary>
public sealed class ProjectResourceTransfer : IProjectResourceTransfer
{
    /// <summary>
    /// Compact output for rewritten manifests; only the staging file written by
    /// WriteGltfManifestAsync uses these options.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions GltfJsonOptions = new()
    {
        WriteIndented = false
    };
    /// <summary>
    /// Passed to WriteGltfManifestAsync so the staging manifest's bytes begin directly with the
    /// JSON text and carry no byte order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    /// <summary>
    /// Only the items of these top-level glTF arrays are scanned for a "uri" property; any other
    /// array in the manifest is copied without inspection.
    /// </summary>
    private static readonly string[] GltfResourceCollections =
    [
        "buffers",
        "images"
    ];

    /// <summary>
    /// Holds all state for one transfer: copies run one at a time, every registered target resource
    /// is recorded, and that record is either dropped by Commit or undone by DisposeAsync.
    /// </summary>
    private sealed class ProjectResourceTransferBatch : IProjectResourceTransferBatch, IAsyncDisposable
    {
        /// <summary>
        /// _source, _target and their generation snapshots are compared by VerifyContextSnapshots
        /// before and after copy work, so a context that was closed or moved to a new generation
        /// stops the batch.
        /// </summary>
        private readonly ProjectStorageContext _source;
        private readonly long _sourceGeneration;
        private readonly ProjectStorageContext _target;
        private readonly long _targetGeneration;
        /// <summary>
        /// Captured once at batch start; every register, release and remove call goes to this
        /// instance, even if the target context later exposes another one.
        /// </summary>
        private readonly IResourceManager _targetResourceManager;
        /// <summary>
        /// Linked to both context lifetimes and also cancelled by DisposeCoreAsync, so it is the
        /// single signal that stops in-flight copies.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCancellation;
        private readonly CancellationToken _lifetimeToken;
        /// <summary>
        /// Short lock around admission counting, the drain signal, the dispose task and the cleanup
        /// flag; no await happens while it is held.
        /// </summary>
        private readonly Lock _stateGate = new();
        /// <summary>
        /// One-slot semaphore that lets a copy, Commit or the cleanup pass run only one at a time,
        /// so _registeredResourceIds is never touched by two of them together.
        /// </summary>
        private readonly SemaphoreSlim _operationGate = new(1, 1);
        /// <summary>
        /// Ids in registration order; cleanup releases them from the end backwards, and Commit
        /// clears the list so nothing is undone.
        /// </summary>
        private readonly List<string> _registeredResourceIds = [];
        /// <summary>
        /// Ids already released but not yet removed; they stay here after a failed removal so a
        /// later dispose attempt retries just the removal.
        /// </summary>
        private readonly HashSet<string> _releasedResourceIds = new(StringComparer.Ordinal);
        /// <summary>
        /// _isCommitted, _isDisposed and _admissionClosed are 0/1 flags accessed through Volatile
        /// so ThrowIfUnavailable can read them outside the lock.
        /// </summary>
        private int _isCommitted;
        private int _isDisposed;
        private int _admissionClosed;
        /// <summary>
        /// Shared cleanup task so concurrent DisposeAsync calls await the same run; a completed run
        /// that did not confirm cleanup is replaced by a new one.
        /// </summary>
        private Task? _disposeWork;
        /// <summary>
        /// Created at most once and reused when a failed cleanup is retried.
        /// </summary>
        private Task? _cancelWork;
        /// <summary>
        /// Copies that passed admission and have not yet released it, counted whether they are
        /// running or still waiting for the semaphore.
        /// </summary>
        private int _admittedCopies;
        /// <summary>
        /// Created only by a dispose that finds copies in flight, and completed by
        /// ReleaseCopyAdmission when the count returns to zero.
        /// </summary>
        private TaskCompletionSource? _copiesDrained;
        /// <summary>
        /// Set only after a cleanup run ends with no release or removal error; once true,
        /// DisposeAsync starts no further cleanup.
        /// </summary>
        private bool _cleanupConfirmed;

        /// <summary>
        /// The generations come from BeginBatch, read right after it checks that both contexts are
        /// open, so they describe the contexts as they were when the batch began.
        /// </summary>
        public ProjectResourceTransferBatch(
            ProjectStorageContext source,
            long sourceGeneration,
            ProjectStorageContext target,
            long targetGeneration,
            IResourceManager targetResourceManager)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _sourceGeneration = sourceGeneration;
            _target = target ?? throw new ArgumentNullException(nameof(target));
            _targetGeneration = targetGeneration;
            _targetResourceManager = targetResourceManager ?? throw new ArgumentNullException(nameof(targetResourceManager));
            // Either context ending its lifetime cancels this source, which cancels every
            // operation token linked to it below.
            _lifetimeCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                source.LifetimeToken,
                target.LifetimeToken);
            _lifetimeToken = _lifetimeCancellation.Token;
        }

        /// <summary>
        /// The admission scope spans the whole copy, so DisposeAsync waits for it and Commit
        /// refuses to run until it returns.
        /// </summary>
        public async Task<SceneElementDto> CopyElementAsync(
            SceneElementDto element,
            string sourceResourceBasePath,
            CancellationToken cancellationToken)
        {
            using var operation = await EnterCopyAsync(cancellationToken).ConfigureAwait(false);
            return await CopyElementCoreAsync(element, sourceResourceBasePath, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the same element instance when no path changed; otherwise it returns a copy made
        /// with a with-expression that carries the rewritten Resource and Properties.
        /// </summary>
        private async Task<SceneElementDto> CopyElementCoreAsync(
            SceneElementDto element,
            string sourceResourceBasePath,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(element);
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfUnavailable();
            using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _lifetimeToken);
            try
            {
                // Cache for this element only, keyed with PathComparer: if Resource.Path and a
                // property both hold "tex/a.png", the file is registered once and both places get
                // the same target path.
                var copied = new Dictionary<string, string?>(PathComparer);
                var trustedResourceKeys = new HashSet<string>(
                    SerializedElementResourceSchema.GetTrustedResourcePropertyKeys(element),
                    StringComparer.Ordinal);
                // Skipped when source and target are the same folder, because nothing is copied
                // then. Otherwise a declared resource key outside the schema's key set that holds
                // a non-blank local path aborts the copy, since only keys in that set are
                // rewritten below and this path would be left unchanged.
                if (!ContextPathsEqual(sourceResourceBasePath))
                {
                    string? propertyPath = null;
                    // A null ResourceKeys list is treated as empty, so the check passes.
                    foreach (var key in element.ResourceKeys ?? [])
                    {
                        if (!trustedResourceKeys.Contains(key) &&
                            ResourcePropertyPath.TryReadString(element.Properties!, key, out propertyPath) &&
                            !string.IsNullOrWhiteSpace(propertyPath) &&
                            !ResourcePath.IsUrl(propertyPath))
                        {
                            throw new InvalidDataException(
                                $"Cannot transfer a declared resource in unsupported property '{key}' between documents.");
                        }
                    }
                }

                var resource = element.Resource;
                var resourceChanged = false;
                // A null or empty Resource is carried over as it is.
                if (resource is not null && !resource.IsEmpty)
                {
                    var copiedPath = await CopyPathAsync(
                        resource.Path,
                        sourceResourceBasePath,
                        copied,
                        operationCancellation.Token).ConfigureAwait(false);
                    // A null result (blank or URL path) or an unchanged path keeps the original
                    // reference, so resourceChanged stays false for it.
                    if (!string.IsNullOrEmpty(copiedPath) && !string.Equals(copiedPath, resource.Path, StringComparison.Ordinal))
                    {
                        resource = resource with { Path = copiedPath };
                        resourceChanged = true;
                    }
                }

                // Starts as the element's own dictionary; it is never written, and is replaced
                // only by the clone below.
                Dictionary<string, object?>? properties = element.Properties;
                Dictionary<string, object?>? propertyUpdates = null;
                // Each key in the schema's set is tried; keys whose value is not a readable string
                // are skipped, not treated as errors.
                foreach (var key in trustedResourceKeys)
                {
                    string? propertyPath = null;
                    if (!ResourcePropertyPath.TryReadString(properties!, key, out propertyPath))
                    {
                        continue;
                    }

                    var copiedPath = await CopyPathAsync(
                        propertyPath,
                        sourceResourceBasePath,
                        copied,
                        operationCancellation.Token).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(copiedPath) || string.Equals(copiedPath, propertyPath, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // The first real change clones the top-level dictionary, so the caller's
                    // element keeps its Properties instance unwritten; later keys rewrite the same
                    // clone.
                    propertyUpdates ??= new Dictionary<string, object?>(element.Properties!);
                    // The key was just read from the element's dictionary, so a failure here means
                    // the clone no longer has a matching string at that key.
                    if (!ResourcePropertyPath.TryRewriteString(propertyUpdates, key, copiedPath))
                    {
                        throw new InvalidOperationException(
                            $"Resource property path '{key}' changed during element transfer.");
                    }

                    resourceChanged = true;
                }

                if (propertyUpdates is not null)
                {
                    properties = propertyUpdates;
                }

                // Only the caller's token is checked here; a lifetime cancellation is reported by
                // the context checks on the next line.
                cancellationToken.ThrowIfCancellationRequested();
                // Final check before returning: a context closed or regenerated during the copy
                // turns the finished result into an exception.
                VerifyContextSnapshots();
                return !resourceChanged
                    ? element
                    : element with
                    {
                        Resource = resource,
                        Properties = properties
                    };
            }
            catch (OperationCanceledException) when (_source.IsClosed || _target.IsClosed)
            {
                // When the cancellation came from a closed context, VerifyContextSnapshots gets
                // the first chance to throw its own error; if it returns, the original
                // cancellation is rethrown.
                VerifyContextSnapshots();
                throw;
            }
        }

        /// <summary>
        /// Same admission pattern as CopyElementAsync, for a scene background.
        /// </summary>
        public async Task<ResourceReference> CopyBackgroundAsync(
            ResourceReference background,
            string sourceResourceBasePath,
            CancellationToken cancellationToken)
        {
            using var operation = await EnterCopyAsync(cancellationToken).ConfigureAwait(false);
            return await CopyBackgroundCoreAsync(background, sourceResourceBasePath, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies one file only: unlike CopyPathAsync it has no glTF branch and no per-call cache,
        /// so each call registers a new resource.
        /// </summary>
        private async Task<ResourceReference> CopyBackgroundCoreAsync(
            ResourceReference background,
            string sourceResourceBasePath,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(background);
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfUnavailable();

            // Empty references and URLs return before any linked token is created or any path is
            // resolved.
            if (background.IsEmpty || ResourcePath.IsUrl(background.Path))
            {
                return background;
            }

            using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _lifetimeToken);
            try
            {
                // Resolution also validates, so a stored path that escapes the source root throws
                // even when the same-folder check below would have skipped the copy.
                var sourcePath = ResolveSourcePath(background.Path, sourceResourceBasePath);
                if (ContextPathsEqual(sourceResourceBasePath))
                {
                    return background;
                }

                // The stream is opened only after its real path has been checked against the
                // source root, and it stays open until registration finishes.
                await using var sourceStream = OpenVerifiedSourceStream(
                    sourcePath,
                    GetSourceRoot(sourceResourceBasePath),
                    background.Path);
                // The target manager reads the file from the stream; sourcePath is passed along
                // with it.
                var handle = await _targetResourceManager.RegisterResourceAsync(
                    sourceStream,
                    sourcePath,
                    metadata: null,
                    operationCancellation.Token);
                // Recorded before any later check so that, if one throws, DisposeAsync still
                // releases this resource.
                TrackHandle(handle);
                operationCancellation.Token.ThrowIfCancellationRequested();
                VerifyContextSnapshots();
                // The returned path is relative to the target root with forward slashes, e.g.
                // "res/bg.png".
                return background with { Path = MakeTargetRelative(handle.Path) };
            }
            catch (OperationCanceledException) when (_source.IsClosed || _target.IsClosed)
            {
                VerifyContextSnapshots();
                throw;
            }
        }

        /// <summary>
        /// Allowed only when no copy is admitted; Wait(0) never blocks, so a semaphore held by a
        /// running cleanup makes Commit throw too.
        /// </summary>
        public void Commit()
        {
            using (_stateGate.EnterScope())
            {
                ThrowIfUnavailable();
                if (_admittedCopies != 0 || !_operationGate.Wait(0))
                {
                    throw new InvalidOperationException("A resource copy is still running.");
                }

                try
                {
                    // After this flag is set, ThrowIfUnavailable rejects new copies and a later
                    // dispose finds no ids to release.
                    Volatile.Write(ref _isCommitted, 1);
                    _registeredResourceIds.Clear();
                }
                finally
                {
                    // The slot is returned so a later DisposeAsync can take it for its cleanup
                    // pass.
                    _operationGate.Release();
                }
            }
        }

        /// <summary>
        /// Closes admission first, so copies requested from now on throw ObjectDisposedException
        /// while cleanup runs.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Task? disposeWork;
            using (_stateGate.EnterScope())
            {
                Volatile.Write(ref _admissionClosed, 1);
                if (Volatile.Read(ref _isDisposed) != 0)
                {
                    return;
                }

                // A new cleanup run starts only if none has been confirmed and none is still
                // running; an earlier run that ended in an error is retried.
                if (!_cleanupConfirmed && (_disposeWork is null || _disposeWork.IsCompleted))
                {
                    _disposeWork = Task.Run(DisposeCoreAsync);
                }

                disposeWork = _disposeWork;
            }

            // If cleanup throws, the error surfaces here and the flag stays 0, so the token source
            // and semaphore are kept for a later retry.
            await disposeWork!.ConfigureAwait(false);
            using (_stateGate.EnterScope())
            {
                if (Volatile.Read(ref _isDisposed) != 0)
                {
                    return;
                }

                // Runs under the lock and after the second flag check, so concurrent callers
                // dispose these objects only once.
                _lifetimeCancellation.Dispose();
                _operationGate.Dispose();
                Volatile.Write(ref _isDisposed, 1);
            }
        }

        /// <summary>
        /// Order matters: cancel in-flight work, wait until every admitted copy has left, take the
        /// semaphore, then release and remove resources. Errors are collected so one failing id
        /// does not stop the others.
        /// </summary>
        private async Task DisposeCoreAsync()
        {
            List<Exception>? releaseErrors = null;
            // Reused across retries, so the lifetime source is cancelled once.
            _cancelWork ??= _lifetimeCancellation.CancelAsync();
            try
            {
                await _cancelWork.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                (releaseErrors ??= []).Add(ex);
            }

            Task drained;
            using (_stateGate.EnterScope())
            {
                // With nothing in flight the wait completes at once; otherwise a single drain
                // signal is created and shared by later dispose attempts.
                drained = _admittedCopies == 0
                    ? Task.CompletedTask
                    : (_copiesDrained ??= new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }

            await drained.ConfigureAwait(false);
            // Taken without a token, after the drain, so no copy can hold it; Commit cannot run in
            // parallel either.
            await _operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Walks backwards so the most recent registration is released first; an id leaves
                // the list only after its release succeeds, so a failure leaves it there for the
                // next attempt.
                for (var index = _registeredResourceIds.Count - 1; index >= 0; index--)
                {
                    try
                    {
                        await _targetResourceManager.ReleaseResourceAsync(_registeredResourceIds[index]).ConfigureAwait(false);
                        _releasedResourceIds.Add(_registeredResourceIds[index]);
                        _registeredResourceIds.RemoveAt(index);
                    }
                    catch (Exception ex)
                    {
                        (releaseErrors ??= []).Add(ex);
                    }
                }

                // Iterates over a snapshot because successful removals change the set during the
                // loop.
                var releasedIds = _releasedResourceIds.ToArray();
                for (var index = 0; index < releasedIds.Length; index++)
                {
                    var resourceId = releasedIds[index];
                    try
                    {
                        // Removal follows release; if it throws, the id stays in
                        // _releasedResourceIds and only the removal is retried later.
                        await _targetResourceManager.RemoveUnusedResourceAsync(resourceId).ConfigureAwait(false);
                        _releasedResourceIds.Remove(resourceId);
                    }
                    catch (Exception ex)
                    {
                        (releaseErrors ??= []).Add(ex);
                    }
                }
                if (releaseErrors is not null)
                {
                    // A single error is rethrown as it is; two or more are wrapped in one
                    // AggregateException.
                    throw releaseErrors.Count == 1
                        ? releaseErrors[0]
                        : new AggregateException("Не удалось освободить часть ресурсов незавершённого копирования.", releaseErrors);
                }

                using (_stateGate.EnterScope())
                {
                    // Reached only with no errors, which stops DisposeAsync from starting another
                    // cleanup run.
                    _cleanupConfirmed = true;
                }
            }
            finally
            {
                _operationGate.Release();
            }
        }

        /// <summary>
        /// Counts the copy before waiting for the semaphore, so a dispose that starts during the
        /// wait still waits for this copy to leave. The wait ends on the caller's token or on the
        /// lifetime token, which dispose cancels.
        /// </summary>
        private async Task<IDisposable> EnterCopyAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (_stateGate.EnterScope())
            {
                ThrowIfUnavailable();
                _admittedCopies++;
            }

            CancellationTokenSource? waitCancellation = null;
            var gateEntered = false;
            try
            {
                waitCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    _lifetimeToken);
                // This is the line that serializes copies; a caller can queue here behind a long
                // copy.
                await _operationGate.WaitAsync(waitCancellation.Token).ConfigureAwait(false);
                gateEntered = true;
                // This linked source exists only for the wait, so it is disposed as soon as the
                // semaphore is entered.
                waitCancellation.Dispose();
                waitCancellation = null;
                // Checked again after the wait, because the batch may have been committed,
                // disposed or regenerated meanwhile; the catch then gives back the slot and the
                // admission.
                ThrowIfUnavailable();
                // The returned scope returns the semaphore slot and then the admission;
                // CopyOperation ensures this happens once.
                return new CopyOperation(() =>
                {
                    _operationGate.Release();
                    ReleaseCopyAdmission();
                });
            }
            catch
            {
                try
                {
                    waitCancellation?.Dispose();
                }
                finally
                {
                    // The slot is returned only if it was taken, so a cancelled wait does not
                    // over-release the semaphore.
                    if (gateEntered)
                    {
                        _operationGate.Release();
                    }

                    // The admission is undone on every failure path, so a waiting dispose is not
                    // left blocked.
                    ReleaseCopyAdmission();
                }

                throw;
            }
        }

        /// <summary>
        /// Example: two copies admitted and a dispose waiting; the first leaves (count 1), the
        /// second leaves (count 0) and completes the drain signal. The signal is null when no
        /// dispose is waiting.
        /// </summary>
        private void ReleaseCopyAdmission()
        {
            using (_stateGate.EnterScope())
            {
                _admittedCopies--;
                if (_admittedCopies == 0)
                {
                    _copiesDrained?.TrySetResult();
                }
            }
        }

        /// <summary>
        /// Returns null for a blank path or URL, the cached result for a repeated path, the stored
        /// path unchanged when both folders are the same, and otherwise a target-relative path.
        /// </summary>
        private async Task<string?> CopyPathAsync(
            string? originalPath,
            string sourceResourceBasePath,
            Dictionary<string, string?> copiedPaths,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(originalPath) || ResourcePath.IsUrl(originalPath))
            {
                return null;
            }

            // The cache also holds the results of glTF packages, so a manifest referenced twice is
            // transferred once.
            if (copiedPaths.TryGetValue(originalPath, out var existingPath))
            {
                return existingPath;
            }

            // Validation happens before the same-folder shortcut, so an escaping path throws in
            // both cases.
            var sourcePath = ResolveSourcePath(originalPath, sourceResourceBasePath);
            if (ContextPathsEqual(sourceResourceBasePath))
            {
                return originalPath;
            }

            // The extension test ignores case, so "Model.GLTF" also takes the package route.
            if (string.Equals(Path.GetExtension(sourcePath), ".gltf", StringComparison.OrdinalIgnoreCase))
            {
                var copiedManifestPath = await CopyGltfPackageAsync(
                    sourcePath,
                    GetSourceRoot(sourceResourceBasePath),
                    cancellationToken);
                copiedPaths.Add(originalPath, copiedManifestPath);
                return copiedManifestPath;
            }

            await using var sourceStream = OpenVerifiedSourceStream(
                sourcePath,
                GetSourceRoot(sourceResourceBasePath),
                originalPath);
            var handle = await _targetResourceManager.RegisterResourceAsync(
                sourceStream,
                sourcePath,
                metadata: null,
                cancellationToken);
            TrackHandle(handle);
            cancellationToken.ThrowIfCancellationRequested();
            VerifyContextSnapshots();
            var copiedPath = MakeTargetRelative(handle.Path);
            copiedPaths.Add(originalPath, copiedPath);
            return copiedPath;
        }

        /// <summary>
        /// Parses the manifest and opens every local sidecar before registering any of them,
        /// registers each distinct sidecar once, and then rewrites the sidecar URIs in the parsed
        /// tree. The rewritten manifest is written to a staging file and registered provisionally
        /// to learn its target directory. It is registered again if the relative URIs differ from
        /// the provisional ones.
        /// </summary>
        private async Task<string> CopyGltfPackageAsync(
            string sourceManifestPath,
            string sourceTrustRoot,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Kept open for the whole method because the branch without sidecars rewinds it and
            // registers its original bytes.
            await using var sourceStream = OpenVerifiedSourceStream(sourceManifestPath, sourceTrustRoot, sourceManifestPath);
            JsonNode root;
            try
            {
                // A document that parses to the JSON literal null yields null here and is reported
                // as an empty manifest.
                root = await JsonNode.ParseAsync(sourceStream, cancellationToken: cancellationToken)
                       ?? throw new InvalidDataException("glTF manifest is empty.");
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("glTF manifest contains invalid JSON.", ex);
            }

            // Throws if the root is not an object or a collected uri is not a non-empty string.
            var uriReferences = CollectGltfUriReferences(root);
            var packageRoot = Path.GetDirectoryName(sourceManifestPath)
                              ?? throw new InvalidDataException("glTF manifest has no containing directory.");
            // Keyed by the resolved full path, so "a.bin" and "./a.bin" share one stream and one
            // target handle.
            var sidecarStreams = new Dictionary<string, FileStream>(PathComparer);
            var sidecarHandles = new Dictionary<string, ResourceHandle>(PathComparer);
            try
            {
                foreach (var reference in uriReferences)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Data URIs stay embedded in the manifest; their SourcePath stays null, which
                    // makes the second pass skip them.
                    if (IsDataUri(reference.SourceUri))
                    {
                        continue;
                    }

                    // Rejects external schemes, bad escaping and paths outside the source root,
                    // before any file is opened.
                    reference.SourcePath = ResolveGltfSidecarPath(packageRoot, sourceTrustRoot, reference.SourceUri);
                    if (!sidecarStreams.ContainsKey(reference.SourcePath))
                    {
                        var stream = OpenVerifiedSourceStream(reference.SourcePath, sourceTrustRoot, reference.SourceUri);
                        try
                        {
                            // If adding fails, the stream just opened is disposed before the error
                            // propagates, since the finally block only sees streams already in the
                            // dictionary.
                            sidecarStreams.Add(reference.SourcePath, stream);
                        }
                        catch
                        {
                            await stream.DisposeAsync();
                            throw;
                        }
                    }
                }

                // Second pass: every local sidecar has been opened and checked, and only now is
                // anything registered with the target.
                foreach (var reference in uriReferences)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (reference.SourcePath is null)
                    {
                        continue;
                    }

                    if (!sidecarHandles.TryGetValue(reference.SourcePath, out var handle))
                    {
                        handle = await _targetResourceManager.RegisterResourceAsync(
                            sidecarStreams[reference.SourcePath],
                            reference.SourcePath,
                            metadata: null,
                            cancellationToken);
                        TrackHandle(handle);
                        sidecarHandles.Add(reference.SourcePath, handle);
                    }

                    reference.TargetHandle = handle;
                }
            }
            finally
            {
                // Sidecar streams are disposed whether registration finished or threw.
                await DisposeStreamsAsync(sidecarStreams.Values);
            }

            if (sidecarHandles.Count == 0)
            {
                // A manifest without local sidecar references has no relative
                // dependency to rewrite, so it is copied as it is.
                sourceStream.Position = 0;
                // The unmodified bytes are registered under the original manifest path.
                var manifestHandle = await _targetResourceManager.RegisterResourceAsync(
                    sourceStream,
                    sourceManifestPath,
                    metadata: null,
                    cancellationToken);
                TrackHandle(manifestHandle);
                cancellationToken.ThrowIfCancellationRequested();
                VerifyContextSnapshots();
                return MakeTargetRelative(manifestHandle.Path);
            }

            // A fresh file under the temp directory; the finally block deletes it whatever the
            // outcome.
            var stagingPath = CreateGltfStagingPath();
            try
            {
                // First rewrite uses only each target file's name, so the provisional manifest
                // already names its sidecars before the target directory is known.
                foreach (var reference in uriReferences)
                {
                    if (reference.TargetHandle is not null)
                    {
                        reference.Owner[reference.PropertyName] = EncodeGltfUri(Path.GetFileName(reference.TargetHandle.Path));
                    }
                }

                // Register a provisional manifest first to learn the target
                // directory the sidecar URIs must be made relative to. Only this
                // temporary byte view is rewritten, so the caller's live element is untouched.
                await WriteGltfManifestAsync(stagingPath, root, cancellationToken);
                // This overload registers from the staging path, not from a stream.
                var provisionalHandle = await _targetResourceManager.RegisterResourceAsync(
                    stagingPath,
                    metadata: null,
                    cancellationToken);
                // Recorded so a failure further on still releases this provisional copy on
                // dispose.
                TrackHandle(provisionalHandle);
                var provisionalDirectory = Path.GetDirectoryName(Path.GetFullPath(provisionalHandle.Path))
                                           ?? throw new InvalidDataException("Target glTF resource has no containing directory.");

                var changed = false;
                foreach (var reference in uriReferences)
                {
                    if (reference.TargetHandle is null)
                    {
                        continue;
                    }

                    // Example: manifest directory T/m and sidecar T/s/a.bin give "../s/a.bin"; a
                    // sidecar in T/m itself gives just "a.bin".
                    var targetUri = MakeTargetGltfUri(provisionalDirectory, reference.TargetHandle.Path);
                    if (!string.Equals(
                            reference.Owner[reference.PropertyName]?.GetValue<string>(),
                            targetUri,
                            StringComparison.Ordinal))
                    {
                        reference.Owner[reference.PropertyName] = targetUri;
                        changed = true;
                    }
                }

                // When every URI already matched (sidecars in the manifest's own directory), the
                // provisional copy becomes the result and is kept.
                if (!changed)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    VerifyContextSnapshots();
                    return MakeTargetRelative(provisionalHandle.Path);
                }

                // The staging file is overwritten with the final URIs and registered again.
                await WriteGltfManifestAsync(stagingPath, root, cancellationToken);
                var finalHandle = await _targetResourceManager.RegisterResourceAsync(
                    stagingPath,
                    metadata: null,
                    cancellationToken);
                TrackHandle(finalHandle);
                var finalDirectory = Path.GetDirectoryName(Path.GetFullPath(finalHandle.Path));
                // The relative URIs were computed from the provisional directory, so a final copy
                // placed elsewhere is rejected rather than returned.
                if (finalDirectory is null || !ResourcePath.PathsEqual(provisionalDirectory, finalDirectory))
                {
                    throw new InvalidOperationException(
                        "Target resource manager changed the glTF manifest directory after URI rewriting.");
                }
                // The provisional copy is undone here; on success only the final manifest and the
                // sidecars stay recorded.
                await ReleaseTrackedHandleAsync(provisionalHandle);

                cancellationToken.ThrowIfCancellationRequested();
                VerifyContextSnapshots();
                return MakeTargetRelative(finalHandle.Path);
            }
            finally
            {
                // Runs on success and on error; deletion errors are ignored by
                // DeleteGltfStagingFile.
                DeleteGltfStagingFile(stagingPath);
            }
        }

        /// <summary>
        /// Returns one entry per "uri" found in the listed arrays; each entry points at its live
        /// JsonObject so it can be rewritten in place.
        /// </summary>
        private static List<GltfUriReference> CollectGltfUriReferences(JsonNode root)
        {
            var references = new List<GltfUriReference>();
            if (root is not JsonObject rootObject)
            {
                throw new InvalidDataException("glTF manifest root must be a JSON object.");
            }

            foreach (var collectionName in GltfResourceCollections)
            {
                // A missing array, or a value that is not an array, is skipped.
                if (rootObject[collectionName] is not JsonArray collection)
                {
                    continue;
                }

                foreach (var itemNode in collection)
                {
                    // Items that are not objects or carry no "uri" (such as an image stored in a
                    // bufferView) are skipped.
                    if (itemNode is not JsonObject item ||
                        !item.TryGetPropertyValue("uri", out var uriNode))
                    {
                        continue;
                    }

                    // A "uri" that is present but null, non-string or blank aborts the whole
                    // package copy.
                    if (uriNode is not JsonValue uriValue ||
                        !uriValue.TryGetValue<string>(out var sourceUri) ||
                        string.IsNullOrWhiteSpace(sourceUri))
                    {
                        throw new InvalidDataException("glTF URI must be a non-empty string.");
                    }

                    references.Add(new GltfUriReference
                    {
                        Owner = item,
                        PropertyName = "uri",
                        SourceUri = sourceUri
                    });
                }
            }

            return references;
        }

        /// <summary>
        /// Turns one glTF URI into a full source path that must lie under sourceTrustRoot, which
        /// can be wider than the manifest's own directory.
        /// </summary>
        private static string ResolveGltfSidecarPath(
            string packageRoot,
            string sourceTrustRoot,
            string sourceUri)
        {
            // Absolute URIs of any scheme and protocol-relative "//host/..." forms are refused;
            // data URIs were filtered out before this call.
            if (Uri.TryCreate(sourceUri, UriKind.Absolute, out _) ||
                sourceUri.StartsWith("//", StringComparison.Ordinal))
            {
                throw new InvalidDataException("glTF external URI schemes are not allowed during resource transfer.");
            }

            string decodedPath;
            try
            {
                // Percent-decoding first, e.g. "my%20tex.png" becomes "my tex.png".
                decodedPath = Uri.UnescapeDataString(sourceUri);
            }
            catch (UriFormatException ex)
            {
                throw new InvalidDataException("glTF sidecar URI has invalid escaping.", ex);
            }
            // Checked after decoding, so an escaped "%3F" or "%00" is rejected as well.
            if (decodedPath.IndexOf('\0') >= 0 ||
                decodedPath.IndexOfAny(['?', '#']) >= 0)
            {
                throw new InvalidDataException("glTF local sidecar URI contains unsupported query, fragment, or null data.");
            }

            // Backslashes are treated as separators; a value made only of separators, such as "/",
            // has no segments and is rejected.
            var normalizedRelativePath = decodedPath.Replace('\\', '/');
            if (normalizedRelativePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Length == 0 ||
                Path.IsPathRooted(normalizedRelativePath))
            {
                throw new InvalidDataException("glTF sidecar URI must be a relative local path.");
            }

            // Example: manifest in root/models and uri "../tex/a.png" resolve to root/tex/a.png,
            // which is accepted; "../../x.png" leaves the root and throws.
            var candidatePath = Path.GetFullPath(Path.Combine(
                packageRoot,
                normalizedRelativePath
                    .Replace('/', Path.DirectorySeparatorChar)));
            if (!IsContainedPath(sourceTrustRoot, candidatePath))
            {
                throw new InvalidDataException("glTF sidecar URI escapes the declared source resource root.");
            }

            return candidatePath;
        }

        /// <summary>
        /// Builds the URI the rewritten manifest stores for one sidecar; both paths must lie under
        /// the target root, and the relative form must resolve back to the same file.
        /// </summary>
        private string MakeTargetGltfUri(string manifestDirectory, string sidecarPath)
        {
            var targetRoot = Path.GetFullPath(_target.ResourceBasePath);
            var fullSidecarPath = Path.GetFullPath(sidecarPath);
            if (!IsContainedPath(targetRoot, manifestDirectory) ||
                !IsContainedPath(targetRoot, fullSidecarPath))
            {
                throw new InvalidOperationException("Target resource manager returned a path outside the target storage context.");
            }

            // Round trip: combining the relative path with the manifest directory has to give the
            // sidecar path again and stay inside the target root, otherwise it throws.
            var relativePath = Path.GetRelativePath(manifestDirectory, fullSidecarPath);
            var resolvedPath = Path.GetFullPath(Path.Combine(manifestDirectory, relativePath));
            if (!ResourcePath.PathsEqual(resolvedPath, fullSidecarPath) ||
                !IsContainedPath(targetRoot, resolvedPath))
            {
                throw new InvalidOperationException(
                    "Target glTF sidecar path cannot be represented safely relative to its manifest.");
            }

            // Example: "../s/a b.bin" becomes "../s/a%20b.bin"; ".." segments are kept unescaped.
            return EncodeGltfUri(relativePath);
        }

        /// <summary>
        /// String test after full-path normalization: root /p contains /p/a ("a") and /p itself
        /// ("."), but not /q ("../q") or a path on another drive (rooted result). Links are not
        /// resolved here.
        /// </summary>
        private static bool IsContainedPath(string rootPath, string candidatePath)
        {
            var relative = Path.GetRelativePath(
                Path.GetFullPath(rootPath),
                Path.GetFullPath(candidatePath));
            return !Path.IsPathRooted(relative) &&
                   relative != ".." &&
                   !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) &&
                   !relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal);
        }

        /// <summary>
        /// Case-insensitive, so "DATA:" also counts.
        /// </summary>
        private static bool IsDataUri(string uri)
        {
            return uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empty segments are dropped, so a leading or doubled separator disappears from the
        /// result.
        /// </summary>
        private static string EncodeGltfUri(string path)
        {
            return string.Join('/',
                path.Replace('\\', '/')
                    .Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Select(segment => segment == ".." ? segment : Uri.EscapeDataString(segment)));
        }

        /// <summary>
        /// Overwrites the staging file on each call; the provisional and final passes reuse the
        /// same path.
        /// </summary>
        private static async Task WriteGltfManifestAsync(
            string stagingPath,
            JsonNode root,
            CancellationToken cancellationToken)
        {
            await File.WriteAllTextAsync(
                stagingPath,
                root.ToJsonString(GltfJsonOptions),
                Utf8WithoutBom,
                cancellationToken);
        }

        /// <summary>
        /// The 32-hex-digit GUID name keeps concurrent transfers from sharing a staging file.
        /// </summary>
        private static string CreateGltfStagingPath()
        {
            var directory = Path.Combine(Path.GetTempPath(), "CallaViaStudio", "gltf-transfer");
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, $"{Guid.NewGuid():N}.gltf");
        }

        /// <summary>
        /// Best effort: a missing file is skipped and any delete error is ignored.
        /// </summary>
        private static void DeleteGltfStagingFile(string stagingPath)
        {
            try
            {
                if (File.Exists(stagingPath))
                {
                    File.Delete(stagingPath);
                }
            }
            catch (Exception)
            {
                // Temporary manifest cleanup must not mask the copy result.
            }
        }

        /// <summary>
        /// Mirrors one step of DisposeCoreAsync for a single handle: if release throws, the id
        /// stays registered; if removal throws, it stays in the released set for a later retry.
        /// </summary>
        private async Task ReleaseTrackedHandleAsync(ResourceHandle handle)
        {
            await _targetResourceManager.ReleaseResourceAsync(handle.Id);
            _registeredResourceIds.Remove(handle.Id);
            _releasedResourceIds.Add(handle.Id);
            await _targetResourceManager.RemoveUnusedResourceAsync(handle.Id);
            _releasedResourceIds.Remove(handle.Id);
        }

        private string ResolveSourcePath(string path, string sourceResourceBasePath)
        {
            // The stored path is untrusted. It must not replace or escape its
            // explicitly supplied source context when the file is opened.
            if (Uri.TryCreate(path, UriKind.Absolute, out _) || IsPortableRootedPath(path))
            {
                throw new InvalidDataException(
                    "Serialized resource path must be relative to its declared source root: " + path);
            }

            // A blank base path falls back to the source context's root.
            var root = GetSourceRoot(sourceResourceBasePath);

            // Both separators map to the platform one, so "tex/a.png" and "tex\a.png" resolve
            // alike on every OS.
            var relativePath = path
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);

            // Normalizing collapses "..": from root /p, "tex/../../x" becomes /x and is rejected
            // below.
            var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            if (!IsContainedPath(root, fullPath))
            {
                throw new InvalidDataException(
                    "Serialized resource path escapes its declared source root: " + path);
            }

            return fullPath;
        }

        /// <summary>
        /// The caller's base path wins over the source context's path, and either one is made
        /// absolute.
        /// </summary>
        private string GetSourceRoot(string sourceResourceBasePath)
        {
            return Path.GetFullPath(string.IsNullOrWhiteSpace(sourceResourceBasePath)
                ? _source.ResourceBasePath
                : sourceResourceBasePath);
        }

        /// <summary>
        /// Also catches Windows-style roots on other systems, where Path.IsPathRooted treats "C:\x"
        /// or "\\srv\s" as relative.
        /// </summary>
        private static bool IsPortableRootedPath(string path)
        {
            return Path.IsPathRooted(path) ||
                   path.StartsWith("\\\\", StringComparison.Ordinal) ||
                   path.StartsWith("//", StringComparison.Ordinal) ||
                   (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':');
        }

        /// <summary>
        /// The root is resolved through its links and the file is opened first; the opened handle's
        /// real path must then lie under that root. This way the check covers the file actually
        /// being read, including links inside the resource tree.
        /// </summary>
        private static FileStream OpenVerifiedSourceStream(
            string path,
            string directory,
            string sourceDescription)
        {
            // Throws FileNotFoundException if any segment of the root is missing.
            var rootPath = ResolveExistingPath(directory);
            if (OperatingSystem.IsWindows())
            {
                // On Windows the root is read back through its own handle, so a mapped or
                // substituted drive letter takes the same form as the opened file path.
                rootPath = GetOpenedWindowsDirectoryPath(rootPath);
            }

            FileStream stream;
            try
            {
                // FileShare.Read lets other readers in but keeps writers out while the stream is
                // open.
                stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    81920,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
            }
            catch (FileNotFoundException ex)
            {
                // Only a missing file is rewrapped with the stored description; other I/O errors
                // propagate as they are.
                throw new FileNotFoundException(
                    $"Source resource was not found: {sourceDescription} ({path})",
                    path,
                    ex);
            }

            try
            {
                var openedPath = GetOpenedFilePath(stream.SafeFileHandle);
                if (!IsContainedPath(rootPath, openedPath))
                {
                    throw new InvalidDataException(
                        "Resource path escapes its declared source root through a filesystem link: " +
                        sourceDescription);
                }

                return stream;
            }
            catch
            {
                // The handle is closed before rethrowing, so a rejected file does not stay open.
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only Windows, Linux and macOS are handled; anywhere else every verified open throws.
        /// </summary>
        private static string GetOpenedFilePath(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            if (OperatingSystem.IsWindows())
            {
                return GetOpenedWindowsFilePath(handle);
            }

            if (OperatingSystem.IsLinux())
            {
                return GetOpenedLinuxFilePath(handle);
            }

            if (OperatingSystem.IsMacOS())
            {
                return GetOpenedMacFilePath(handle);
            }

            throw new PlatformNotSupportedException(
                "Opened resource identity validation is unavailable on this platform.");
        }

        /// <summary>
        /// Tries a 512-character buffer first; when the path is longer, the API returns the size it
        /// needs and the call is repeated with a buffer of that size plus one.
        /// </summary>
        private static string GetOpenedWindowsFilePath(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            var buffer = new char[512];
            var written = GetFinalPathNameByHandleW(
                handle,
                buffer,
                (uint)buffer.Length,
                0);
            if (written == 0)
            {
                throw new IOException(
                    $"GetFinalPathNameByHandleW failed with Win32 error {Marshal.GetLastPInvokeError()}.");
            }

            if (written >= buffer.Length)
            {
                buffer = new char[written + 1];
                written = GetFinalPathNameByHandleW(
                    handle,
                    buffer,
                    (uint)buffer.Length,
                    0);
                // A second result that is zero or still too large means the path changed length
                // between the calls or the call failed, and this throws.
                if (written == 0 || written >= buffer.Length)
                {
                    throw new IOException(
                        $"GetFinalPathNameByHandleW could not return the complete path; " +
                        $"Win32 error {Marshal.GetLastPInvokeError()}.");
                }
            }

            // The returned path carries the long-path prefix and is normalized before comparison.
            return NormalizeWindowsHandlePath(new string(buffer, 0, (int)written));
        }

        private static string GetOpenedWindowsDirectoryPath(string directory)
        {
            // FILE_READ_ATTRIBUTES access, shared read/write/delete, OPEN_EXISTING, and
            // FILE_FLAG_BACKUP_SEMANTICS so that a directory can be opened.
            using var handle = CreateFileW(directory, 0x80, 0x7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                throw new IOException(
                    $"CreateFileW failed with Win32 error {Marshal.GetLastPInvokeError()}.");
            }

            // Reading the directory through its own handle gives the root in the same form as the
            // file paths it is compared with.
            return GetOpenedWindowsFilePath(handle);
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastPInvokeError report the failure code in the exception
        /// text.
        /// </summary>
        [DllImport(
            "kernel32.dll",
            CharSet = CharSet.Unicode,
            EntryPoint = "CreateFileW",
            ExactSpelling = true,
            SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// Example: "\\?\UNC\srv\share\a" becomes "\\srv\share\a" and "\\?\C:\p\a" becomes
        /// "C:\p\a", matching the form Path.GetFullPath produces elsewhere.
        /// </summary>
        private static string NormalizeWindowsHandlePath(string path)
        {
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFullPath(@"\\" + path[@"\\?\UNC\".Length..]);
            }

            if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFullPath(path[@"\\?\".Length..]);
            }

            return Path.GetFullPath(path);
        }

        /// <summary>
        /// readlink on /proc/self/fd/N returns the path of the open descriptor; the input string is
        /// null-terminated by hand because the array is passed as raw bytes.
        /// </summary>
        private static string GetOpenedLinuxFilePath(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            var descriptorPath = "/proc/self/fd/" + GetDescriptor(handle);
            var path = Encoding.UTF8.GetBytes(descriptorPath + '\0');
            var buffer = new byte[4096];
            var length = readlink(path, buffer, (nuint)buffer.Length);
            if (length < 0)
            {
                throw new IOException(
                    $"readlink failed with errno {Marshal.GetLastPInvokeError()} for an opened resource handle.");
            }

            // readlink does not terminate its output, so a result that fills the whole 4096-byte
            // buffer may be cut short and is refused.
            if (length == buffer.Length)
            {
                throw new PathTooLongException(
                    "Opened resource path exceeds the supported Linux identity buffer.");
            }

            return Path.GetFullPath(Encoding.UTF8.GetString(buffer, 0, (int)length));
        }

        /// <summary>
        /// The returned path ends at its first zero byte; without one, the whole 1024-byte buffer
        /// is used.
        /// </summary>
        private static string GetOpenedMacFilePath(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            var buffer = new byte[1024];
            if (fcntl(GetDescriptor(handle), 50, buffer) < 0)
            {
                throw new IOException(
                    $"fcntl(F_GETPATH) failed with errno {Marshal.GetLastPInvokeError()} for an opened resource handle.");
            }

            var end = Array.IndexOf(buffer, (byte)0);
            var length = end < 0 ? buffer.Length : end;
            return Path.GetFullPath(Encoding.UTF8.GetString(buffer, 0, length));
        }

        /// <summary>
        /// On Unix the handle value is the file descriptor number these calls expect.
        /// </summary>
        private static int GetDescriptor(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            return handle.DangerousGetHandle().ToInt32();
        }

        /// <summary>
        /// Used only by GetOpenedWindowsFilePath; the returned count is checked against the buffer
        /// size there.
        /// </summary>
        [DllImport(
            "kernel32.dll",
            CharSet = CharSet.Unicode,
            EntryPoint = "GetFinalPathNameByHandleW",
            ExactSpelling = true,
            SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(
            Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
            [Out] char[] lpszFilePath,
            uint cchFilePath,
            uint flags);

        /// <summary>
        /// The path argument must be null-terminated bytes; the result is a byte count, or a
        /// negative value on error.
        /// </summary>
        [DllImport(
            "libc",
            EntryPoint = "readlink",
            ExactSpelling = true,
            SetLastError = true)]
        private static extern nint readlink(
            [In] byte[] path,
            [Out] byte[] buffer,
            nuint bufferSize);

        /// <summary>
        /// Used by GetOpenedMacFilePath; a negative result is reported with errno.
        /// </summary>
        [DllImport(
            "libc",
            EntryPoint = "fcntl",
            ExactSpelling = true,
            SetLastError = true)]
        private static extern int fcntl(
            int descriptor,
            int command,
            [Out] byte[] buffer);

        /// <summary>
        /// The streams are disposed one after another, in dictionary order.
        /// </summary>
        private static async ValueTask DisposeStreamsAsync(IEnumerable<FileStream> streams)
        {
            foreach (var stream in streams)
            {
                await stream.DisposeAsync();
            }
        }

        /// <summary>
        /// Walks the path segment by segment from its filesystem root; whenever a segment is a
        /// link, the path built so far is replaced by the link's final target. Example: /data/proj
        /// linking to /mnt/p yields /mnt/p. Every segment must exist.
        /// </summary>
        private static string ResolveExistingPath(string path)
        {
            var fullPath = Path.GetFullPath(path);
            var root = Path.GetPathRoot(fullPath);
            if (root is null)
            {
                throw new InvalidDataException("Path has no filesystem root: " + path);
            }

            var relative = Path.GetRelativePath(root, fullPath);
            var current = root;
            foreach (var segment in relative.Split(
                         [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                         StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = Path.Combine(current, segment);
                System.IO.FileSystemInfo info = Directory.Exists(candidate)
                    ? new DirectoryInfo(candidate)
                    : new FileInfo(candidate);
                if (!info.Exists)
                {
                    throw new FileNotFoundException(
                        "Cannot resolve filesystem containment for a missing path.",
                        candidate);
                }

                if ((info.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    current = candidate;
                    continue;
                }

                var target = info.ResolveLinkTarget(returnFinalTarget: true)
                             ?? throw new InvalidDataException("Unable to resolve filesystem link: " + candidate);
                current = Path.GetFullPath(target.FullName);
            }

            return Path.GetFullPath(current);
        }

        /// <summary>
        /// Example: target root C:\T and path C:\T\res\a.png give "res/a.png"; forward slashes are
        /// used on every platform.
        /// </summary>
        private string MakeTargetRelative(string path)
        {
            var targetRoot = Path.GetFullPath(_target.ResourceBasePath);
            var fullPath = Path.GetFullPath(path);
            return Path.GetRelativePath(targetRoot, fullPath).Replace('\\', '/');
        }

        /// <summary>
        /// Compares the effective source base (the caller's path, or the context's if blank) with
        /// the target base; when they are equal, callers return stored paths without copying.
        /// </summary>
        private bool ContextPathsEqual(string sourceResourceBasePath)
        {
            return ResourcePath.PathsEqual(
                string.IsNullOrWhiteSpace(sourceResourceBasePath) ? _source.ResourceBasePath : Path.GetFullPath(sourceResourceBasePath),
                _target.ResourceBasePath);
        }

        /// <summary>
        /// A null handle throws before anything is recorded.
        /// </summary>
        private void TrackHandle(ResourceHandle handle)
        {
            ArgumentNullException.ThrowIfNull(handle);
            _registeredResourceIds.Add(handle.Id);
        }

        /// <summary>
        /// Admission is closed as soon as DisposeAsync starts, so copies are refused during
        /// cleanup, not only once it has finished.
        /// </summary>
        private void ThrowIfUnavailable()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _admissionClosed) != 0, this);
            if (Volatile.Read(ref _isCommitted) != 0)
            {
                throw new InvalidOperationException("The resource batch is already committed.");
            }

            VerifyContextSnapshots();
        }

        private void VerifyContextSnapshots()
        {
            // Validate liveness first so disposal races are not reported as
            // generation changes, then validate the captured snapshots again
            // before and after reporting a generation change.
            _source.ThrowIfClosed();
            _target.ThrowIfClosed();
            if (_source.Generation != _sourceGeneration)
            {
                throw new InvalidOperationException(
                    "The source storage context generation changed during resource transfer.");
            }

            if (_target.Generation != _targetGeneration)
            {
                throw new InvalidOperationException(
                    "The target storage context generation changed during resource transfer.");
            }

            _source.ThrowIfClosed();
            _target.ThrowIfClosed();
        }

        /// <summary>
        /// Case-insensitive on Windows only, so "A.png" and "a.png" are one cache key there and two
        /// elsewhere.
        /// </summary>
        private static StringComparer PathComparer =>
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        /// <summary>
        /// Interlocked.Exchange makes the release action run at most once, even if the scope is
        /// disposed twice or from two threads.
        /// </summary>
        private sealed class CopyOperation(Action? release) : IDisposable
        {
            public void Dispose()
            {
                Interlocked.Exchange(ref release, null)?.Invoke();
            }
        }

        /// <summary>
        /// Owner is the live object inside the parsed tree, so assigning Owner[PropertyName]
        /// changes what the next serialization writes; SourcePath stays null for data URIs and
        /// TargetHandle is filled in during the second pass.
        /// </summary>
        private sealed class GltfUriReference
        {
            public required JsonObject Owner { get; init; }
            public required string PropertyName { get; init; }
            public required string SourceUri { get; init; }
            public string? SourcePath { get; set; }
            public ResourceHandle? TargetHandle { get; set; }
        }
    }

    public ProjectResourceTransfer()
    {
    }

    /// <summary>
    /// Both contexts must be open here; their generations are read now, and the batch throws later
    /// if either one changes. Registered resources are undone only by disposing the batch before
    /// Commit.
    /// </summary>
    public IProjectResourceTransferBatch BeginBatch(ProjectStorageContext source, ProjectStorageContext target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        source.ThrowIfClosed();
        target.ThrowIfClosed();
        return new ProjectResourceTransferBatch(source, source.Generation, target, target.Generation, target.ResourceManager);
    }
}
