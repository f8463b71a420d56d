// Stand-in for Vortice.MediaFoundation: Media Foundation is not part of this build, so MFStartup fails as it does where mfplat.dll is missing, and nothing after it can be created.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    /// <summary>HRESULT_FROM_WIN32(ERROR_MOD_NOT_FOUND): the Media Foundation platform is not installed.</summary>
    internal static readonly Result NotInstalled = new(unchecked((int)0x8007007E));

    internal static SharpGenException Unavailable() =>
        new(NotInstalled, "Media Foundation is not available on this system.");

    public static Result MFStartup(bool resetExisting = false) => NotInstalled;

    public static IMFAttributes MFCreateAttributes(int initialSize) => throw Unavailable();

    public static IMFMediaType MFCreateMediaType() => throw Unavailable();

    public static IMFMediaSource MFCreateDeviceSource(IMFAttributes attributes) => throw Unavailable();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw Unavailable();

    public static IMFSourceReader MFCreateSourceReaderFromMediaSource(IMFMediaSource mediaSource,
        IMFAttributes? attributes = null) => throw Unavailable();

    /// <summary>
    /// Stores nothing and reports failure, where Media Foundation packs width and height into one
    /// 64-bit attribute.
    /// </summary>
    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height) =>
        NotInstalled;

    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator) =>
        NotInstalled;

    public static Result MFGetAttributeSize(IMFAttributes attributes, Guid key, out uint width, out uint height)
    {
        width = height = 0;
        return NotInstalled;
    }

    public static Result MFGetAttributeRatio(IMFAttributes attributes, Guid key, out uint numerator, out uint denominator)
    {
        numerator = denominator = 0;
        return NotInstalled;
    }
}

public static class ResultCode
{
    /// <summary>MF_E_ATTRIBUTENOTFOUND.</summary>
    public static readonly Result Attributenotfound = new(unchecked((int)0xC00D36E6));
}
