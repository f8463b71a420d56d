using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using D3DCompiler = Vortice.D3DCompiler.Compiler;
using ComparisonFunction = Vortice.Direct3D11.ComparisonFunction;
using Filter = Vortice.Direct3D11.Filter;
using Format = Vortice.DXGI.Format;
using TextureAddressMode = Vortice.Direct3D11.TextureAddressMode;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// D3D11 compositor device layer.
/// Reuses the existing SharedGpuDevice so preview/export/pixel-readback/thumbnail
/// share the same device without any extra bootstrap.
/// </summary>
public sealed partial class D3D11CompositorDevice : IDisposable
{
    /// <summary>
    /// True when both VCam NV12 output textures (render target and staging) exist.
    /// </summary>
    public bool HasVCamOutputTextures =>
        _vcamRtNv12 != null && _vcamStagingNv12 != null;

    /// <summary>
    /// Creates VCam NV12 output textures through the current canvas generation
    /// and the NV12 SRVs used as sources by RenderVCamFrame().
    /// </summary>
    public bool CreateVCamOutputTextures()
    {
        EnterResourceCreation();
        try
        {
        if (_device == null)
        {
            return false;
        }

        // Old textures and views are released first so a repeated call rebuilds against the
        // current canvas generation instead of leaking.
        CleanupVCamOutputTextures();

        try
        {
            // The canvas creates the NV12 planes and targets. SRVs are then built only where
            // missing, so views that already exist are kept.
            _canvas.CreateVCamOutputTextures(_device);
            // NV12 SRVs for two-pass output in RenderVCamFrame().
            if (_nv12OutYSrv == null && _nv12OutY != null)
            {
                // The Y plane is read as single-channel 8-bit.
                _nv12OutYSrv = _device.CreateShaderResourceView(_nv12OutY,
                    new ShaderResourceViewDescription
                    {
                        Format = Format.R8_UNorm,
                        ViewDimension = ShaderResourceViewDimension.Texture2D,
                        Texture2D = { MipLevels = 1 }
                    });
            }

            if (_nv12OutUVSrv == null && _nv12OutUV != null)
            {
                // The UV plane is read as two-channel 8-bit, one U/V pair per texel.
                _nv12OutUVSrv = _device.CreateShaderResourceView(_nv12OutUV,
                    new ShaderResourceViewDescription
                    {
                        Format = Format.R8G8_UNorm,
                        ViewDimension = ShaderResourceViewDimension.Texture2D,
                        Texture2D = { MipLevels = 1 }
                    });
            }

            return true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[D3D11Compositor] VCam output texture creation failed: {ex.Message}");
            // Partial creation is undone, so HasVCamOutputTextures is never true after a failure.
            CleanupVCamOutputTextures();
            return false;
        }
        }
        finally
        {
            // Pairs the EnterResourceCreation above on every path, including the early false
            // return.
            ExitResourceCreation();
        }
    }

