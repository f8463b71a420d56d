/*
 * Manages GPU resources for the compositor device across several paths: SVG rasterization into
 * cached textures through a lazily created Skia canvas, reading a scene frame back into an
 * SKBitmap, and failure handling for shared NV12 publication. Scene targets, retained-frame flags
 * and NV12 and transition textures live in a CanvasGeneration; the ref properties below reach into
 * whichever generation `_canvas` currently holds. CanvasGeometryChange swaps that generation
 * transactionally: it is built from the single retained candidate, then activated on the thread
 * that created it, then either committed or disposed. Disposing before commit restores the
 * original generation if the change had been activated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using ResourceUsage = Vortice.Direct3D11.ResourceUsage;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Rendering;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Windows.Components
{
    public sealed partial class D3D11CompositorDevice : IDisposable
    {
        internal bool HasRetainedProgramFrame { get { return !_disposed && _hasRetainedProgramFrame; } }

        internal bool RasterizeSvgToCache(int sourceId, long version,
            CallaVia.Studio.Engine.Rendering.ImageCanvasRenderer renderer,
            int width, int height, float scaleX, float scaleY, float offsetX, float offsetY,
            CallaVia.Studio.Domain.Animations.SceneItemRenderContext animation)
        {
            // Once `_svgRasterUnavailable` is set, every later call returns false here, so a
            // single failure turns SVG GPU rasterization off for the life of this device.
            if (!renderer.HasSvgContent || _device == null || _svgRasterUnavailable) return false;
            try
            {
                // The Skia canvas is created on the first SVG request and reused after that, so
                // its construction cost and log line happen once per device.
                if (_svgCanvas == null)
                {
                    _svgCanvas = new D3D11SkiaCanvas(_device, _testHooks?.SvgCanvasHooks);
                    DiagnosticsLogger.Log("D3D11CompositorDevice", "SVG GPU rasterization enabled (Skia/ANGLE).");
                }
                // The cached texture can be larger than the requested size, so the TexScale values
                // below record what fraction of it holds valid pixels. For example, a 300x200
                // raster in a 512x256 texture gives 300/512 ≈ 0.586 and 200/256 ≈ 0.781.
                var cached = EnsureRasterTarget(sourceId, width, height);
                _svgCanvas.Rasterize(renderer, width, height, scaleX, scaleY,
                    offsetX, offsetY, animation, cached.Texture);
                // Tracks the largest surface size the canvas has reported across all
                // rasterizations.
                _svgSurfacePeakBytes = Math.Max(_svgSurfacePeakBytes, _svgCanvas.SurfaceBytes);
                // The version, scale and frame stamp are written only after Rasterize returns. A
                // throwing rasterization therefore never leaves the cache looking up to date.
                cached.FrameVersion = version;
                cached.TexScaleX = (float)width / cached.Width;
                cached.TexScaleY = (float)height / cached.Height;
                cached.LastUsedFrame = _frameStamp;
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // When canvas construction fails with a retirement exception, the exception
                // carries the partly built owner. Adopting it lets the dispose and counter
                // retirement below release it.
                if (ex is D3D11SkiaCanvas.ConstructionRetirementException
                    && ex is D3D11SkiaCanvas.ConstructionRetirementException rete) _svgCanvas = rete.RetirementOwner;
                _svgRasterUnavailable = true;
                // Drops the primary cached texture for this source, so a half-written raster
                // cannot be sampled later.
                RemoveCachedSource(new SourceTextureKey(sourceId,
                    SourceTextureLayer.Primary));
                var failedSvg = _svgCanvas;
                try
                {
                    // If dispose also fails, both exceptions go up together and the method does
                    // not return false. The counters are still retired in the finally block.
                    failedSvg?.Dispose();
                }
                catch (Exception disposeFailure)
                {
                    throw new AggregateException(ex, disposeFailure);
                }
                finally
                {
                    if (failedSvg != null) RetireSvgCanvasCounters(failedSvg);
                }
                // Device removal is rethrown rather than turned into a CPU fallback. Only an
                // ordinary rasterization failure on a healthy device returns false.
                if (ex is AggregateException ||
                    _device.DeviceRemovedReason.Failure) throw;
                DiagnosticsLogger.Warn("D3D11CompositorDevice",
                    $"SVG GPU rasterization disabled for this device; using CPU: {ex}");
                return false;
            }
        }
        /// <summary>
        /// True when the value lies within 0.125 of a whole number, in the range [n-0.125,
        /// n+0.125). For example, 3.9 becomes 4.025 with fraction 0.025 and counts as integral; 3.5
        /// becomes 3.625 with fraction 0.625 and does not.
        /// </summary>
        private static bool IsNearlyIntegralClipEdge(float value) =>
            value + 0.125f - MathF.Floor(value + 0.125f) < 0.25f;

        /// <summary>
        /// Cleanup hook covering every image/raster GPU field this device
        /// owns: SVG canvas, full-image raster pixel shader, raster constant
        /// buffer, and the upload textures. Failures are collected so peer
        /// cleanup still runs and all API releases are attempted.
        /// </summary>
        private void CleanupImageRasterizer(List<Exception> failures)
        {
            // The canvas is copied first, so counter retirement in the finally block still runs
            // when Dispose throws.
            if (_svgCanvas != null)
            {
                var failedSvg = _svgCanvas;
                try { _svgCanvas.Dispose(); }
                catch (Exception ex) { failures.Add(ex); }
                finally { RetireSvgCanvasCounters(failedSvg); }
            }
            // `_svgCanvas` keeps its reference after disposal. Setting this flag makes
            // RasterizeSvgToCache return early instead of reaching that disposed canvas.
            _svgRasterUnavailable = _svgCanvas != null;
            // Each resource sits in its own try block, so one failed release does not stop the
            // others; the field is cleared only when its Dispose succeeds.
            if (_imageUploads != null)
            {
                try { _imageUploads.Dispose(); _imageUploads = null; }
                catch (Exception ex) { failures.Add(ex); }
            }
            if (_imageRasterCB != null)
            {
                try { _imageRasterCB.Dispose(); _imageRasterCB = null; }
                catch (Exception ex) { failures.Add(ex); }
            }
            if (_imageRasterPS != null)
            {
                try { _imageRasterPS.Dispose(); _imageRasterPS = null; }
                catch (Exception ex) { failures.Add(ex); }
            }
        }

        /// <summary>
        /// These ref properties alias fields of the active CanvasGeneration. Reads and writes
        /// through them follow `_canvas` whenever a geometry change swaps it.
        /// </summary>
        private ref SceneRenderTarget _currentSceneTarget
        {
            get => ref _canvas.CurrentSceneTarget;
        }
        private ref SceneRenderTarget _spareSceneTarget
        {
            get => ref _canvas.SpareSceneTarget;
        }
        private ref bool _hasRetainedProgramFrame
        {
            get => ref _canvas.HasRetainedProgramFrame;
        }
        private ref bool _retainedProgramFrameIsCurrent
        {
            get => ref _canvas.RetainedProgramFrameIsCurrent;
        }
        private ref SceneOutputSource _outputFrameSource
        {
            get => ref _canvas.OutputFrameSource;
        }

        /// <summary>
        /// Returns null for any SceneOutputSource value other than Current or Spare, so callers
        /// must handle a missing output target.
        /// </summary>
        private SceneRenderTarget GetOutputSceneTarget() =>
            _outputFrameSource switch
            {
                SceneOutputSource.Current => _currentSceneTarget,
                SceneOutputSource.Spare => _spareSceneTarget,
                _ => null,
            };

        /// <summary>
        /// The caller's ref slot must be empty. Creating over an existing target throws instead of
        /// leaking its native resources.
        /// </summary>
        private void CreateSceneTarget(ref SceneRenderTarget target, bool? hdr = null)
        {
            // Every creation path, including the early throws, is paired with ExitResourceCreation
            // in the finally block.
            EnterResourceCreation();
            try
            {
                if (target != null)
                {
                    throw new InvalidOperationException(
                        "A scene render target already owns native resources.");
                }
                var device = _device
                    ?? throw new InvalidOperationException(
                        "The compositor device is unavailable.");
                var candidate = new SceneRenderTarget();
                // The target is published into the ref slot before Initialize runs. If cleanup of
                // a failed candidate also throws, the slot still holds that candidate and an
                // AggregateException carries both errors.
                target = candidate;
                try
                {
                    candidate.Initialize(device, _width, _height,
                        hdr ?? SceneHdr10Output is not null);
                }
                catch (Exception ex)
                {
                    try
                    {
                        candidate.Dispose();
                        target = null;
                    }
                    catch (Exception cleanupEx)
                    {
                        throw new AggregateException(ex, cleanupEx);
                    }
                    throw;
                }
            }
            finally
            {
                ExitResourceCreation();
            }
        }

        /// <summary>
        /// The two values are read separately, so a snapshot taken during a concurrent readback may
        /// pair a new count with old bytes.
        /// </summary>
        internal (long Count, long Bytes) GetSnapshotReadbackMetrics() =>
            (Interlocked.Read(ref _snapshotReadbackCount),
             Interlocked.Read(ref _snapshotReadbackBytes));

        // Reads back the finished current-target preview frame as a native SKBitmap
        // (BGRA 8888, premultiplied). Returns null if the device is unavailable or
        // no SDR scene target exists.
        internal unsafe SKBitmap ReadBackSnapshotBitmap(int width, int height)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
            // The cap of 16384 on either side is enforced before any GPU resource is allocated.
            if (width > 16384 || height > 16384)
                throw new ArgumentOutOfRangeException(nameof(width));

            if (_device == null || _context == null) return null;

            // Only the SDR view of the current scene target is read. If none exists, the method
            // returns null instead of throwing.
            var sourceTexture = GetSdrSceneTarget(_currentSceneTarget)?.Texture;
            if (sourceTexture == null) return null;
            var drawTarget = SceneDrawTarget
                ?? throw new InvalidOperationException(
                    "The snapshot scene draw target is unavailable.");

            using var staging = CreateOutputReadbackStaging(_device, width, height,
                Format.B8G8R8A8_UNorm);
            // At the canvas's own size the frame is copied straight to staging. Any other size is
            // first scaled by a blit into a temporary render target.
            if (width == _width && height == _height)
            {
                _context.CopyResource(staging, sourceTexture);
            }
            else
            {
                using var tempTexture = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.RenderTarget
                });
                using var tempRTV = _device.CreateRenderTargetView(tempTexture);
                try
                {
                    BlitSdrSceneToTargetCore(sourceTexture, tempRTV, width, height);
                }
                finally
                {
                    // The blit rebinds pipeline state, so this restores the scene draw target,
                    // full-canvas viewport, alpha blending and an empty shader slot 0 for later
                    // scene drawing, even when the blit throws.
                    _context.PSSetShaderResource(0, null);
                    _context.OMSetRenderTargets(drawTarget, null);
                    _context.RSSetViewport(0, 0, _width, _height);
                    _context.OMSetBlendState(_alphaBlend);
                }
                _context.CopyResource(staging, tempTexture);
            }

            var bitmap = new SKBitmap(new SKImageInfo(
                width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            try
            {
                byte* dst = (byte*)bitmap.GetPixels();
                int dstRowBytes = bitmap.RowBytes;
                if ((nint)dst == 0)
                    throw new InvalidOperationException("Snapshot pixel allocation failed.");
                // Mapping with Read stalls until the GPU has finished the copies queued above into
                // staging.
                var mapped = _context.Map(staging, 0, MapMode.Read);
                try
                {
                    // The mapped RowPitch can exceed width*4 because of driver padding, so rows
                    // are copied one by one. Each copy takes width*4 bytes from source row offset
                    // row*RowPitch to destination offset row*RowBytes.
                    int rowBytes = checked(width * 4);
                    for (int row = 0; row < height; row++)
                        Buffer.MemoryCopy(
                            (void*)(mapped.DataPointer +
                                    (nint)row * mapped.RowPitch),
                            (void*)((nint)dst + (nint)row * dstRowBytes),
                            dstRowBytes, rowBytes);
                }
                finally
                {
                    _context.Unmap(staging, 0);
                }
                // The metrics are updated only after a complete copy. For example, a 1920x1080
                // snapshot adds 8,294,400 bytes to the total.
                bitmap.SetImmutable();
                Interlocked.Add(ref _snapshotReadbackBytes,
                    checked((long)width * height * 4L));
                Interlocked.Increment(ref _snapshotReadbackCount);
                return bitmap;
            }
            catch
            {
                // On any failure after allocation the bitmap is disposed, so the caller never
                // receives a partly filled or unowned bitmap.
                bitmap.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The test hook sees every rejection. A failure is recorded only when a beforePublish
        /// callback was given and the result was not accepted. The result is returned unchanged, so
        /// callers can write `return ObserveVcamPublicationFailure(...)`.
        /// </summary>
        private GpuFrameSubmissionResult ObserveVcamPublicationFailure(
            SharedNv12Output output, int outputId, Action beforePublish,
            string boundary, GpuFrameSubmissionResult result,
            int? nativeResult = null, Exception failure = null, bool cropSource = false)
        {
            _testHooks?.SharedOutputPublicationRejected?.Invoke(outputId, boundary,
                nativeResult, failure);
            if (beforePublish != null && !result.IsAccepted)
            {
                RecordVcamPublicationFailure(output, outputId, boundary,
                    result.Status, nativeResult, failure, null, cropSource);
            }
            return result;
        }

        private static void ReleaseUnpublishedSharedOutput(
            SharedNv12Output output, Exception publicationFailure,
            bool propagateFailure)
        {
            // Releases the keyed mutex with key 0 so the producer side regains the surface after
            // an unpublished frame.
            try { output.Mutex.ReleaseSync(0UL); }
            catch (Exception releaseEx)
            {
                // With propagateFailure set, a release error is thrown, wrapped together with the
                // original publication failure if there was one. Otherwise it is only logged and
                // the caller continues.
                if (propagateFailure)
                {
                    if (publicationFailure != null)
                    {
                        throw new AggregateException(
                            "Shared NV12 publication failed and producer key 0 could not be restored.",
                            publicationFailure, releaseEx);
                    }
                    throw;
                }
                DiagnosticsLogger.Error("D3D11CompositorDevice",
                    $"Shared NV12 ReleaseSync(0) failed after rejected publication: {releaseEx}");
            }
        }

        /// <summary>
        /// Subtracts the victim's size from the cache total and counts the eviction before
        /// disposing it; it always reports true.
        /// </summary>
        private bool ReleaseEvictedSource(long bytes, IDisposable victim)
        {
            _sourceCacheBytes -= bytes;
            _sourceCacheEvictions++;
            victim.Dispose();
            return true;
        }

        /// <summary>
        /// Fills four consecutive floats: scale, X offset, Y offset, and a zero in the last slot.
        /// The target must have room for four floats.
        /// </summary>
        internal static unsafe void WriteTransitionTransform(float* target, SceneTransitionTransform transform)
        {
            target[0] = transform.Scale;
            target[1] = transform.OffsetX;
            target[2] = transform.OffsetY;
            target[3] = 0;
        }

        /// <summary>
        /// Writes the clip rectangle edges in the order left, top, right, bottom into four
        /// consecutive floats.
        /// </summary>
        internal static unsafe void WriteTransitionClip(float* target, SceneTransitionTransform transform)
        {
            target[0] = transform.ClipLeft;
            target[1] = transform.ClipTop;
            target[2] = transform.ClipRight;
            target[3] = transform.ClipBottom;
        }

        /// <summary>
        /// Same normalization as ToElementPoint, then passed through the draw scope's Unmap to
        /// reach the element's unmapped coordinate space.
        /// </summary>
        private static Point2D ToUnmappedElementPoint(Point2D pixel, ref TransitionLiveScope scope, ref SharedFrameDrawScope drawScope)
        {
            var authored = ElementTransformGeometry.ToAuthoredPoint(pixel, scope.bounds, scope.pivot, scope.rotation);
            return drawScope.t.Unmap(new Point2D((authored.X - scope.bounds.X) / scope.bounds.Width,
                (authored.Y - scope.bounds.Y) / scope.bounds.Height));
        }

        /// <summary>
        /// Converts a pixel to authored space using the scope's bounds, pivot and rotation, then
        /// normalizes it to the bounds. For example, bounds X=100 and Width=200 map authored X=150
        /// to 0.25.
        /// </summary>
        private static Point2D ToElementPoint(Point2D pixel, ref TransitionLiveScope scope)
        {
            var authored = ElementTransformGeometry.ToAuthoredPoint(pixel, scope.bounds, scope.pivot, scope.rotation);
            return new Point2D((authored.X - scope.bounds.X) / scope.bounds.Width,
                (authored.Y - scope.bounds.Y) / scope.bounds.Height);
        }

        /// <summary>
        /// A private candidate generation until committed.  Canceling after
        /// activation restores the previous generation.
        /// </summary>
        public sealed class CanvasGeometryChange : IDisposable
        {
            private readonly D3D11CompositorDevice _owner;
            private readonly CanvasGeneration _original;
            private readonly CanvasGeneration _candidate;
            private bool _activated, _completed;
            /// <summary>
            /// Records the creating thread. VerifyOwner rejects Activate, Commit and a pending
            /// Dispose from any other thread.
            /// </summary>
            private readonly int _threadId = Environment.CurrentManagedThreadId;

            internal CanvasGeometryChange(D3D11CompositorDevice owner)
            {
                _owner = owner;
                _original = owner._canvas;
                // Single requires exactly one retained generation and throws if there are zero or
                // several, so one prepared candidate must exist before the transaction is built.
                _candidate = owner._retainedCanvasGenerations.Single();
            }
            public bool IsCommitted { get; private set; }
            /// <summary>
            /// Hands both generations to device-level retention, releases whichever generation is
            /// active now, and marks the transaction completed so a later Dispose does nothing.
            /// </summary>
            internal void TransferToDeviceCleanup()
            {
                _owner.RetainCanvasGeneration(_original);
                _owner.RetainCanvasGeneration(_candidate);
                _owner.ReleaseCanvasGeneration(_owner._canvas);
                _completed = true;
                _owner._canvasGeometryChange = null;
            }
            private void VerifyOwner()
            {
                if (Environment.CurrentManagedThreadId != _threadId)
                    throw new InvalidOperationException(
                        "Canvas geometry must settle on its preparing graphics thread.");
                ObjectDisposedException.ThrowIf(_owner._disposed, _owner);
                // Fails once the owner's current transaction has been cleared or replaced, so a
                // stale transaction cannot alter the canvas.
                if (!ReferenceEquals(_owner._canvasGeometryChange, this))
                    throw new InvalidOperationException(
                        "The canvas transaction no longer owns admission.");
            }
            public void Activate()
            {
                VerifyOwner();
                if (_activated || _completed) throw new InvalidOperationException(
                    "The canvas transaction has already activated or settled.");
                _owner._testHooks?.CanvasGeometryStage?.Invoke("BeforeActivate");
                // Pipeline views are unbound before the swap so nothing stays bound to the
                // outgoing generation's resources. The output scale constant buffer is then
                // refreshed for the new dimensions.
                _owner.UnbindPipelineViews();
                _owner._canvas = _candidate;
                _activated = true;
                _owner.UpdateOutputScaleCB();
            }
            public void Commit()
            {
                VerifyOwner();
                if (!_activated || _completed) throw new InvalidOperationException(
                    "An activated canvas transaction is required.");
                // Commit requires a prior Activate. It keeps the candidate as the live canvas,
                // gives up the transaction slot, then retires the original after unbinding views.
                IsCommitted = true;
                _completed = true;
                _owner.RetainCanvasGeneration(_original);
                _owner.ReleaseCanvasGeneration(_candidate);
                _owner._canvasGeometryChange = null;
                _owner.UnbindPipelineViews();
                _owner.RetireCanvasGeneration(_original);
            }
            public void Dispose()
            {
                // A completed transaction disposes as a no-op. That check comes before
                // VerifyOwner, so a settled transaction can be disposed from any thread.
                if (_completed) return;
                VerifyOwner();
                _owner.UnbindPipelineViews();
                // Only an activated change has replaced `_canvas`; for one never activated,
                // disposing just retires the unused candidate.
                if (_activated)
                {
                    _owner._canvas = _original;
                    _owner.UpdateOutputScaleCB();
                }
                _completed = true;
                _owner._canvasGeometryChange = null;
                _owner.RetireCanvasGeneration(_candidate);
            }
        }

        private sealed partial class CanvasGeneration : IDisposable
        {
            internal readonly long Sequence;
            internal readonly int Width;
            internal readonly int Height;

            internal Vortice.Direct3D11.ID3D11RenderTargetView SceneDrawTarget;
            internal Vortice.Direct3D11.ID3D11Texture2D Staging;
            internal Vortice.Direct3D11.ID3D11Texture2D Nv12OutY;
            internal Vortice.Direct3D11.ID3D11UnorderedAccessView Nv12OutYUav;
            internal Vortice.Direct3D11.ID3D11Texture2D Nv12OutUV;
            internal Vortice.Direct3D11.ID3D11UnorderedAccessView Nv12OutUVUav;
            /// <summary>
            /// Three staging slots let NV12 readback rotate among copies; the metadata and drop
            /// flags are indexed by the same slot.
            /// </summary>
            internal Vortice.Direct3D11.ID3D11Texture2D[] Nv12StagingYRing = new Vortice.Direct3D11.ID3D11Texture2D[3];
            internal Vortice.Direct3D11.ID3D11Texture2D[] Nv12StagingUVRing = new Vortice.Direct3D11.ID3D11Texture2D[3];
            internal Nv12FrameMetadata[] Nv12StagingMetadata = new Nv12FrameMetadata[3];
            internal bool[] Nv12StagingAllowsDrop = new bool[3];
            /// <summary>
            /// ReadbackSlot and ReadbackAttemptGeneration use -1, and CpuReadbackEpoch uses
            /// long.MinValue, as their no-readback-yet values; CreateNv12OutputTextures resets them
            /// all.
            /// </summary>
            internal int StagingWriteIdx, CpuReadbackStagedCount, ReadbackSlot = -1;
            internal long ReadbackAttemptGeneration = -1;
            internal Nv12FrameMetadata CurrentNv12Metadata;
            internal Nv12ReadbackResult CachedNv12Readback;
            internal byte[] Nv12ReadbackBuffer = Array.Empty<byte>();
            internal Nv12ReadbackStatus Nv12ConversionStatus;
            internal long CpuReadbackEpoch = long.MinValue;
            internal bool HasCurrentNv12Conversion;

            internal Vortice.Direct3D11.ID3D11Texture2D TransRT_A, TransRT_B;
            internal Vortice.Direct3D11.ID3D11RenderTargetView TransRTV_A, TransRTV_B;
            internal Vortice.Direct3D11.ID3D11ShaderResourceView TransSRV_A, TransSRV_B;
            internal Vortice.Direct3D11.ID3D11ShaderResourceView Nv12OutYSrv;
            internal Vortice.Direct3D11.ID3D11ShaderResourceView Nv12OutUVSrv;
            internal Vortice.Direct3D11.ID3D11Texture2D VcamRtNv12;
            internal Vortice.Direct3D11.ID3D11Texture2D VcamStagingNv12;
            internal Vortice.Direct3D11.ID3D11RenderTargetView VcamYRtv;
            internal Vortice.Direct3D11.ID3D11RenderTargetView VcamUVRtv;
            internal SceneRenderTarget CurrentSceneTarget, SpareSceneTarget;
            internal bool HasRetainedProgramFrame, RetainedProgramFrameIsCurrent;
            internal SceneOutputSource OutputFrameSource;
            internal GpuProgramFrameMetadata CurrentProgramFrame;

            public CanvasGeneration(int width, int height, long sequence)
            {
                Sequence = sequence;
                Width = width;
                Height = height;
            }

            /// <summary>
            /// Creation order is scene target, optional spare target, BGRA staging, NV12 targets
            /// and their views, then optional transition targets. The stage callback reports each
            /// step as it completes.
            /// </summary>
            internal void Initialize(Vortice.Direct3D11.ID3D11Device device, bool hdr,
                bool retained, bool transitions, Action<string> stage = null)
            {
                CurrentSceneTarget = new SceneRenderTarget();
                CurrentSceneTarget.Initialize(device, Width, Height, hdr);
                stage?.Invoke("SceneTarget");
                // A spare scene target exists only when retained frames are requested; otherwise
                // SpareSceneTarget stays null.
                if (retained)
                {
                    SpareSceneTarget = new SceneRenderTarget();
                    SpareSceneTarget.Initialize(device, Width, Height, hdr);
                }
                CreateStagingTexture(device);
                stage?.Invoke("BgraStaging");
                CreateNv12OutputTextures(device);
                stage?.Invoke("Nv12Targets");
                // A null view is turned into an exception here, so a generation that finishes
                // Initialize always has both NV12 shader views.
                Nv12OutYSrv = device.CreateShaderResourceView(Nv12OutY) ??
                    throw new InvalidOperationException("Canvas Y view allocation failed.");
                Nv12OutUVSrv = device.CreateShaderResourceView(Nv12OutUV) ??
                    throw new InvalidOperationException("Canvas UV view allocation failed.");
                if (transitions) EnsureTransitionRenderTargets(device, hdr);
                stage?.Invoke("Prepared");
            }

            private void CreateStagingTexture(Vortice.Direct3D11.ID3D11Device device)
            {
                Staging = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging,
                    CPUAccessFlags = CpuAccessFlags.Read
                });
            }

            private void CreateNv12OutputTextures(Vortice.Direct3D11.ID3D11Device device)
            {
                Nv12OutY = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1, Format = Format.R8_UNorm,
                    SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource
                });
                Nv12OutYUav = device.CreateUnorderedAccessView(Nv12OutY);

                // The UV plane is half width and half height, with two channels per texel,
                // matching 4:2:0 chroma. Odd dimensions are truncated, so 1919 wide gives 959.
                Nv12OutUV = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)(Width / 2), Height = (uint)(Height / 2), MipLevels = 1, ArraySize = 1, Format = Format.R8G8_UNorm,
                    SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource
                });
                Nv12OutUVUav = device.CreateUnorderedAccessView(Nv12OutUV);

                for (int j = 0; j < 3; j++)
                {
                    Nv12StagingYRing[j] = device.CreateTexture2D(new Texture2DDescription
                    {
                        Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1, Format = Format.R8_UNorm,
                        SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging,
                        CPUAccessFlags = CpuAccessFlags.Read
                    });
                    Nv12StagingUVRing[j] = device.CreateTexture2D(new Texture2DDescription
                    {
                        Width = (uint)(Width / 2), Height = (uint)(Height / 2), MipLevels = 1, ArraySize = 1, Format = Format.R8G8_UNorm,
                        SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging,
                        CPUAccessFlags = CpuAccessFlags.Read
                    });
                }
                StagingWriteIdx = 0;
                CpuReadbackStagedCount = 0;
                ReadbackSlot = -1;
                ReadbackAttemptGeneration = -1;
                CurrentNv12Metadata = default;
                CachedNv12Readback = Nv12ReadbackResult.NotReady();
                CpuReadbackEpoch = long.MinValue;
                // Sized for one full NV12 frame: Y is Width*Height bytes plus half that again for
                // UV. For example, 1920x1080 gives 3,110,400 bytes; `checked` throws on overflow.
                Nv12ReadbackBuffer = new byte[checked(Width * Height * 3) / 2];
                Array.Clear(Nv12StagingMetadata);
                Array.Clear(Nv12StagingAllowsDrop);
                Nv12ConversionStatus = Nv12ReadbackStatus.NotInitialized;
                HasCurrentNv12Conversion = false;
            }

            internal void CreateVCamOutputTextures(Vortice.Direct3D11.ID3D11Device device)
            {
                VcamRtNv12 = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
                    Format = Format.NV12, SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.RenderTarget,
                    MiscFlags = ResourceOptionFlags.None
                });
                VcamStagingNv12 = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
                    Format = Format.NV12, SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
                    BindFlags = 0,
                    MiscFlags = ResourceOptionFlags.None
                });
                // Two render target views over one NV12 texture: R8 writes the luma plane and R8G8
                // writes the interleaved chroma plane.
                VcamYRtv = device.CreateRenderTargetView(VcamRtNv12, new RenderTargetViewDescription
                {
                    Format = Format.R8_UNorm,
                    ViewDimension = RenderTargetViewDimension.Texture2D
                });
                VcamUVRtv = device.CreateRenderTargetView(VcamRtNv12, new RenderTargetViewDescription
                {
                    Format = Format.R8G8_UNorm,
                    ViewDimension = RenderTargetViewDimension.Texture2D
                });
            }
            internal void EnsureTransitionRenderTargets(Vortice.Direct3D11.ID3D11Device device, bool hdr)
            {
                // Creation is skipped when targets already exist, so repeated calls keep the
                // format chosen first, even if hdr differs.
                if (TransRT_A != null) return;
                var desc = new Texture2DDescription
                {
                    Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
                    Format = hdr ? Format.R16G16B16A16_Float : Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
                };
                TransRT_A = device.CreateTexture2D(desc);
                TransRT_B = device.CreateTexture2D(desc);
                TransRTV_A = device.CreateRenderTargetView(TransRT_A);
                TransRTV_B = device.CreateRenderTargetView(TransRT_B);
                TransSRV_A = device.CreateShaderResourceView(TransRT_A);
                TransSRV_B = device.CreateShaderResourceView(TransRT_B);
            }
        }
    }
}
