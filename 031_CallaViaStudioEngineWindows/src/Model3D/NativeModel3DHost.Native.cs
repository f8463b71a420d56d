/*
 * Wraps one native 3D model host created on a shared GPU device lease. Every host call goes
 * through the _calls lock with the host token, and each fallible call passes a fresh error buffer
 * whose text becomes the error string when the status is nonzero. Assets and texture jobs are
 * passed as raw handles, and TryInstall holds a reference on the asset during its call. Dispose
 * destroys the host once by exchanging the token to zero, then disposes the device lease.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>Ready means a complete texture set is resident; InProgress means an upload still runs.</summary>
internal readonly record struct NativeModel3DTextureState(bool Ready, bool InProgress, string? Error);

internal sealed unsafe partial class NativeModel3DHost
{
    private NativeModel3DHost(NativeModel3DModule module, SharedGpuDevice.DeviceLease device, string shaderDirectory)
    {
        _calls = new Lock();
        _module = module;
        _device = device;
        var error = NativeModel3DModule.ErrorBuffer();
        var shaders = NativeModel3DModule.PathBytes(shaderDirectory);
        ulong host; uint samples;
        int status;
        fixed (byte* shaderPath = shaders)
        fixed (byte* text = error)
            status = module.HostCreate(device.DevicePointer, shaderPath, &host, &samples, text, error.Length);
        // The token and sample counts are stored only after the status check.
        NativeModel3DModule.Check(status, error);
        // Kept as a long so Dispose can clear it with Interlocked.Exchange.
        _host = unchecked((long)host);
        SupportedSamples = samples;
    }

    internal bool TryInstall(NativeModel3DAsset asset, int quality, out NativeModel3DLoadResult result, out string error)
    {
        var buffer = NativeModel3DModule.ErrorBuffer();
        bool added = false;
        // The reference keeps the asset's handle alive while the native install uses it; it is
        // released only if it was added.
        asset.DangerousAddRef(ref added);
        try
        {
            using (_calls.EnterScope())
            {
                ulong model; int status;
                fixed (byte* text = buffer)
                    status = _module.HostInstall(HostToken(), unchecked((ulong)asset.DangerousGetHandle()), (uint)quality, &model, text, buffer.Length);
                // The result carries the asset's import diagnostics along with the new model id.
                result = new NativeModel3DLoadResult(model, asset.Diagnostics, asset.DiagnosticsTruncated);
                error = status == 0 ? string.Empty : NativeModel3DModule.ErrorText(status, buffer);
                return status == 0;
            }
        }
        finally
        {
            if (added) asset.DangerousRelease();
        }
    }

    internal bool TryRender(ReadOnlySpan<NativeModel3DRequest> requests, out string error)
    {
        var buffer = NativeModel3DModule.ErrorBuffer();
        int status;
        // An empty request span pins as a null pointer with length 0.
        using (_calls.EnterScope())
        fixed (NativeModel3DRequest* first = requests)
        fixed (byte* text = buffer)
            status = _module.HostRender(HostToken(), first, requests.Length, text, buffer.Length);
        error = status == 0 ? string.Empty : NativeModel3DModule.ErrorText(status, buffer);
        return status == 0;
    }

    /// <summary>Null while the model has no published frame yet.</summary>
    internal NativeModel3DFrameLease? AcquireFrame(ulong modelId)
    {
        NativeModel3DFrame frame = default;
        // The native call receives the managed struct size in Size.
        frame.Size = (uint)sizeof(NativeModel3DFrame);
        int status;
        using (_calls.EnterScope())
            status = _module.HostAcquireFrame(HostToken(), modelId, &frame);
        NativeModel3DModule.Check(status, []);
        // A zero lease means no frame has been published yet.
        return frame.Lease == 0 ? null : new NativeModel3DFrameLease(_module, frame);
    }

    internal void RemoveModel(ulong modelId)
    {
        // Model id 0 is ignored, so it is never sent to the native side.
        if (modelId == 0) return;
        using (_calls.EnterScope())
            NativeModel3DModule.Check(_module.HostRemove(HostToken(), modelId), []);
    }

    internal bool TrySetMaterialOverrides(ulong modelId, ImmutableArray<NativeModel3DMaterialOverride> materials, out string error)
    {
        // A default or empty array becomes an empty one, which pins as a null pointer.
        var infos = materials.IsDefaultOrEmpty ? [] : materials.Select(ToInfo).ToArray();
        var buffer = NativeModel3DModule.ErrorBuffer();
        int status;
        using (_calls.EnterScope())
        fixed (NativeModel3DMaterialOverrideInfo* first = infos)
        fixed (byte* text = buffer)
            status = _module.HostMaterials(HostToken(), modelId, first, infos.Length, text, buffer.Length);
        error = status == 0 ? string.Empty : NativeModel3DModule.ErrorText(status, buffer);
        return status == 0;
    }

    internal bool TrySetRenderSettings(ulong modelId, NativeModel3DRenderSettings settings, out string error)
    {
        var info = new NativeModel3DRenderSettingsInfo
        {
            EnvironmentIntensity = settings.EnvironmentIntensity,
            DirectLightIntensity = settings.DirectLightIntensity,
            EnvironmentRotation = settings.EnvironmentRotation,
            ExposureEv = settings.ExposureEv,
            ToneMapping = (uint)settings.ToneMapping,
            Flags = settings.Shadows ? 1u : 0u,
        };
        var buffer = NativeModel3DModule.ErrorBuffer();
        int status;
        using (_calls.EnterScope())
        fixed (byte* text = buffer)
            status = _module.HostRenderSettings(HostToken(), modelId, &info, text, buffer.Length);
        error = status == 0 ? string.Empty : NativeModel3DModule.ErrorText(status, buffer);
        return status == 0;
    }

    /// <summary>
    /// Starts a texture job for the quality; the first job of a model reads the imported asset.
    /// False with no error means there is nothing to prepare.
    /// </summary>
    internal bool TryPrepareTextures(ulong modelId, NativeModel3DAsset? asset, int quality,
        out NativeModel3DTexturePreparation worker, out string? immediateError)
    {
        var buffer = NativeModel3DModule.ErrorBuffer();
        ulong token; int status;
        using (_calls.EnterScope())
        fixed (byte* text = buffer)
            status = _module.TexturesPrepare(HostToken(), modelId,
                asset is null ? 0 : unchecked((ulong)asset.DangerousGetHandle()), (uint)quality, &token, text, buffer.Length);
        // The worker is built even on failure, with token 0, so it can be disposed the same way.
        worker = new NativeModel3DTexturePreparation(_module, status == 0 ? token : 0, quality);
        immediateError = status == 0 ? null : NativeModel3DModule.ErrorText(status, buffer);
        // Success with token 0 means nothing to prepare, and the error then stays null.
        if (status == 0 && token != 0) return true;
        worker.Dispose();
        return false;
    }

    internal bool TryBeginTextures(NativeModel3DTexturePreparation job, out ulong modelId, out string? error)
    {
        var buffer = NativeModel3DModule.ErrorBuffer();
        ulong id; int status;
        using (_calls.EnterScope())
        fixed (byte* text = buffer)
            status = _module.TexturesBegin(HostToken(), unchecked((ulong)job.DangerousGetHandle()), &id, text, buffer.Length);
        // A failed begin reports model id 0.
        modelId = status == 0 ? id : 0;
        error = status == 0 ? null : NativeModel3DModule.ErrorText(status, buffer);
        return status == 0;
    }

    internal void CancelTextures(ulong modelId)
    {
        using (_calls.EnterScope())
            NativeModel3DModule.Check(_module.TexturesCancelUpload(HostToken(), modelId), []);
    }

    internal NativeModel3DTextureState GetTextureState(ulong modelId)
    {
        var buffer = NativeModel3DModule.ErrorBuffer();
        uint state; int status;
        using (_calls.EnterScope())
        fixed (byte* text = buffer)
            status = _module.TexturesState(HostToken(), modelId, &state, text, buffer.Length);
        // Status is checked before the state bits are read.
        NativeModel3DModule.Check(status, buffer);
        // Bit 0: a complete set is resident; bit 1: an upload runs; bit 2: the last upload failed.
        return new NativeModel3DTextureState((state & 1) != 0, (state & 2) != 0,
            (state & 4) != 0 ? NativeModel3DModule.ErrorText(-1, buffer) : null);
    }

    internal NativeModel3DTextureInfo? GetTextureInfo(ulong modelId)
    {
        NativeModel3DTextureInfoAbi info; int status;
        using (_calls.EnterScope())
            status = _module.TexturesInfo(HostToken(), modelId, &info);
        // Unlike GetTextureState, a nonzero status returns null rather than going through Check.
        return status != 0 ? null
            : new NativeModel3DTextureInfo((int)info.Quality, info.MaximumMipDrop, info.TextureBytes, info.GeometryBytes);
    }

    public void Dispose()
    {
        using (_calls.EnterScope())
        {
            // Exchanging to zero makes a second Dispose skip HostDestroy.
            var host = Interlocked.Exchange(ref _host, 0);
            if (host != 0)
                NativeModel3DModule.Check(_module.HostDestroy(unchecked((ulong)host)), []);
        }
        // The device lease is disposed after the host that used it is destroyed.
        _device.Dispose();
    }

    private static NativeModel3DMaterialOverrideInfo ToInfo(NativeModel3DMaterialOverride material)
    {
        // Each optional value that is set raises its bit in SurfaceFlags; unset values keep the
        // imported material's own.
        uint flags = 0;
        // Example: Metallic 0.5 and Roughness null set only bit 0 and send Roughness as 0.
        float Take(float? value, int bit)
        {
            if (value is { } v) { flags |= 1u << bit; return v; }
            return 0;
        }
        var info = new NativeModel3DMaterialOverrideInfo
        {
            Index = (uint)material.Index,
            Red = material.Red, Green = material.Green, Blue = material.Blue, Opacity = material.Opacity,
            AlphaCutoff = material.AlphaCutoff,
            DoubleSided = material.DoubleSided ? 1u : 0u,
            AlphaMode = (uint)material.AlphaMode,
            Visible = material.Visible ? 1u : 0u,
            Metallic = Take(material.Metallic, 0),
            Roughness = Take(material.Roughness, 1),
            EmissiveRed = Take(material.EmissiveRed, 2),
            EmissiveGreen = Take(material.EmissiveGreen, 3),
            EmissiveBlue = Take(material.EmissiveBlue, 4),
            EmissiveIntensity = Take(material.EmissiveIntensity, 5),
            NormalScale = Take(material.NormalScale, 6),
            OcclusionStrength = Take(material.OcclusionStrength, 7),
            Ior = Take(material.Ior, 8),
            SpecularWeight = Take(material.SpecularWeight, 9),
            SpecularRed = Take(material.SpecularRed, 10),
            SpecularGreen = Take(material.SpecularGreen, 11),
            SpecularBlue = Take(material.SpecularBlue, 12),
            Clearcoat = Take(material.Clearcoat, 13),
            ClearcoatRoughness = Take(material.ClearcoatRoughness, 14),
            ClearcoatNormalScale = Take(material.ClearcoatNormalScale, 15),
        };
        // Assigned after the initializer, because the flags are complete only once every Take has
        // run.
        info.SurfaceFlags = flags;
        return info;
    }
}
