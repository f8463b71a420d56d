/*
 * Declares a source-generated COM interface that takes an interface GUID and returns the matching
 * native pointer from a WinRT Direct3D surface.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace CallaVia.Studio.ScreenCapture.Windows.Interop;

/// <summary>
/// 用于从 IDirect3DSurface 转换出 ID3D11Texture2D 的互操作接口。
/// </summary>
[GeneratedComInterface]
[Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
internal partial interface IDirect3DDxgiInterfaceAccess
{
    /// <summary>
    /// Takes the interface ID by read-only reference and returns the requested interface as a raw
    /// native pointer.
    /// </summary>
    nint GetInterface(in Guid iid);
}
