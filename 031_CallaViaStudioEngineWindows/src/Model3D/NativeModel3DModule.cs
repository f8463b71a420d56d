/*
 * Loads a native model core library once per absolute path and exposes its exports as typed
 * unmanaged function pointers, along with helpers for building call arguments and reading results.
 * Load keys a concurrent cache by the full path and wraps each load in a Lazy, so concurrent
 * callers share one instance and a failed load is evicted. Callers pass path bytes from PathBytes
 * and a buffer from ErrorBuffer with its length to an export, then hand the returned status and
 * buffer to Check or ErrorText. NativeModel3DRequest is the sequential struct passed to the render
 * export.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>
/// One loaded native model core (a Windows library the installer ships beside the app). Every
/// export returns 0 on success or a failure status with UTF-8 text in the caller's error buffer.
/// </summary>
internal sealed unsafe class NativeModel3DModule
{
    /// <summary>
    /// Byte size of each error buffer; ErrorText reads up to the first NUL, or all 2048 bytes when
    /// there is none.
    /// </summary>
    private const int ErrorCapacity = 2048;
    /// <summary>
    /// Keys compare case-insensitively on Windows, so "C:\Core\m.dll" and "c:\core\M.DLL" share one
    /// entry; the Lazy wrapper lets only the stored entry's factory run, even when two GetOrAdd
    /// calls race.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<NativeModel3DModule>> Loaded =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// Resolves every export up front; GetExport throws when a name is absent, so a library lacking
    /// any export fails Load as a whole.
    /// </summary>
    private NativeModel3DModule(nint library)
    {
        nint Export(string name) => NativeLibrary.GetExport(library, name);
        // The cast is not checked against the native signature, so argument types and order must
        // match the export exactly.
        Import = (delegate* unmanaged[Cdecl]<byte*, NativeModel3DAlias*, int, byte*, ulong*, NativeModel3DAssetInfo*, byte*, int, int>)Export("cv3d_asset_import");
        AssetRelease = (delegate* unmanaged[Cdecl]<ulong, byte*, int, int>)Export("cv3d_asset_release");
        AssetFile = (delegate* unmanaged[Cdecl]<ulong, int, byte*, int, int>)Export("cv3d_asset_file");
        HostCreate = (delegate* unmanaged[Cdecl]<nint, byte*, ulong*, uint*, byte*, int, int>)Export("cv3d_host_create");
        HostDestroy = (delegate* unmanaged[Cdecl]<ulong, int>)Export("cv3d_host_destroy");
        HostInstall = (delegate* unmanaged[Cdecl]<ulong, ulong, uint, ulong*, byte*, int, int>)Export("cv3d_host_install");
        HostRemove = (delegate* unmanaged[Cdecl]<ulong, ulong, int>)Export("cv3d_host_remove");
        HostRender = (delegate* unmanaged[Cdecl]<ulong, NativeModel3DRequest*, int, byte*, int, int>)Export("cv3d_host_render");
        HostAcquireFrame = (delegate* unmanaged[Cdecl]<ulong, ulong, NativeModel3DFrame*, int>)Export("cv3d_host_acquire_frame");
        FrameRelease = (delegate* unmanaged[Cdecl]<ulong, int>)Export("cv3d_frame_release");
        HostMaterials = (delegate* unmanaged[Cdecl]<ulong, ulong, NativeModel3DMaterialOverrideInfo*, int, byte*, int, int>)Export("cv3d_host_set_materials");
        HostRenderSettings = (delegate* unmanaged[Cdecl]<ulong, ulong, NativeModel3DRenderSettingsInfo*, byte*, int, int>)Export("cv3d_host_set_render_settings");
        TexturesPrepare = (delegate* unmanaged[Cdecl]<ulong, ulong, ulong, uint, ulong*, byte*, int, int>)Export("cv3d_textures_prepare");
        TexturesRun = (delegate* unmanaged[Cdecl]<ulong, byte*, int, int>)Export("cv3d_textures_run");
        // The only export returning void, so cancellation reports no status.
        TexturesCancel = (delegate* unmanaged[Cdecl]<ulong, void>)Export("cv3d_textures_cancel");
        TexturesRelease = (delegate* unmanaged[Cdecl]<ulong, byte*, int, int>)Export("cv3d_textures_release");
        TexturesBegin = (delegate* unmanaged[Cdecl]<ulong, ulong, ulong*, byte*, int, int>)Export("cv3d_host_begin_textures");
        TexturesCancelUpload = (delegate* unmanaged[Cdecl]<ulong, ulong, int>)Export("cv3d_host_cancel_textures");
        TexturesState = (delegate* unmanaged[Cdecl]<ulong, ulong, uint*, byte*, int, int>)Export("cv3d_host_texture_state");
        TexturesInfo = (delegate* unmanaged[Cdecl]<ulong, ulong, NativeModel3DTextureInfoAbi*, int>)Export("cv3d_host_texture_info");
    }

    /// <summary>
    /// Set once in the constructor and shared by every caller of this module; exports whose
    /// signature ends in byte* and int take the error buffer and its length.
    /// </summary>
    internal readonly delegate* unmanaged[Cdecl]<byte*, NativeModel3DAlias*, int, byte*, ulong*, NativeModel3DAssetInfo*, byte*, int, int> Import;
    internal readonly delegate* unmanaged[Cdecl]<ulong, byte*, int, int> AssetRelease;
    internal readonly delegate* unmanaged[Cdecl]<ulong, int, byte*, int, int> AssetFile;
    internal readonly delegate* unmanaged[Cdecl]<nint, byte*, ulong*, uint*, byte*, int, int> HostCreate;
    internal readonly delegate* unmanaged[Cdecl]<ulong, int> HostDestroy;
    internal readonly delegate* unmanaged[Cdecl]<ulong, ulong, uint, ulong*, byte*, int, int> HostInstall;
    internal readonly delegate* unmanaged[Cdecl]<ulong, ulong, int> HostRemove;
    internal readonly delegate* unmanaged[Cdecl]<ulong, NativeModel3DRequest*, int, byte*, int, int> HostRender;
    internal readonly delegate* unmanaged[Cdecl]<ulong, ulong, NativeModel3DFrame*, int> HostAcquireFrame;
    internal readonly delegate* unmanaged[Cdecl]<ulong, int> FrameRelease;
    internal readonly delegate* unmanaged[Cdecl]<ulong, ulong, NativeModel3DMaterialOverrideInfo*, int, byte*, int, int> HostMaterials;
    internal readonly delegate* unmanaged[Cdecl]<ulong, ulong, NativeModel3DRenderSettingsInfo*, byte*, int, int> HostRenderSettings;
    internal readonly delegate* unmanaged[Cdecl]<ulong, ulong, ulong, uint, ulong*, byte*, int, int> TexturesPrepare;
    internal readonly delegate* unmanaged[Cdecl]<ulong, byte*, int, int> TexturesRun;
    internal readonly delegate* unmanaged[Cdecl]<ulong, void> TexturesCancel;
    internal readonly delegate* unmanaged[Cdecl]<ulong, byte*, int, int> TexturesRelease;
    internal readonly delegate* unmanaged[Cdecl]<ulong, ulong, ulong*, byte*, int, int> TexturesBegin;
    internal readonly delegate* unmanaged[Cdecl]<ulong, ulong, int> TexturesCancelUpload;
    internal readonly delegate* unmanaged[Cdecl]<ulong, ulong, uint*, byte*, int, int> TexturesState;
    internal readonly delegate* unmanaged[Cdecl]<ulong, ulong, NativeModel3DTextureInfoAbi*, int> TexturesInfo;

    /// <summary>Loads a module once per absolute path; the library stays loaded for the process.</summary>
    internal static NativeModel3DModule Load(string modulePath)
    {
        // Checked before the path is resolved, so non-Windows callers fail with this exception
        // rather than a load error.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The native model core is a Windows library.");
        var path = AbsolutePath(modulePath);
        // The Lazy factory runs NativeLibrary.Load only when Value is first read below.
        var entry = Loaded.GetOrAdd(path, p => new Lazy<NativeModel3DModule>(() => new NativeModel3DModule(NativeLibrary.Load(p))));
        try
        {
            // A Lazy keeps a thrown exception and rethrows it on every read, so the failed entry
            // is removed; the key-and-value TryRemove removes it only if the cache still holds
            // this same entry.
            return entry.Value;
        }
        catch
        {
            // A failed load is not cached, so a later call may find the library installed.
            Loaded.TryRemove(new KeyValuePair<string, Lazy<NativeModel3DModule>>(path, entry));
            throw;
        }
    }

    internal static string AbsolutePath(string path)
    {
        // Rejects null, empty or whitespace-only paths before GetFullPath sees them.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Relative paths resolve against the current directory, so the same relative string can
        // map to different cache keys.
        return Path.GetFullPath(path);
    }

    /// <summary>The absolute path as NUL-terminated UTF-8, the form every path export takes.</summary>
    internal static byte[] PathBytes(string path)
    {
        // Rejects embedded NUL because a reader stopping at the first NUL would see a shorter
        // path.
        var full = AbsolutePath(path);
        if (full.Contains('\0')) throw new ArgumentException("A path cannot contain NUL.", nameof(path));
        // The extra byte stays zero as the terminator; "C:\é" is 4 chars but 5 UTF-8 bytes, giving
        // a 6-byte array.
        var bytes = new byte[Encoding.UTF8.GetByteCount(full) + 1];
        Encoding.UTF8.GetBytes(full, bytes);
        return bytes;
    }

    /// <summary>
    /// A new array per call, so concurrent calls never share error text.
    /// </summary>
    internal static byte[] ErrorBuffer() => new byte[ErrorCapacity];

    /// <summary>Turns a failed status into an exception carrying the module's error text.</summary>
    internal static void Check(int status, byte[] error)
    {
        // Any nonzero status, negative included, counts as failure.
        if (status != 0)
            throw new InvalidOperationException(ErrorText(status, error));
    }

    internal static string ErrorText(int status, byte[] error)
    {
        // For "bad file" followed by NUL, length is 8 and the text is "bad file".
        int length = Array.IndexOf(error, (byte)0);
        var text = Encoding.UTF8.GetString(error, 0, length < 0 ? error.Length : length);
        // A buffer empty before its first NUL still yields a message carrying the status.
        return text.Length == 0 ? $"Native Model3D call failed with status {status}." : text;
    }
}

/// <summary>One model to draw this frame at the given size and camera; fields match the native struct.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeModel3DRequest
{
    /// <summary>
    /// Field order and types must match the native struct, since sequential layout copies them by
    /// position.
    /// </summary>
    internal ulong Model;
    internal uint Width;
    internal uint Height;
    internal float Yaw;
    internal float Pitch;
    internal float Zoom;
    internal uint Samples;
}
