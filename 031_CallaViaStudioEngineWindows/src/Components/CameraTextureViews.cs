/*
 * CameraTextureViews bundles either a Y and Uv view pair or a single Rgb view, and disposes
 * whichever it holds. D3D11BorrowedResource wraps a native device or texture pointer that the
 * caller keeps. It adds a COM reference first, so the wrapper holds a reference of its own and the
 * caller's reference stays intact.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// A session-owned shader-resource-view bundle holding either a luma/chroma
/// view pair or a single RGB view.
/// </summary>
internal sealed class CameraTextureViews : IDisposable
{
    private CameraTextureViews(
        ID3D11ShaderResourceView? y, ID3D11ShaderResourceView? uv, ID3D11ShaderResourceView? rgb)
    {
        Y = y;
        Uv = uv;
        Rgb = rgb;
    }

    public ID3D11ShaderResourceView? Y { get; }
    public ID3D11ShaderResourceView? Uv { get; }
    public ID3D11ShaderResourceView? Rgb { get; }

    public static CameraTextureViews Nv12(
        ID3D11ShaderResourceView y, ID3D11ShaderResourceView uv) => new(y, uv, null);

    public static CameraTextureViews ForRgb(ID3D11ShaderResourceView rgb) => new(null, null, rgb);

    public void Dispose()
    {
        // The unused kind of view is null, so only the views present are disposed.
        Rgb?.Dispose();
        Uv?.Dispose();
        Y?.Dispose();
    }
}

/// <summary>Takes a reference on a borrowed native pointer and wraps it.</summary>
internal static class D3D11BorrowedResource
{
    internal static ID3D11Device OwnDevice(nint pointer)
    {
        if (pointer == IntPtr.Zero)
        {
            throw new ArgumentException("A borrowed D3D11 device pointer cannot be null.", nameof(pointer));
        }

        // This added reference balances the one released when the wrapper is disposed. If
        // construction throws, the reference is released here and the count is unchanged.
        Marshal.AddRef(pointer);
        try
        {
            return new ID3D11Device(pointer);
        }
        catch
        {
            Marshal.Release(pointer);
            throw;
        }
    }

    internal static ID3D11Texture2D OwnTexture2D(nint pointer)
    {
        if (pointer == IntPtr.Zero)
        {
            throw new ArgumentException("A borrowed D3D11 texture pointer cannot be null.", nameof(pointer));
        }

        // Same reference pairing as OwnDevice, for a texture pointer.
        Marshal.AddRef(pointer);
        try
        {
            return new ID3D11Texture2D(pointer);
        }
        catch
        {
            Marshal.Release(pointer);
            throw;
        }
    }
}
