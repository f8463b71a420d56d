/*
 * Owns one loaded native Model3D module together with a lease on the shared D3D11 device. The
 * shared factory loads the module, acquires the device and releases the device again if
 * construction fails. Install and Render wrap their Try forms and turn a failure into an
 * InvalidOperationException carrying the error text. A zero native host value marks the host as
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>
/// Result of installing an asset: the native model value, its diagnostic messages, and whether that
/// message list was cut short.
/// </summary>
internal readonly record struct NativeModel3DLoadResult(
    ulong Model,
    IReadOnlyList<string> Diagnostics,
    bool DiagnosticsTruncated);

/// <summary>
/// One loaded core module plus one explicitly supplied device-independent host.
/// Only the lifecycle and creation/shutdown operations contend, never held frames.
/// </summary>
internal sealed partial class NativeModel3DHost : IDisposable
{
    /// <summary>
    /// Lock used to serialize native calls on this host.
    /// </summary>
    private readonly Lock _calls;
    private readonly NativeModel3DModule _module;
    private readonly SharedGpuDevice.DeviceLease _device;
    private long _host;

    internal nint DevicePointer => _device.DevicePointer;
    internal uint SupportedSamples { get; }

    internal static NativeModel3DHost CreateShared(string modulePath, string shaderDirectory)
    {
        // The module is loaded before the device is acquired, so a missing shared device fails
        // after loading.
        var module = NativeModel3DModule.Load(modulePath);
        // Vortice's factory lifetime comes from this retained lease, never from Windows adapter enumeration.
        if (!SharedGpuDevice.TryAcquire(out var device))
        {
            throw new InvalidOperationException("Native Model3D requires an available shared D3D11 device.");
        }
        try
        {
            return new NativeModel3DHost(module, device, shaderDirectory);
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    internal NativeModel3DLoadResult Install(NativeModel3DAsset asset)
    {
        if (TryInstall(asset, 0, out var result, out var error))
        {
            return result;
        }
        throw new InvalidOperationException(error);
    }

    internal void Render(ReadOnlySpan<NativeModel3DRequest> requests)
    {
        if (!TryRender(requests, out var error))
        {
            throw new InvalidOperationException(error);
        }
    }

    private ulong HostToken()
    {
        var host = Volatile.Read(ref _host);
        // Reads the handle once with a volatile read; zero means disposed and throws, otherwise
        // the bits are passed on unchanged as an unsigned native token.
        ObjectDisposedException.ThrowIf(host == 0, this);
        return unchecked((ulong)host);
    }
}
