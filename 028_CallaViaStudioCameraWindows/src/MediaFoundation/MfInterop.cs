/*
 * Holds the Media Foundation interop the capture code calls directly: one-time platform startup,
 * enumeration of video capture devices, creation of the COM callback object for an asynchronous
 * source reader, and raw vtable calls on reader, sample, buffer and DXGI buffer pointers. The raw
 * calls take unmanaged pointers with no wrapper, read the function pointer from a fixed vtable
 * slot, and return the HRESULT or a bool for success; COM reference counts are left to the caller
 * except where a method releases what it acquires itself.
 */
using Vortice.MediaFoundation;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using SharpGen.Runtime;
using System.Runtime.Versioning;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation;

[SupportedOSPlatform("windows")]
internal static partial class MfInterop
{
    /// <summary>
    /// Produces the COM interface pointers handed to Media Foundation for source generated COM
    /// classes such as MfSourceReaderCallback.
    /// </summary>
    private static readonly StrategyBasedComWrappers Wrappers = new StrategyBasedComWrappers();
    /// <summary>
    /// Runs MFStartup at most once per process, even under concurrent first use; the cached HRESULT
    /// is returned to every later caller.
    /// </summary>
    private static readonly Lazy<int> s_startup = new(StartUp, LazyThreadSafetyMode.ExecutionAndPublication);

