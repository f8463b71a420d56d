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
    /// Reads vtable entry index from the object's vtable; slots 0 to 2 are IUnknown, so driver
    /// methods start at 3.
    /// </summary>
    private nint Slot(int index) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(pointer), index * nint.Size);

    public uint AddRef() => (uint)Marshal.AddRef(pointer);

    public uint Release() => (uint)Marshal.Release(pointer);

    public int QueryVideoBuffer(out RawVideoBuffer buffer)
    {
        // On failure videoBuffer may be zero; callers should check IsNull before use and Release
        // only a non-null buffer.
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
    /// True when the QueryInterface for the buffer produced no pointer.
    /// </summary>
    public bool IsNull => pointer == nint.Zero;

    private nint Slot(int index) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(pointer), index * nint.Size);

    public void Release() => Marshal.Release(pointer);
}

[SupportedOSPlatform("windows")]
internal readonly struct RawAudioInputPacket(nint pointer)
{
    private nint Slot(int index) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(pointer), index * nint.Size);
}

[SupportedOSPlatform("windows")]
internal readonly struct RawDisplayMode(nint pointer)
{
    private nint Slot(int index) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(pointer), index * nint.Size);
}
