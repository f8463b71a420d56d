/*
 * Copies the resources referenced by scene elements or backgrounds from one project storage
 * context to another. Both contexts are fixed at construction and must be open. Each copy runs in
 * a batch from the resource transfer; the batch is committed only after the copy succeeds and is
 * disposed in every case. The single-item methods use one batch each, while BeginCopyBatch lets a
 * caller group several copies under one commit.
 */
using System;
using System.Buffers;
using System.Threading.Tasks;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;
using System.Collections.Immutable;

namespace CallaVia.Studio.Services;

public sealed class ContextResourceCopyService : IResourceCopyService
{
    private readonly ProjectStorageContext _source;
    private readonly ProjectStorageContext _target;
    private readonly IProjectResourceTransfer _resourceTransfer;

    public ContextResourceCopyService(
        ProjectStorageContext source,
        ProjectStorageContext target,
        IProjectResourceTransfer resourceTransfer)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _resourceTransfer = resourceTransfer ?? throw new ArgumentNullException(nameof(resourceTransfer));
        _source.ThrowIfClosed();
        _target.ThrowIfClosed();
    }

    public async Task<SceneElementDto> CopyElementResourcesAsync(
        SceneElementDto dto,
        string sourceBasePath,
        string targetBasePath)
    {
        // await using disposes the batch even when the copy throws. Commit is skipped in that
        // case, so uncommitted work is left to the inner batch's disposal.
        await using var batch = BeginCopyBatch();
        // The single-item methods pass CancellationToken.None, so they cannot be cancelled.
        var copied = await batch.CopyElementResourcesAsync(dto, sourceBasePath, targetBasePath, System.Threading.CancellationToken.None);
        // Commit must come after the awaited copy and before disposal.
        batch.Commit();
        return copied;
    }

    public async Task<ResourceReference> CopyBackgroundResourceAsync(
        ResourceReference backgroundResource,
        string sourceResourceBasePath,
        string targetBasePath)
    {
        await using var batch = BeginCopyBatch();
        var copied = await batch.CopyBackgroundResourceAsync(
            backgroundResource,
            sourceResourceBasePath,
            targetBasePath,
            System.Threading.CancellationToken.None);
        batch.Commit();
        return copied;
    }

    public IResourceCopyBatch BeginCopyBatch()
    {
        // Checked again for every batch, because either context may have closed after
        // construction.
        _source.ThrowIfClosed();
        _target.ThrowIfClosed();
        // The batch keeps the target context so it can check each caller's target path against it.
        return new Batch(_target, _resourceTransfer.BeginBatch(_source, _target));
    }

    private sealed class Batch : IResourceCopyBatch
    {
        private readonly ProjectStorageContext _target;
        private readonly IProjectResourceTransferBatch _inner;

        public Batch(ProjectStorageContext target, IProjectResourceTransferBatch inner)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public Task<SceneElementDto> CopyElementResourcesAsync(
            SceneElementDto dto,
            string sourceBasePath,
            string targetBasePath,
            System.Threading.CancellationToken cancellationToken)
        {
            // targetBasePath is only validated, never forwarded. The inner batch was created with
            // the target context and writes there whatever path is given.
            ValidateTargetPath(targetBasePath);
            return _inner.CopyElementAsync(dto, sourceBasePath, cancellationToken);
        }

        public Task<ResourceReference> CopyBackgroundResourceAsync(
            ResourceReference backgroundResource,
            string sourceResourceBasePath,
            string targetBasePath,
            System.Threading.CancellationToken cancellationToken)
        {
            ValidateTargetPath(targetBasePath);
            return _inner.CopyBackgroundAsync(backgroundResource, sourceResourceBasePath, cancellationToken);
        }

        /// <summary>
        /// Commit and disposal are forwarded unchanged to the inner transfer batch.
        /// </summary>
        public void Commit() => _inner.Commit();

        public ValueTask DisposeAsync() => _inner.DisposeAsync();

        private void ValidateTargetPath(string targetBasePath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(targetBasePath);
            // A path that does not match the captured target's resource base path throws, instead
            // of letting resources land in a context the caller did not name.
            if (!ResourcePath.PathsEqual(targetBasePath, _target.ResourceBasePath))
            {
                throw new InvalidOperationException(
                    "Resource copy target path does not match the captured target storage context.");
            }
        }
    }
}
