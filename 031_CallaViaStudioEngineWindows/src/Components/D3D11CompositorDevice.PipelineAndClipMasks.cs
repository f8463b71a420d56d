using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Vortice.D3DCompiler;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Windows.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg;
using SkiaSharp;
using CallaVia.Studio.Engine.Interfaces;
using Point = System.Drawing.Point;
namespace CallaVia.Studio.Engine.Windows.Components;

public sealed partial class D3D11CompositorDevice : IDisposable
{
    #region Properties
    public Hdr10OutputSettings? SceneHdr10Output { get; }

    /// <summary>
    /// This is null when there is no current scene target.
    /// </summary>
    internal ID3D11Texture2D? ProgramRenderTarget => _currentSceneTarget?.Texture;

    /// <summary>
    /// This is a ref return, so writes through it go straight into the canvas storage.
    /// </summary>
    private ref GpuProgramFrameMetadata _currentProgramFrame => ref _canvas.CurrentProgramFrame;

    internal GpuProgramFrameMetadata CurrentProgramFrame => _currentProgramFrame;

    internal ID3D11PixelShader? ColorCorrectHdrPS => _colorCorrectHdrPS;

    /// <summary>
    /// Marks the scene changed and returns the HDR BGRA shader when the scene
    /// renders HDR10 output, otherwise the plain BGRA copy shader.
    /// </summary>
    private ID3D11PixelShader? SceneBgraShader
    {
        get
        {
            // Reading this property has a side effect. Every read marks the scene changed, even
            // when the shader is not used.
            MarkSceneChanged();
            return SceneHdr10Output is null ? _bgraCopyPS : _bgraHdrPS;
        }
    }
    #endregion

    #region Create Render State
    /// <summary>
    /// Creates sampler, blend, rasterizer, and depth-stencil states and the
    /// constant buffers used by the pipeline.
    /// </summary>
    private void CreatePipelineStates()
    {
        _sampler = _device.CreateSamplerState(new SamplerDescription
        {
            // Anisotropic filtering interpolates with screen-space derivatives
            // (ddx/ddy), which are undefined at a texture's discard edge, so the
            // reads diverge across GPU architectures while the CPU path stays
            // deterministic. Bilinear interpolation is derivative-free and keeps parity.
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp,
            AddressW = TextureAddressMode.Clamp
        });

        // Standard "over" blend for straight (non-premultiplied) source alpha.
        // Alpha = src.A + dst.A*(1-src.A) gives the result a real alpha
        // instead of a constant 1.
        BlendDescription blendDesc = new BlendDescription();
        blendDesc.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.SourceAlpha,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One,
            DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All
        };
        _alphaBlend = _device.CreateBlendState(blendDesc);

