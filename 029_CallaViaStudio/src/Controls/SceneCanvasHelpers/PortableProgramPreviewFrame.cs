/*
 * Copies Program output frames, leased from a DMA-BUF or IOSurface frame source, into an SKImage
 * for the preview. The image is reused while the same source reports the same frame version and
 * generation. Each instance serves one backend kind, chosen by its constructor, and the other Read
 * overload throws. Every call checks owner access first. When an import failure needs quarantine,
 * the lease is handed to quarantine instead of being disposed, and the captured exception is
 * rethrown by every later Read and by Dispose.
 */
using System;
using System.Runtime.ExceptionServices;
using SkiaSharp;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Compositor;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal sealed class PortableProgramPreviewFrame : IDisposable
{
    private readonly IDmaBufCompositorBackend _dmaBufImporter;
    private readonly IIosurfaceCompositorBackend _iosurfaceImporter;
    private readonly CompositorRenderAccess _renderAccess;
    /// <summary>
    /// Source, frame version and generation of the cached _image; InvalidateImage resets all of
    /// them together.
    /// </summary>
    private object _source;
    private SKImage _image;
    private long _version;
    private long _generation;
    /// <summary>
    /// Set when a failure needs quarantine; from then on Read and Dispose only rethrow it.
    /// </summary>
    private ExceptionDispatchInfo _completionFailure;
    private bool _disposed;

    internal PortableProgramPreviewFrame(IDmaBufCompositorBackend borrowedImporter)
    {
        _dmaBufImporter = borrowedImporter ??
            throw new ArgumentNullException(nameof(borrowedImporter));
        // Access is obtained with ForCurrentThread, and VerifyOwner checks calls against it.
        _renderAccess = CompositorRenderAccess.ForCurrentThread();
    }

    internal PortableProgramPreviewFrame(
        IIosurfaceCompositorBackend borrowedImporter,
        CompositorRenderAccess renderAccess)
    {
        _iosurfaceImporter = borrowedImporter ??
            throw new ArgumentNullException(nameof(borrowedImporter));
        _renderAccess = renderAccess ??
            throw new ArgumentNullException(nameof(renderAccess));
    }

    internal SKImage Read(IDmaBufFrameSource source)
    {
        // Owner access is checked first, then a stored failure is rethrown, then disposal is
        // checked.
        VerifyOwner();
        _completionFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(source);
        IDmaBufCompositorBackend importer = _dmaBufImporter
            ?? throw new InvalidOperationException(
                "This Program consumer requires an IOSurface source.");
        DmaBufFrameReadLease lease = default;
        // With no frame available the cached image is disposed and null is returned, so the caller
        // never gets a stale frame.
        if (!source.TryAcquireDmaBufFrame(out lease))
        {
            InvalidateImage();
            return null;
        }

        // Records whether the lease went to quarantine; if it did, the finally block must not
        // dispose it.
        bool transferred = false;
        try
        {
            DmaBufFrameDescriptor frame = lease.Frame;
            frame.Validate();
            frame = lease.Frame;
            if (!importer.CanImportDmaBufFrame(ref frame))
                throw new NotSupportedException(
                    "The preview graphics context cannot import this Program DMA-BUF frame.");
            // Cache hit: same source instance, same frame version and same resource generation
            // (for example version 7 and generation 2 on both reads) returns the same SKImage.
            // This object still owns the image and disposes it on the next miss, an empty read or
            // Dispose, so callers must not keep or dispose it.
            if (_image != null && ReferenceEquals(_source, source) &&
                _version == lease.FrameVersion &&
                _generation == lease.Identity.ResourceGeneration)
            {
                return _image;
            }

            // The old image is disposed before the copy, so if the copy throws the cache is left
            // empty.
            InvalidateImage();
            frame = lease.Frame;
            _image = importer.CopyDmaBufFrame(ref frame);
            _source = source;
            _version = lease.FrameVersion;
            _generation = lease.Identity.ResourceGeneration;
            return _image;
        }
        catch (Exception exception) when (
            CompositorResourceQuarantine.RequiresQuarantine(exception))
        {
            // Only exceptions selected by RequiresQuarantine get here; others propagate with the
            // lease disposed normally and no stored failure.
            transferred = true;
            _source = source;
            _completionFailure = ExceptionDispatchInfo.Capture(exception);
            CompositorResourceQuarantine.Retain(this, exception);
            try { lease.Quarantine(exception); }
            catch (Exception cleanupFailure)
            {
                // If quarantining the lease also fails, both exceptions are reported together;
                // otherwise the original is rethrown with its stack intact.
                throw new AggregateException(
                    "Program preview GPU completion and lease quarantine both failed.",
                    exception,
                    cleanupFailure);
            }
            throw;
        }
        finally
        {
            if (!transferred) lease.Dispose();
        }
    }

    /// <summary>
    /// Same flow as the DMA-BUF overload, with the lease's owner generation as the generation part
    /// of the cache key.
    /// </summary>
    internal SKImage Read(IIosurfaceFrameSource source)
    {
        VerifyOwner();
        _completionFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(source);
        IIosurfaceCompositorBackend importer = _iosurfaceImporter
            ?? throw new InvalidOperationException(
                "This Program consumer requires a DMA-BUF source.");
        IosurfaceFrameReadLease lease = default;
        if (!source.TryAcquireIosurfaceFrame(out lease))
        {
            InvalidateImage();
            return null;
        }

        bool transferred = false;
        try
        {
            IosurfaceFrameDescriptor frame = lease.Frame;
            frame.Validate();
            frame = lease.Frame;
            if (!importer.CanImportIosurfaceFrame(ref frame))
                throw new NotSupportedException(
                    "The preview graphics context cannot import this Program IOSurface frame.");
            if (_image != null && ReferenceEquals(_source, source) &&
                _version == lease.FrameVersion &&
                _generation == lease.Identity.OwnerGeneration)
            {
                return _image;
            }

            InvalidateImage();
            frame = lease.Frame;
            _image = importer.CopyIosurfaceFrame(ref frame);
            _source = source;
            _version = lease.FrameVersion;
            _generation = lease.Identity.OwnerGeneration;
            return _image;
        }
        catch (Exception exception) when (
            CompositorResourceQuarantine.RequiresQuarantine(exception))
        {
            transferred = true;
            _source = source;
            _completionFailure = ExceptionDispatchInfo.Capture(exception);
            CompositorResourceQuarantine.Retain(this, exception);
            try { lease.Quarantine(exception); }
            catch (Exception cleanupFailure)
            {
                throw new AggregateException(
                    "Program preview GPU completion and lease quarantine both failed.",
                    exception,
                    cleanupFailure);
            }
            throw;
        }
        finally
        {
            if (!transferred) lease.Dispose();
        }
    }

    private void InvalidateImage()
    {
        _image?.Dispose();
        _image = null;
        _source = null;
        // Zeroing version and generation goes with nulling the image, which on its own already
        // makes the cache check miss.
        _version = _generation = 0;
    }

    private void VerifyOwner() => _renderAccess.VerifyAccess();

    public void Dispose()
    {
        VerifyOwner();
        // A stored failure is rethrown before the disposed check, so an instance that hit a
        // quarantine failure is never marked disposed here; otherwise repeated calls do nothing
        // after the first.
        _completionFailure?.Throw();
        if (_disposed) return;
        InvalidateImage();
        _disposed = true;
    }
}
