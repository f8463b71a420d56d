// Stand-in for Vortice.MediaFoundation's COM wrappers: without Media Foundation no object is ever created, and every call fails as Media Foundation being absent.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    public Result Set<T>(Guid key, T value) => MediaFactory.NotInstalled;

    public T Get<T>(Guid key) => throw MediaFactory.Unavailable();

    public string GetString(Guid key) => throw MediaFactory.Unavailable();

    public Result GetUInt32(Guid key, out uint value)
    {
        value = 0;
        return MediaFactory.NotInstalled;
    }

    public Result GetUInt64(Guid key, out ulong value)
    {
        value = 0;
        return MediaFactory.NotInstalled;
    }

    public Result SetUInt32(Guid key, uint value) => MediaFactory.NotInstalled;
}

public class IMFActivate(nint nativePtr) : IMFAttributes(nativePtr);

public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

public class IMFMediaSource(nint nativePtr) : ComObject(nativePtr)
{
    public void Shutdown() => throw MediaFactory.Unavailable();
}

public class IMFDXGIDeviceManager(nint nativePtr) : ComObject(nativePtr)
{
    public Result ResetDevice(ComObject device) => MediaFactory.NotInstalled;
}

public class IMFSourceReader(nint nativePtr) : ComObject(nativePtr)
{
    public IMFMediaType GetNativeMediaType(int streamIndex, int mediaTypeIndex) => throw MediaFactory.Unavailable();

    public IMFMediaType GetCurrentMediaType(int streamIndex) => throw MediaFactory.Unavailable();

    public void SetCurrentMediaType(int streamIndex, IMFMediaType mediaType) => throw MediaFactory.Unavailable();

    public void Flush(int streamIndex) => throw MediaFactory.Unavailable();
}

public class IMFSourceReaderEx(nint nativePtr) : IMFSourceReader(nativePtr)
{
    public void SetNativeMediaType(int streamIndex, IMFMediaType mediaType) => throw MediaFactory.Unavailable();
}