    /// <summary>
    /// Renders a VCam frame: source textures → NV12 + CopyResource to STAGING.
    /// Must only be called on the render thread (has D3D11 context access).
    /// </summary>
    public bool RenderVCamFrame()
    {
        if (_context == null || _vcamRtNv12 == null || _vcamStagingNv12 == null ||
            _vcamYRtv == null || _vcamUVRtv == null ||
            _nv12OutYSrv == null || _nv12OutUVSrv == null ||
            _quadVS == null || _bgraCopyPS == null || _sampler == null)
        {
            return false;
        }

        try
        {
            using (var scope = EnterImmediateContextScope())
            {
            BindQuadDrawState();
            _context.OMSetBlendState(null);
            _context.PSSetShader(_bgraCopyPS);
            // A neutral source transform makes the copy shader pass texels through one-to-one.
            UpdateSourceCB(0, 0, 1f, 1f, 1f, 1f, 1f, 0f, 1f, 0f, 0f);

            try
            {
                // Pass 1: Y plane (W × H)
                _context.OMSetRenderTargets(_vcamYRtv);
                // The Y viewport covers the full frame.
                _context.RSSetViewport(0, 0, _width, _height);
                _context.PSSetShaderResource(0, _nv12OutYSrv);
                _context.Draw(6, 0);

                // Pass 2: UV plane (½W × ½H)
                _context.OMSetRenderTargets(_vcamUVRtv);
                // The UV plane is half size in both axes. Integer division drops one column or row
                // for odd sizes, for example 1921 → 960.
                _context.RSSetViewport(0, 0, _width / 2, _height / 2);
                _context.PSSetShaderResource(0, _nv12OutUVSrv);
                _context.Draw(6, 0);
            }
            finally
            {
                // Unbind RTV
                _context.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
                // The source SRV is unbound so the texture can be a render target or copy source
                // later without binding conflicts.
                _context.PSSetShaderResource(0, null);
            }

            // CopyResource → STAGING (same shared device, D3D11→D3D11)
            _context.CopyResource(_vcamStagingNv12, _vcamRtNv12);
            }

            return true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[D3D11Compositor] RenderVCamFrame failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Maps the STAGING NV12 texture for CPU read.
    /// Returns pointers to Y and UV plane data only (no extra buffer copy).
    /// Caller must call <see cref="UnmapVCamStaging"/> after reading.
    /// </summary>
    public bool MapVCamStaging(out nint yPtr, out int yStride, out nint uvPtr, out int uvStride)
    {
        // Outputs are zeroed first so every false return leaves no stale pointer for the caller.
        yPtr = IntPtr.Zero; yStride = 0;
        uvPtr = IntPtr.Zero; uvStride = 0;

        if (_context == null || _vcamStagingNv12 == null)
        {
            return false;
        }

        try
        {
            // The context stays mapped until UnmapVCamStaging runs. Every true return must be
            // paired with that call before the staging texture is written again.
            using var scope = EnterImmediateContextScope();
            var mapped = _context.Map(_vcamStagingNv12, 0, MapMode.Read);
            yPtr = mapped.DataPointer;
            // NV12 keeps Y and UV planes in one allocation, so the whole texture maps once and
            // both planes are located from a single pointer and pitch.
            yStride = (int)mapped.RowPitch;
            // UV plane immediately follows Y in NV12 memory layout
            uvPtr = yPtr + yStride * _height;
            // Each UV row holds ½W interleaved U/V byte pairs, which is W bytes, so it shares the
            // Y row pitch.
            uvStride = yStride; // UV row pitch = same as Y row pitch for NV12
            return true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[D3D11Compositor] MapVCamStaging failed: {ex.Message}");
            return false;
        }
    }

    public void UnmapVCamStaging()
    {
        if (_context == null || _vcamStagingNv12 == null) return;
        try { using (EnterImmediateContextScope()) _context.Unmap(_vcamStagingNv12, 0); } catch { }
    }

    /// <summary>
    /// True if this compositor has at least one live shared NV12 texture that
    /// AVE engine can consume through the current preview or in-flight render
    /// target generation.
    /// </summary>
    public bool HasAnySharedNv12Texture
    {
        get
        {
            lock (_sharedOutputsLock)
            {
                foreach (SharedNv12Output output in _sharedOutputs.Values)
                {
                    // Outputs whose admission is closed are skipped even while still active,
                    // because they accept no new frames.
                    if (!output.AdmissionClosed && output.IsActive)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Creates the normal device or initializes the private VCam recovery
    /// candidate. Sibling ownership is acquired only through
    /// <see cref="TryAcquireSiblingLease"/>.
    /// </summary>
    private bool CreateDevice(bool unpublishedRecoveryCandidate)
    {
        // Sources are tried in order: sibling, explicit recovery candidate, then a fresh
        // initialize. The first two return without touching the global SharedGpuDevice state.
        if (SiblingSource != null)
        {
            if (!SiblingSource.TryAcquireSiblingLease(out SharedGpuDevice.DeviceLease? siblingLease))
            {
                return false;
            }

            _sharedDeviceLease = siblingLease;
            _device = siblingLease.Device;
            _context = siblingLease.Context;
            _gpuName = SiblingSource.GpuName;
            return true;
        }

        if (RecoveryCandidate != null)
        {
            if (!SharedGpuDevice.TryAcquireUnpublishedRecoveryCandidate(
                    RecoveryCandidate,
                    out SharedGpuDevice.DeviceLease? candidateLease))
            {
                return false;
            }

            _sharedDeviceLease = candidateLease;
            _device = candidateLease.Device;
            _context = candidateLease.Context;
            _gpuName = SharedGpuDevice.GpuName;
            return true;
        }

        bool initialized;
        try
        {
            initialized = unpublishedRecoveryCandidate
                ? SharedGpuDevice.InitializeUnpublishedRecoveryCandidate(
                    _deviceCreationMode)
                : SharedGpuDevice.Initialize(_deviceCreationMode);
        }
        catch
        {
            // Only the published path is rolled back. An unpublished recovery candidate must not
            // shut down the shared device others may be using.
            if (!unpublishedRecoveryCandidate)
            {
                try
                {
                    SharedGpuDevice.Shutdown();
                }
                catch (Exception rollbackException)
                {
                    Trace.TraceError(
                        "Shared GPU rollback after publication failure retained " +
                        $"the native owner: {rollbackException}");
                }
            }

            // The original initialization error is rethrown even after a rollback attempt. A
            // rollback failure is only traced.
            throw;
        }

        if (!initialized)
        {
            return false;
        }

        if (unpublishedRecoveryCandidate)
        {
            if (!SharedGpuDevice.TryAcquireUnpublishedRecoveryCandidate(out SharedGpuDevice.DeviceLease? candidateLease))
            {
                return false;
            }

            _sharedDeviceLease = candidateLease;
            _device = candidateLease.Device;
            _context = candidateLease.Context;
        }
        else
        {
            if (!SharedGpuDevice.TryAcquire(out SharedGpuDevice.DeviceLease? acquiredLease))
            {
                return false;
            }

            _sharedDeviceLease = acquiredLease;
            _device = acquiredLease.Device;
            _context = acquiredLease.Context;
        }

        // The GPU name is taken after acquisition so it matches the device that was just leased.
        _gpuName = SharedGpuDevice.GpuName;
        return true;
    }

    /// <summary>
    /// Acquire a sibling reference to the shared G0 device lease held by this
    /// compositor's <c>SharedGpuDevice</c>.  Siblings share the same native
    /// device, context, and GPU worker.  The caller must eventually call
    /// <see cref="SharedGpuDevice.DeviceLease.Dispose"/> on the returned lease.
    /// If this compositor has been disposed, returns <c>false</c>.
    /// </summary>
    private bool TryAcquireSiblingLease(
        [NotNullWhen(true)] out SharedGpuDevice.DeviceLease? lease)
    {
        SharedGpuDevice.DeviceLease? parentLease;
        lock (_disposeLock)
        {
            if (_disposed || _sharedDeviceLease is null)
            {
                lease = null;
                return false;
            }

            parentLease = _sharedDeviceLease;
        }

        // The sibling is taken outside _disposeLock. Disposal can therefore race in between, and
        // ownership is checked again after the sibling exists.
        if (!parentLease.TryAcquireSibling(out SharedGpuDevice.DeviceLease? siblingLease))
        {
            lease = null;
            return false;
        }

        bool stillOwned;
        try
        {
            lock (_disposeLock)
            {
                // Ownership holds only if the compositor is not disposed and still holds the same
                // parent lease. A replaced lease means the sibling belongs to an outdated device.
                stillOwned = !_disposed && ReferenceEquals(_sharedDeviceLease, parentLease);
            }
        }
        catch (Exception validationException)
        {
            try
            {
                siblingLease.Dispose();
            }
            catch (Exception rollbackException)
            {
                // Both errors are reported so that a failed rollback, which would leave the
                // sibling lease alive, is not hidden behind the validation error.
                throw new AggregateException(
                    "Sibling lease validation and rollback both failed.",
                    validationException,
                    rollbackException);
            }

            throw;
        }

        if (!stillOwned)
        {
            // The sibling must be released here, because the caller receives null and cannot
            // release it.
            siblingLease.Dispose();
            lease = null;
            return false;
        }

        lease = siblingLease;
        return true;
    }
}