    public static readonly Guid IidDxgiBuffer = Guid.Parse("e7174cfa-1c9e-48b1-8866-626226bfc258");
    public static readonly Guid Iid2DBuffer = Guid.Parse("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb");
    public static readonly Guid IidTexture2D = Guid.Parse("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    private static readonly Guid IidUnknown = Guid.Parse("00000000-0000-0000-c000-000000000046");
    public const int S_OK = 0;
    public const int FirstVideoStream = unchecked((int)0xFFFFFFFC); // MF_SOURCE_READER_FIRST_VIDEO_STREAM
    public const int CurrentTypeIndex = -1;     // MF_SOURCE_READER_CURRENT_TYPE_INDEX
    // IMFSourceReader::ReadSample stream-flag bits.
    public const int FlagError = 1, FlagEndOfStream = 2;
    /// <summary>
    /// These flag bits match the MF_SOURCE_READERF_* constants below, which are defined from them.
    /// </summary>
    public const int FlagNativeMediaTypeChanged = 16, FlagCurrentMediaTypeChanged = 32;
    public const int FlagStreamTick = 256;
    public const int MF_SOURCE_READER_FIRST_VIDEO_STREAM = FirstVideoStream;
    public const int MF_SOURCE_READER_CURRENT_TYPE_INDEX = CurrentTypeIndex;
    public const uint MF_SOURCE_READERF_ERROR = FlagError;
    public const uint MF_SOURCE_READERF_ENDOFSTREAM = FlagEndOfStream;
    public const uint MF_SOURCE_READERF_NEWSTREAM = 4;
    public const uint MF_SOURCE_READERF_NATIVEMEDIATYPECHANGED = FlagNativeMediaTypeChanged;
    public const uint MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED = FlagCurrentMediaTypeChanged;
    public const uint MF_SOURCE_READERF_ALLEFFECTSREMOVED = 512;
    public const uint MF_SOURCE_READERF_STREAMTICK = FlagStreamTick;
    public const int MF_E_INVALIDMEDIATYPE = unchecked((int)0xC00D36B4);
    public const int MF_E_NO_MORE_TYPES = unchecked((int)0xC00D36B9);
    public const int MF_E_SHUTDOWN = unchecked((int)0xC00D3E85);

    [LibraryImport("mf.dll", EntryPoint = "MFEnumDeviceSources")]
    private static partial int MFEnumDeviceSources(nint attributes, out nint activates, out uint count);

    /// <summary>
    /// A negative result is a failed startup; callers such as EnumerateVideoCaptureDevices check it
    /// before any Media Foundation call.
    /// </summary>
    public static int EnsureStarted() => s_startup.Value;

    private static int StartUp() => MediaFactory.MFStartup(resetExisting: false).Code;

    [LibraryImport("ole32.dll")]
    private static partial void CoTaskMemFree(nint memory);

    /// <summary>
    /// Each call creates a new callback object wrapping the sink and returns a COM interface
    /// pointer for it, suitable to pass as a reader's asynchronous callback.
    /// </summary>
    public static nint CreateCallback(IMfSourceReaderSink sink) =>
        Wrappers.GetOrCreateComInterfaceForObject(new MfSourceReaderCallback(sink), CreateComInterfaceFlags.None);

    /// <summary>
    /// Returns an empty list when startup or enumeration fails; each entry pairs a device's
    /// friendly name with its symbolic link.
    /// </summary>
    public static unsafe List<MfDeviceEntry> EnumerateVideoCaptureDevices()
    {
        var result = new List<MfDeviceEntry>();
        // Skips enumeration if MFStartup failed.
        if (EnsureStarted() < 0) return result;
        using var attributes = MediaFactory.MFCreateAttributes(1);
        attributes.Set(CaptureDeviceAttributeKeys.SourceType,
            CaptureDeviceAttributeKeys.SourceTypeVidcap).CheckError();
        // MFEnumDeviceSources allocates the pointer array; it is freed below with CoTaskMemFree
        // once every entry has been read.
        if (MFEnumDeviceSources(attributes.NativePointer, out var array, out var count) < 0 || array == nint.Zero)
            return result;
        try
        {
            for (uint index = 0; index < count; index++)
            {
                // Reads the index-th IMFActivate pointer from the returned array.
                var activate = *((nint*)array + index);
                // The using disposes each wrapper before the next iteration.
                using var item = new IMFActivate(activate);
                result.Add(new MfDeviceEntry(
                    item.GetString(CaptureDeviceAttributeKeys.FriendlyName),
                    item.GetString(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink)));
            }
        }
        finally { CoTaskMemFree(array); }
        return result;
    }

    /// <summary>
    /// A COM pointer points at its vtable pointer; this reads that table and returns the function
    /// pointer at the given slot.
    /// </summary>
    private static unsafe nint Slot(nint com, int index) => ((nint*)*(nint*)com)[index];

    // Vtable slots: IUnknown takes 0-2 and IMFAttributes 3-32, so IMFSample's own methods follow.
    private const int SourceReaderReadSample = 9;
    /// <summary>
    /// Slot numbers are positions in the Media Foundation interfaces' vtables; a wrong slot would
    /// call an unrelated method with mismatched arguments.
    /// </summary>
    private const int SampleGetSampleTime = 35;
    private const int SampleGetBufferByIndex = 40;
    private const int MediaBufferLock = 3, MediaBufferUnlock = 4;
    private const int Buffer2DLock2D = 3, Buffer2DUnlock2D = 4;
    private const int DxgiBufferGetResource = 3, DxgiBufferGetSubresourceIndex = 4;

    /// <summary>
    /// IMFSourceReader::ReadSample in async mode: every out pointer is null and the sample arrives
    /// through the reader's callback.
    /// </summary>
    public static unsafe int ReadSampleAsync(nint reader) =>
        ((delegate* unmanaged[Stdcall]<nint, int, int, nint, nint, nint, nint, int>)Slot(reader, SourceReaderReadSample))(
            reader, FirstVideoStream, 0, 0, 0, 0, 0);

    /// <summary>
    /// Returns false when the sample has no time set or the call fails; time is 0 in that case.
    /// </summary>
    public static unsafe bool TryGetSampleTime(nint sample, out long time)
    {
        long value = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, long*, int>)Slot(sample, SampleGetSampleTime))(sample, &value);
        time = value;
        return hr >= 0;
    }

    /// <summary>
    /// Returns the HRESULT; on success the caller owns a reference to the buffer.
    /// </summary>
    public static unsafe int GetBufferByIndex(nint sample, int index, out nint buffer)
    {
        nint value = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)Slot(sample, SampleGetBufferByIndex))(sample, index, &value);
        buffer = value;
        return hr;
    }

    /// <summary>
    /// Passes null for the maximum length, which the call allows, so only the data pointer and
    /// current length are returned; a successful Lock must be paired with Unlock.
    /// </summary>
    public static unsafe int Lock(nint buffer, out nint data, out int currentLength)
    {
        nint bytes = 0;
        int current = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int*, int*, int>)Slot(buffer, MediaBufferLock))(
            buffer, &bytes, null, &current);
        data = bytes;
        currentLength = current;
        return hr;
    }

    public static unsafe int Unlock(nint buffer) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)Slot(buffer, MediaBufferUnlock))(buffer);

    /// <summary>
    /// Gives the first scanline and the pitch in bytes; the pitch can be negative for bottom-up
    /// images, and each successful Lock2D must be paired with Unlock2D.
    /// </summary>
    public static unsafe int Lock2D(nint buffer2D, out nint scanline0, out int pitch)
    {
        nint bytes = 0;
        int value = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int*, int>)Slot(buffer2D, Buffer2DLock2D))(
            buffer2D, &bytes, &value);
        scanline0 = bytes;
        pitch = value;
        return hr;
    }

    public static unsafe int Unlock2D(nint buffer2D) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)Slot(buffer2D, Buffer2DUnlock2D))(buffer2D);

    /// <summary>IMFDXGIBuffer::GetResource for the buffer's ID3D11Texture2D; the caller releases it.</summary>
    public static unsafe int GetTexture(nint dxgiBuffer, out nint texture)
    {
        nint value = 0;
        Guid iid = IidTexture2D;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Slot(dxgiBuffer, DxgiBufferGetResource))(
            dxgiBuffer, &iid, &value);
        texture = value;
        return hr;
    }

    /// <summary>
    /// The unsigned index is reinterpreted as int without overflow checking.
    /// </summary>
    public static unsafe int GetSubresourceIndex(nint dxgiBuffer, out int subresource)
    {
        uint value = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint*, int>)Slot(dxgiBuffer, DxgiBufferGetSubresourceIndex))(
            dxgiBuffer, &value);
        subresource = unchecked((int)value);
        return hr;
    }

    /// <summary>
    /// On success the returned pointer holds its own reference, which the caller must release.
    /// </summary>
    public static nint QueryOrNull(nint com, in Guid iid)
    {
        var result = Marshal.QueryInterface(com, in iid, out var value);
        return result >= 0 ? value : nint.Zero;
    }

    /// <summary>
    /// Compares COM identity: two pointers name the same object exactly when their IUnknown
    /// interfaces match. Either pointer being zero counts as different, and the references taken
    /// for the comparison are released in finally.
    /// </summary>
    public static bool IsSameObject(nint left, nint right)
    {
        if (left == nint.Zero || right == nint.Zero) return false;
        if (left == right) return true;
        var a = QueryOrNull(left, in IidUnknown);
        var b = QueryOrNull(right, in IidUnknown);
        try { return a != nint.Zero && a == b; }
        finally
        {
            if (a != nint.Zero) Marshal.Release(a);
            if (b != nint.Zero) Marshal.Release(b);
        }
    }
}