        // Premultiplied source-over for offscreen blend-mode layers.
        BlendDescription premultipliedDesc = new BlendDescription();
        premultipliedDesc.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One,
            DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All
        };
        _premulAlphaBlend = _device.CreateBlendState(premultipliedDesc);

        // Reusing the premultiplied description changes only the colour source factor to 1 -
        // destination colour. The alpha factors and the destination factor stay as in the
        // premultiplied state above.
        premultipliedDesc.RenderTarget[0].SourceBlend = Blend.InverseDestinationColor;
        _inverseMaskBlend = _device.CreateBlendState(premultipliedDesc);

        _rasterizer = _device.CreateRasterizerState(new RasterizerDescription
        {
            CullMode = CullMode.None,
            FillMode = FillMode.Solid
        });
        _quadDepthStencil = _device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = false, StencilEnable = false
        });

        _sourceCB = _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)(System.Runtime.CompilerServices.Unsafe.SizeOf<SourceConstants>()), BindFlags = BindFlags.ConstantBuffer, Usage = ResourceUsage.Dynamic, CPUAccessFlags = CpuAccessFlags.Write
        });
        _uyvyCB = _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)(System.Runtime.CompilerServices.Unsafe.SizeOf<UyvyConstants>()), BindFlags = BindFlags.ConstantBuffer, Usage = ResourceUsage.Dynamic, CPUAccessFlags = CpuAccessFlags.Write
        });
        _cameraPlaneCB = _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)CameraPlaneNormalizer.ConstantsSize,
            BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write
        });
        _mediaToneMapCB = _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)(System.Runtime.CompilerServices.Unsafe.SizeOf<MediaToneMapConstants>()),
            BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write
        });
        _outputScaleCB = _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)(System.Runtime.CompilerServices.Unsafe.SizeOf<OutputScaleConstants>()),
            BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write
        });
        // This must follow buffer creation and needs _width and _height already set. A zero size
        // would store infinite inverse values.
        UpdateOutputScaleCB();

        _filterCB = _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)(System.Runtime.CompilerServices.Unsafe.SizeOf<CameraFilterConstants>()), BindFlags = BindFlags.ConstantBuffer, Usage = ResourceUsage.Dynamic, CPUAccessFlags = CpuAccessFlags.Write
        });
        // 80 bytes is a multiple of 16, as Direct3D 11 constant buffers require.
        _transitionCB = _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = 80, BindFlags = BindFlags.ConstantBuffer, Usage = ResourceUsage.Dynamic, CPUAccessFlags = CpuAccessFlags.Write
        });
    }

    /// <summary>
    /// Eagerly pre-creates the transition render targets so a first
    /// transition frame does not stall on a cold resource allocation.
    /// </summary>
    private void EnsureTransitionRenderTargets()
    {
        _canvas.EnsureTransitionRenderTargets(_device, SceneHdr10Output is not null);
    }
    #endregion

    #region Ensure Textures
    private void EnsureNv12CopyTexture(int w, int h)
    {
        // Unlike the BGRA upload texture, this one is recreated on any size change, whether
        // smaller or larger. Sampling an NV12 copy relies on the texture matching the frame
        // exactly.
        if (_nv12CopyTex is not null && _nv12CopyW == w && _nv12CopyH == h) return;
        // The plane views are released before the texture they view. They are left null and
        // recreated outside this method for the new texture.
        _nv12CopyYSrv?.Dispose(); _nv12CopyYSrv = null;
        _nv12CopyUVSrv?.Dispose(); _nv12CopyUVSrv = null;
        _nv12CopyTex?.Dispose();
        _nv12CopyTex = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource
        });
        _nv12CopyW = w; _nv12CopyH = h;
    }

    private void EnsureBgraTexture(int w, int h)
    {
        // Reuse holds whenever the existing texture covers the request in both dimensions. The
        // texture is never shrunk.
        if (_bgraUploadTex is not null && _bgraUploadW >= w && _bgraUploadH >= h) return;
        // The upload texture only grows, to the largest frame seen so far, so
        // alternating frame sizes do not recreate the texture and its view
        // every frame.
        w = Math.Max(w, _bgraUploadW);
        h = Math.Max(h, _bgraUploadH);
        // The view is released before the texture and recreated below for the new texture.
        _bgraUploadSrv?.Dispose();
        _bgraUploadTex?.Dispose();
        _bgraUploadTex = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write
        });
        _bgraUploadSrv = _device.CreateShaderResourceView(_bgraUploadTex);
        _bgraUploadW = w; _bgraUploadH = h;
    }

    /// <summary>
    /// Acquires a keyed mutex and reports success only when the acquisition
    /// returned zero, so a timeout is never treated as lock ownership.
    /// </summary>
    internal static bool TryAcquireKeyedMutex(IDXGIKeyedMutex? mutex, ulong key, int timeoutMs = 0)
        => AcquireKeyedMutex(mutex, key, timeoutMs) == 0;
    #endregion

    #region Shader Bindings
    /// <summary>
    /// Updates the source constant buffer with the destination rect, opacity,
    /// texture scale, texture offset, and rotation. Called once per element
    /// before drawing its quad. texScale defaults to identity (1,1).
    ///
    /// rotationDeg is in degrees, clockwise; a zero angle matches an unrotated
    /// element. rtAspect is the render target width/height used to keep
    /// rotation a true circle instead of an ellipse; a non-positive value is
    /// treated as 1.
    ///
    /// texOffset-X/Y, in normalized source-UV units, shift the source read
    /// origin and are divided by the matching texture scale.
    /// </summary>
    internal unsafe void UpdateSourceCB(float dx, float dy, float dw, float dh, float opacity,
        float texScaleX = 1f, float texScaleY = 1f, float rotationDeg = 0f, float rtAspect = 1f,
        float texOffsetX = 0f, float texOffsetY = 0f)
    {
        var (sin, cosv) = CallaVia.Studio.Domain.ElementTransformGeometry.NativeRotationComponents(rotationDeg);
        // WriteDiscard hands back fresh memory, so the whole struct must be written each time. Any
        // field left unset would be undefined.
        MappedSubresource map = _context.Map(_sourceCB, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        SourceConstants sc = new()
        {
            DstX = dx, DstY = dy, DstW = dw, DstH = dh, Opacity = opacity,
            TexScaleX = texScaleX, TexScaleY = texScaleY,
            TexOffsetX = texScaleX > 0f ? texOffsetX / texScaleX : 0f,
            RotSin = sin, RotCos = cosv,
            RotAspect = rtAspect <= 0f ? 1f : rtAspect,
            TexOffsetY = texScaleY > 0f ? texOffsetY / texScaleY : 0f
        };
        System.Runtime.CompilerServices.Unsafe.Write(map.DataPointer.ToPointer(), sc);
        _context.Unmap(_sourceCB, 0);
    }

    /// <summary>
    /// Computes the texture scale and offset that make a source cover the
    /// output (aspect fill), cropping the excess dimension and centering it.
    /// Equal aspects and non-positive sizes return the identity mapping.
    /// </summary>
    internal static (float TexScaleX, float TexScaleY, float TexOffsetX, float TexOffsetY)
        ComputeAspectFillSourceRect(int sourceWidth, int sourceHeight, int outputWidth, int outputHeight)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0 || outputWidth <= 0 || outputHeight <= 0)
        {
            return (1f, 1f, 0f, 0f);
        }

        float sourceAspect = sourceWidth / (float)sourceHeight;
        float outputAspect = outputWidth / (float)outputHeight;
        if (sourceAspect > outputAspect)
        {
            // Source is wider than the output: sample horizontally compressed.
            float texScaleX = outputAspect / sourceAspect;
            // Example: a 1920x1080 source (1.778) on a 4:3 output (1.333) gives scale 0.75. The
            // offset is 0.125, cropping 12.5% from each side.
            return (texScaleX, 1f, (1f - texScaleX) * 0.5f, 0f);
        }

        if (sourceAspect < outputAspect)
        {
            // Source is taller than the output: sample vertically compressed.
            float texScaleY = sourceAspect / outputAspect;
            // Example: a 4:3 source on a 16:9 output gives scale 0.75 and offset 0.125 top and
            // bottom.
            return (1f, texScaleY, 0f, (1f - texScaleY) * 0.5f);
        }

        return (1f, 1f, 0f, 0f);
    }


    private unsafe void UpdateOutputScaleCB()
    {
        MappedSubresource map = _context.Map(_outputScaleCB, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        OutputScaleConstants value = new()
        {
            SourceWidth = _width,
            SourceHeight = _height,
            InverseSourceWidth = 1f / _width,
            InverseSourceHeight = 1f / _height
        };
        System.Runtime.CompilerServices.Unsafe.Write(map.DataPointer.ToPointer(), value);
        _context.Unmap(_outputScaleCB, 0);
    }


    #endregion

    #region Copy Plane Helper
    /// <summary>
    /// Copies one image plane, honoring a source stride and a destination
    /// pitch, without ever reading past the end of a source row. When strides
    /// match the whole plane is copied at once.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static unsafe void CopyPlane(byte* src, int srcStride, int rows,
        byte* dst, int dstPitch, int bytesPerPixel)
    {
        if (src is null || dst is null || rows <= 0 || srcStride <= 0 || dstPitch <= 0)
        {
            return;
        }

        // Each row copies the smaller of the two widths. A source row is never read past its
        // stride, and a destination row is never written past its pitch.
        int rowBytes = Math.Min(srcStride, dstPitch);
        if (srcStride == dstPitch)
        {
            // Fully contiguous — one memcpy.
            System.Buffer.MemoryCopy(src, dst, (long)dstPitch * rows, (long)srcStride * rows);
            return;
        }

        for (int rowIndex = 0; rowIndex < rows; rowIndex++)
        {
            System.Buffer.MemoryCopy(
                src + (long)rowIndex * srcStride,
                dst + (long)rowIndex * dstPitch,
                (long)dstPitch,
                (long)rowBytes);
        }
    }
    #endregion

    #region Lifecycle
    private void EnterResourceCreation()
    {
        lock (_disposeLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // checked turns a counter overflow into an exception instead of wrapping to a negative
            // count.
            _resourceCreatorsInFlight = checked(_resourceCreatorsInFlight + 1);
        }
    }

    private void ExitResourceCreation()
    {
        lock (_disposeLock)
        {
            if (_resourceCreatorsInFlight <= 0)
            {
                throw new InvalidOperationException(
                    "D3D11 resource-creator admission count underflow.");
            }

            --_resourceCreatorsInFlight;
            // This wakes Dispose only once the last in-flight creator leaves after disposal began.
            if (_disposed && _resourceCreatorsInFlight == 0)
            {
                Monitor.PulseAll(_disposeLock);
            }
        }
    }

    internal void UnbindPipelineViews()
    {
        if (_context is null)
        {
            return;
        }

        // Clear the bound render target and the first six pixel-shader
        // resource slots so no later path retains a bound resource.
        _context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        // Pixel-shader slots 0 through 5 are cleared.
        _context.PSUnsetShaderResources(0, 6);
    }

    /// <summary>
    /// Releases COM objects. Marks the compositor disposed, waits until no
    /// other thread is inside a resource-creating method, and closes preview
    /// admission before cleanup.
    /// </summary>

    public void Dispose()
    {
        lock (_disposeLock)
        {
            // A repeated Dispose returns immediately only after cleanup has run.
            if (_cleanupCompleted)
            {
                return;
            }
            _disposed = true;
            // Monitor.Wait releases _disposeLock while waiting. This lets ExitResourceCreation
            // enter, decrement the count, and pulse. Because _disposed is already set, new
            // creators are refused.
            while (_resourceCreatorsInFlight != 0)
            {
                System.Threading.Monitor.Wait(_disposeLock);
            }

            // Lock order here is _disposeLock, then _previewConsumerLock. Other paths must never
            // take them in the reverse order.
            lock (_previewConsumerLock)
            {
                PreviewPixelProbe?.CloseAdmission();
                _previewPresentRequested = null;
                _activePreviewConsumerCount = 0;
            }

            Cleanup();
        }
    }

    #endregion

    #region Element Clip Pipeline
    /// <summary>
    /// Sets the full-size scene viewport; while an element clip capture is
    /// active the viewport is offset by the clip bounds so scene coordinates
    /// land in the clip target.
    /// </summary>
    private void SetSceneDrawViewport()
    {
        // Example: with a clip left edge of 100, the viewport starts at -100. Scene x = 100 then
        // lands at clip-target x = 0.
        _context.RSSetViewport(
            _clipCaptureActive ? -_clipPixelBounds.Left : 0,
            _clipCaptureActive ? -_clipPixelBounds.Top : 0,
            _width,
            _height);
    }

    /// <summary>
    /// Scene-space pixel intersection of each clip's transformed and rotated
    /// unit square, outset by one pixel and limited to the render target. An
    /// empty intersection yields <see cref="SkiaSharp.SKRectI.Empty"/>.
    /// </summary>
    internal static SkiaSharp.SKRectI ComputeClipPixelBounds(
        ElementClipChain chain,
        CallaVia.Studio.Domain.Rect2D bounds,
        CallaVia.Studio.Domain.Point2D pivot,
        double rotation,
        int width,
        int height)
    {
        // Start from the whole render target and narrow it by every clip.
        double left = 0d;
        double top = 0d;
        double right = width;
        double bottom = height;
        var scenePivot = CallaVia.Studio.Domain.ElementTransformGeometry.RotationOrigin(bounds, pivot);
        double rotationRadians = rotation * Math.PI / 180.0;
        double cosine = Math.Cos(rotationRadians);
        double sine = Math.Sin(rotationRadians);
        foreach (ElementClip clip in chain.Clips)
        {
            // The rotation is linear about its pivot, so the extent of a mapped
            // rectangle is attained at one of the four corners.
            double minimumX = double.PositiveInfinity;
            double minimumY = double.PositiveInfinity;
            double maximumX = double.NegativeInfinity;
            double maximumY = double.NegativeInfinity;
            for (int cornerIndex = 0; cornerIndex < 4; cornerIndex++)
            {
                // Bit 0 of the index picks x and bit 1 picks y, so indices 0 through 3 visit all
                // four unit-square corners.
                CallaVia.Studio.Domain.Point2D mapped = clip.Transform.Map(new CallaVia.Studio.Domain.Point2D(
                    (cornerIndex & 1) == 0 ? 0 : 1,
                    (cornerIndex & 2) == 0 ? 0 : 1));
                double scenePointX = bounds.X + mapped.X * bounds.Width - scenePivot.X;
                double scenePointY = bounds.Y + mapped.Y * bounds.Height - scenePivot.Y;
                double rotatedX = scenePivot.X + scenePointX * cosine - scenePointY * sine;
                double rotatedY = scenePivot.Y + scenePointX * sine + scenePointY * cosine;
                minimumX = Math.Min(minimumX, rotatedX);
                maximumX = Math.Max(maximumX, rotatedX);
                minimumY = Math.Min(minimumY, rotatedY);
                maximumY = Math.Max(maximumY, rotatedY);
            }

            // Each edge is rounded outward and then outset one pixel. Example: a minimum x of 10.3
            // becomes 9. Max/Min intersect this clip with the clips seen so far.
            left = Math.Max(left, Math.Floor(minimumX) - 1d);
            top = Math.Max(top, Math.Floor(minimumY) - 1d);
            right = Math.Min(right, Math.Ceiling(maximumX) + 1d);
            bottom = Math.Min(bottom, Math.Ceiling(maximumY) + 1d);
        }

        // An inverted pair is an empty intersection.
        if (right <= left || bottom <= top)
        {
            // Clips whose regions do not overlap give inverted edges and an Empty result.
            return SkiaSharp.SKRectI.Empty;
        }

        // The edges are bounded by 0 and the render target size here, so the int casts cannot
        // overflow.
        return new SkiaSharp.SKRectI((int)left, (int)top, (int)right, (int)bottom);
    }

    /// <summary>
    /// Compiles the clip mask pixel shader and creates its constant buffer on
    /// first use.
    /// </summary>
    private void EnsureClipPipeline()
    {
        if (_clipMaskShader is null)
        {
            // The shader is compiled only once and stays cached until DisposeElementClips releases
            // it.
            byte[] compiled = Compiler.Compile(
                ClipMaskShader, "PSClip", "PSClip", "ps_5_0").Span.ToArray();
            _clipMaskShader = _device.CreatePixelShader(compiled);
        }

        _clipMaskConstants ??= _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = 336,
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ConstantBuffer,
            CPUAccessFlags = CpuAccessFlags.Write
        });
    }

    private static SkiaSharp.SKRectI ComputeAnimationClipPixelBounds(
        CallaVia.Studio.Domain.Rect2D bounds,
        CallaVia.Studio.Domain.Point2D pivot,
        double rotation,
        CallaVia.Studio.Domain.Animations.AnimationClipBounds clip,
        int width,
        int height)
    {
        // Clip edges are fractions of the element bounds, rotated about the
        // element's pivot with the same formula as the GPU quad; the result is
        // outset by one pixel and clamped to the render target.
        var scenePivot = CallaVia.Studio.Domain.ElementTransformGeometry.RotationOrigin(bounds, pivot);
        double rotationRadians = rotation * Math.PI / 180.0;
        double cosine = Math.Cos(rotationRadians);
        double sine = Math.Sin(rotationRadians);
        double minimumX = double.PositiveInfinity;
        double minimumY = double.PositiveInfinity;
        double maximumX = double.NegativeInfinity;
        double maximumY = double.NegativeInfinity;
        for (int cornerIndex = 0; cornerIndex < 4; cornerIndex++)
        {
            double localX = bounds.X + ((cornerIndex & 1) == 0
                ? clip.Left
                : clip.Right) * bounds.Width - scenePivot.X;
            double localY = bounds.Y + ((cornerIndex & 2) == 0
                ? clip.Top
                : clip.Bottom) * bounds.Height - scenePivot.Y;
            double x = scenePivot.X + localX * cosine - localY * sine;
            double y = scenePivot.Y + localX * sine + localY * cosine;
            minimumX = Math.Min(minimumX, x);
            minimumY = Math.Min(minimumY, y);
            maximumX = Math.Max(maximumX, x);
            maximumY = Math.Max(maximumY, y);
        }

        // Each edge is clamped on its own. A clip lying wholly outside the target gives a
        // zero-width or zero-height rect rather than Empty.
        return new SkiaSharp.SKRectI(
            (int)Math.Clamp(Math.Floor(minimumX) - 1, 0, width),
            (int)Math.Clamp(Math.Floor(minimumY) - 1, 0, height),
            (int)Math.Clamp(Math.Ceiling(maximumX) + 1, 0, width),
            (int)Math.Clamp(Math.Ceiling(maximumY) + 1, 0, height));
    }
    #endregion

    #region Clip Mask Cache
    private ClipMaskTexture GetClipMask(VectorPathData path, int width, int height)
    {
        // Masks are keyed by path and aspect bucket; a cached mask at least as
        // large as the request is reused and stamped as in use.
        var key = (path, ClipMaskAspect(width, height));
        _clipMasks.TryGetValue(key, out ClipMaskTexture? existing);
        if (existing is not null && existing.Width >= width && existing.Height >= height)
        {
            existing.Stamp = _clipMaskStamp;
            return existing;
        }

        // A regrown mask never shrinks below the cached one. Example: a cached 256x256 mask and a
        // 300x100 request give 512x256.
        width = Math.Max(existing?.Width ?? 0, ClipCapacity(width, MaxImageRasterExtent));
        height = Math.Max(existing?.Height ?? 0, ClipCapacity(height, MaxImageRasterExtent));
        // R8_UNorm uses one byte per pixel, so bytes equals the pixel count.
        long bytes = (long)width * height;
        long removedBytes = existing?.Bytes ?? 0;

        // Evict the oldest masks not used in the current stamp until the new
        // mask fits the byte and entry budgets. If every other mask is in use,
        // fail instead of deleting a live GPU resource.
        while (_clipMaskBytes - removedBytes + bytes > ClipMaskByteBudget
            || (existing is null && _clipMasks.Count >= 64))
        {
            (VectorPathData Path, int Aspect) candidate = default;
            bool foundCandidate = false;
            long candidateStamp = long.MaxValue;
            foreach (KeyValuePair<(VectorPathData Path, int Aspect), ClipMaskTexture> cached in _clipMasks)
            {
                // Skip the entry that is being replaced.
                if ((!ReferenceEquals(cached.Key.Path, key.path) || cached.Key.Aspect != key.Item2)
                    && cached.Value.Stamp < _clipMaskStamp
                    && cached.Value.Stamp < candidateStamp)
                {
                    candidate = cached.Key;
                    candidateStamp = cached.Value.Stamp;
                    foundCandidate = true;
                }
            }

            if (!foundCandidate)
            {
                throw new InvalidOperationException(
                    "Active clip masks exceed the native mask budget.");
            }

            ClipMaskTexture victim = _clipMasks[candidate];
            _clipMasks.Remove(candidate);
            _clipMaskBytes -= victim.Bytes;
            // The victim is removed and its bytes uncounted before disposal, so the cache never
            // holds a disposed mask.
            victim.Dispose();
        }

        if (existing is not null)
        {
            // The old mask is removed only after eviction succeeds. If eviction throws, the cached
            // mask stays valid, and its bytes were already counted through removedBytes.
            _clipMasks.Remove(key);
            _clipMaskBytes -= removedBytes;
            existing.Dispose();
        }

        using var bitmap = new SKBitmap(new SKImageInfo(
            width, height, SKColorType.Alpha8, SKAlphaType.Premul));
        using (var surface = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Color = SKColors.White, IsAntialias = true })
        {
            surface.Clear(SKColors.Transparent);
            // The path is drawn in unit coordinates and scaled to fill the whole bitmap. A larger
            // mask therefore holds the same shape at higher resolution.
            surface.Scale(width, height);
            surface.DrawPath(_clipPaths.GetPath(path), paint);
        }

        var texture = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write
        });
        ID3D11ShaderResourceView? view = null;
        // The mask is registered and its bytes counted only after upload and view creation
        // succeed. Otherwise the texture and view are released and the exception propagates.
        try
        {
            UploadCpuBiPlanarPlane(texture, bitmap.GetPixels(), bitmap.RowBytes, width, height);
            view = _device.CreateShaderResourceView(texture);
            var mask = new ClipMaskTexture(texture, view, width, height, bytes, _clipMaskStamp);
            _clipMasks[key] = mask;
            _clipMaskBytes += bytes;
            _clipMaskCreationCount++;
            return mask;
        }
        catch
        {
            view?.Dispose();
            texture.Dispose();
            throw;
        }
    }

    private static int ClipCapacity(int requested, int maximum)
    {
        // Sizes grow in powers of two from 64, capped at the maximum, so a
        // mask can be reused by later requests of a similar size.
        int preferred = 64;
        while (preferred < requested && preferred < maximum)
        {
            // Example: a request of 300 goes 64, 128, 256, 512 and yields 512, unless the maximum
            // is smaller.
            preferred *= 2;
        }

        return Math.Min(preferred, maximum);
    }

    internal static int ClipMaskAspect(int width, int height)
        => (int)Math.Floor(Math.Log2((double)width / height));

    internal static bool RequiresClipSurfaceRetirement(long retainedBytes, int width, int height, int bytesPerPixel)
    {
        // checked makes an oversized surface throw OverflowException instead of wrapping to a
        // small byte count.
        long surfaceBytes = checked((long)width * height * bytesPerPixel);
        // Comparing against the budget minus the surface avoids adding two large values. The first
        // test guarantees this subtraction stays non-negative.
        return surfaceBytes > ClipSurfaceByteBudget
            || retainedBytes > ClipSurfaceByteBudget - surfaceBytes;
    }

    internal static void ValidateClipLogicalSurface(int width, int height, int bytesPerPixel)
    {
        // With nothing retained, this fails only when the surface alone exceeds the budget.
        if (RequiresClipSurfaceRetirement(0, width, height, bytesPerPixel))
        {
            throw new InvalidOperationException("Element clip exceeds the native intermediate surface budget.");
        }
    }

    internal (long ClipSurfaceTextureCreations, long ClipMaskTextureCreations, long
        ClipSurfaceResidentBytes, long ClipMaskResidentBytes)
        GetElementClipAllocationMetrics()
        => (_clipRetiredSurfaceCreations + (_clipTargets?.Allocations ?? 0),
            _clipMaskCreationCount,
            _clipTargets?.RetainedBytes ?? 0,
            _clipMaskBytes);

    /// <summary>
    /// Ends any clip capture and releases the clip render targets, the clip
    /// mask shader and constant buffer, the cached clip masks, and the clip
    /// path cache.
    /// </summary>
    private void DisposeElementClips()
    {
        _clipCaptureActive = false;
        _clipPreviousTarget = null;
        _clipTarget = null;
        System.Array.Clear(_clipViews);
        _clipTargets?.Dispose();
        _clipTargets = null;

        _clipMaskShader?.Dispose();
        _clipMaskShader = null;
        _clipMaskConstants?.Dispose();
        _clipMaskConstants = null;
        foreach (ClipMaskTexture mask in _clipMasks.Values)
        {
            mask.Dispose();
        }
        _clipMasks.Clear();
        _clipMaskBytes = 0;
        _clipPaths.Dispose();
    }
    #endregion
}
