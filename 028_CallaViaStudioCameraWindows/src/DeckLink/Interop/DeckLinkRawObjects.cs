/*
 * Thin views over raw driver COM pointers that call methods directly through vtable slots, using
 * unmanaged stdcall function pointers instead of generated wrappers. Each struct only copies the
 * pointer, so creating or copying one adds no reference, and the lifetime is managed only through
 * the explicit AddRef and Release calls. The slot numbers here must match the library's layout,
 * which TypeLibConformance compares against its RawSlots table.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CallaVia.Studio.Camera.Windows.DeckLink.Interop;

/// <summary>
/// Сырой указатель на IDeckLinkVideoInputFrame драйвера: методы вызываются напрямую
/// по слотам vtable, без COM-обертки.
/// </summary>
[SupportedOSPlatform("windows")]
internal readonly struct RawVideoInputFrame(nint pointer)
{
    /// <summary>
    /// Reads the vtable pointer stored at the start of the object, then the entry at index times
    /// pointer size. On 64-bit, slot 3 sits at byte offset 24, right after the three IUnknown
    /// methods.
    /// </summary>
    private nint Slot(int index) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(pointer), index * nint.Size);

    /// <summary>
    /// Returns the reference count reported by the object after the call.
    /// </summary>
    public uint AddRef() => (uint)Marshal.AddRef(pointer);

    public uint Release() => (uint)Marshal.Release(pointer);

    // IDeckLinkVideoFrame (14.3 and later, without GetBytes): GetWidth 3, GetHeight 4,
    // GetRowBytes 5, GetPixelFormat 6, GetFlags 7; IDeckLinkVideoInputFrame adds GetStreamTime 10
    // and GetHardwareReferenceTimestamp 11.
    public unsafe int Width => ((delegate* unmanaged[Stdcall]<nint, int>)Slot(3))(pointer);

    public unsafe int Height => ((delegate* unmanaged[Stdcall]<nint, int>)Slot(4))(pointer);

    public unsafe int RowBytes => ((delegate* unmanaged[Stdcall]<nint, int>)Slot(5))(pointer);

    public unsafe BMDPixelFormat PixelFormat => ((delegate* unmanaged[Stdcall]<nint, BMDPixelFormat>)Slot(6))(pointer);

    public unsafe BMDFrameFlags Flags => ((delegate* unmanaged[Stdcall]<nint, BMDFrameFlags>)Slot(7))(pointer);

    public unsafe int GetStreamTime(long timeScale, out long frameTime, out long frameDuration)
    {
        // The locals give the native call stable addresses to write into, and the out parameters
        // are assigned from them even when hr reports failure.
        long time = 0, duration = 0;
        // In this slot's native order the two output pointers come before the time scale, while
        // GetHardwareReferenceTimestamp takes the scale first, so the two argument lists differ.
        int hr = ((delegate* unmanaged[Stdcall]<nint, long*, long*, long, int>)Slot(10))(pointer, &time, &duration, timeScale);
        frameTime = time;
        frameDuration = duration;
        return hr;
    }

    public unsafe int GetHardwareReferenceTimestamp(long timeScale, out long frameTime, out long frameDuration)
    {
        long time = 0, duration = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, long, long*, long*, int>)Slot(11))(pointer, timeScale, &time, &duration);
        frameTime = time;
        frameDuration = duration;
        return hr;
    }

    public int QueryVideoBuffer(out RawVideoBuffer buffer)
    {
        // On success QueryInterface returns a new reference that the caller must drop with
        // RawVideoBuffer.Release. The buffer is built whatever hr is, so check hr or IsNull before
        // using it.
        int hr = Marshal.QueryInterface(pointer, in DeckLinkRuntime.IidVideoBuffer, out nint videoBuffer);
        buffer = new RawVideoBuffer(videoBuffer);
        return hr;
    }
}

/// <summary>Сырой указатель на IDeckLinkVideoBuffer кадра.</summary>
[SupportedOSPlatform("windows")]
internal readonly struct RawVideoBuffer(nint pointer)
{
    /// <summary>
    /// Lets callers test the pointer before calling through a vtable that would otherwise be read
    /// from address zero.
    /// </summary>
    public bool IsNull => pointer == nint.Zero;

    private nint Slot(int index) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(pointer), index * nint.Size);

    /// <summary>
    /// Drops one reference and discards the remaining count, unlike the frame's Release.
    /// </summary>
    public void Release() => Marshal.Release(pointer);

    // IDeckLinkVideoBuffer: GetBytes 3, StartAccess 4, EndAccess 5.
    public unsafe int GetBytes(out nint bytes)
    {
        nint value = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(3))(pointer, &value);
        bytes = value;
        return hr;
    }

    public unsafe int StartAccess(BMDBufferAccessFlags flags) =>
        ((delegate* unmanaged[Stdcall]<nint, BMDBufferAccessFlags, int>)Slot(4))(pointer, flags);

    public unsafe int EndAccess(BMDBufferAccessFlags flags) =>
        ((delegate* unmanaged[Stdcall]<nint, BMDBufferAccessFlags, int>)Slot(5))(pointer, flags);
}

/// <summary>
/// Raw view of an audio packet, read through slots 3 to 5 in the same way.
/// </summary>
[SupportedOSPlatform("windows")]
internal readonly struct RawAudioInputPacket(nint pointer)
{
    private nint Slot(int index) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(pointer), index * nint.Size);

    // IDeckLinkAudioInputPacket: GetSampleFrameCount 3, GetBytes 4, GetPacketTime 5.
    public unsafe int SampleFrameCount => ((delegate* unmanaged[Stdcall]<nint, int>)Slot(3))(pointer);

    public unsafe int GetBytes(out nint bytes)
    {
        nint value = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(4))(pointer, &value);
        bytes = value;
        return hr;
    }

    public unsafe int GetPacketTime(long timeScale, out long packetTime)
    {
        long value = 0;
        // Here the output pointer comes before the time scale in the native signature.
        int hr = ((delegate* unmanaged[Stdcall]<nint, long*, long, int>)Slot(5))(pointer, &value, timeScale);
        packetTime = value;
        return hr;
    }
}

[SupportedOSPlatform("windows")]
internal readonly struct RawDisplayMode(nint pointer)
{
    private nint Slot(int index) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(pointer), index * nint.Size);
}
