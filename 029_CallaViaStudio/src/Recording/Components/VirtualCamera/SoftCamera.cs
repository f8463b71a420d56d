// The virtual camera's native DLLs (vlvcam1.dll, vlvcam2.dll) are not part of this tree; this
// wrapper loads the named DLL at run time, so where it is absent (and on every non-Windows system)
// creating a camera fails and the output reports that the virtual camera could not start.
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Recording.Components.VirtualCamera;

/// <summary>One virtual-camera device backed by a native DLL that takes BGR24 frames.</summary>
internal sealed unsafe class SoftCamera : IDisposable
{
    private readonly nint _library;
    private readonly delegate* unmanaged<nint, void> _delete;
    private readonly delegate* unmanaged<nint, byte*, void> _sendFrame;
    private readonly delegate* unmanaged<nint, float, byte> _waitForConnection;
    private readonly int _frameBytes;
    private nint _camera;

    public SoftCamera(int width, int height, string dllName, float frameRate)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Virtual cameras are available on Windows only.");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        _frameBytes = checked(width * height * 3);
        _library = NativeLibrary.Load(dllName, typeof(SoftCamera).Assembly, DllImportSearchPath.AssemblyDirectory);
        try
        {
            var create = (delegate* unmanaged<int, int, float, nint>)NativeLibrary.GetExport(_library, "scCreateCamera");
            _delete = (delegate* unmanaged<nint, void>)NativeLibrary.GetExport(_library, "scDeleteCamera");
            _sendFrame = (delegate* unmanaged<nint, byte*, void>)NativeLibrary.GetExport(_library, "scSendFrame");
            _waitForConnection = (delegate* unmanaged<nint, float, byte>)NativeLibrary.GetExport(_library, "scWaitForConnection");
            _camera = create(width, height, frameRate);
            if (_camera == 0)
                throw new InvalidOperationException($"{dllName} could not create a {width}x{height} virtual camera.");
        }
        catch
        {
            NativeLibrary.Free(_library);
            throw;
        }
    }

    /// <summary>True while an application is reading the camera (checked without waiting).</summary>
    public bool AppIsConnected => _camera != 0 && _waitForConnection(_camera, 0f) != 0;

    public void PushFrame(byte[] bgr)
    {
        ArgumentNullException.ThrowIfNull(bgr);
        if (bgr.Length < _frameBytes)
            throw new ArgumentException($"A frame needs {_frameBytes} bytes of BGR24.", nameof(bgr));
        ObjectDisposedException.ThrowIf(_camera == 0, this);
        fixed (byte* pixels = bgr) _sendFrame(_camera, pixels);
    }

    public void Dispose()
    {
        var camera = _camera;
        _camera = 0;
        if (camera == 0) return;
        _delete(camera);
        NativeLibrary.Free(_library);
    }
}
