/*
 * Declares the COM interop surface for capturing video and audio from a DeckLink input. The value
 * enums (display modes, pixel formats, input flags, audio rate and sample type) are passed to
 * IDeckLinkInput methods. IDeckLinkInputCallback is registered through SetCallback and receives
 * format-change notifications and frames. The detection flags and change events arrive as
 * arguments to those callbacks. Every method is [PreserveSig], so failures come back as an int
 * HRESULT instead of an exception, and callers must check the result.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace CallaVia.Studio.Camera.Windows.DeckLink.Interop;

internal enum BMDDisplayMode : uint
{
    /// <summary>
    /// Each hex value packs four ASCII characters big-endian, so 0x48703235 reads 0x48 'H', 0x70
    /// 'p', 0x32 '2', 0x35 '5', matching 'Hp25'. The uint backing keeps the full 32-bit code
    /// unsigned as the interop parameter.
    /// </summary>
    BMDDisplayModeNTSC = 0x6E747363, // 'ntsc'
    BMDDisplayModeNTSC2398 = 0x6E743233, // 'nt23'
    BMDDisplayModePAL = 0x70616C20, // 'pal '
    BMDDisplayModePALp = 0x70616C70, // 'palp'
    BMDDisplayModeHD1080p2398 = 0x32337073, // '23ps'
    BMDDisplayModeHD1080p24 = 0x32347073, // '24ps'
    BMDDisplayModeHD1080p25 = 0x48703235, // 'Hp25'
    BMDDisplayModeHD1080p2997 = 0x48703239, // 'Hp29'
    BMDDisplayModeHD1080p30 = 0x48703330, // 'Hp30'
    BMDDisplayModeHD1080i50 = 0x48693530, // 'Hi50'
    BMDDisplayModeHD1080i5994 = 0x48693539, // 'Hi59'
    BMDDisplayModeHD1080i6000 = 0x48693630, // 'Hi60'
    BMDDisplayModeHD1080p50 = 0x48703530, // 'Hp50'
    BMDDisplayModeHD1080p5994 = 0x48703539, // 'Hp59'
    BMDDisplayModeHD1080p6000 = 0x48703630, // 'Hp60'
    BMDDisplayMode2kDCI2398 = 0x32643233, // '2d23'
    BMDDisplayMode2kDCI24 = 0x32643234, // '2d24'
    BMDDisplayMode2kDCI25 = 0x32643235, // '2d25'
    BMDDisplayMode4kDCI2398 = 0x34643233, // '4d23'
    BMDDisplayMode4kDCI24 = 0x34643234, // '4d24'
    BMDDisplayMode4kDCI25 = 0x34643235, // '4d25'
    BMDDisplayMode2  = 0x32646933, // '2di3' 2D 23.98
    BMDDisplayMode24 = 0x32646934, // '2di4' 2D 24.0
    BMDDisplayMode25 = 0x32646935, // '2di5' 2D 25.0
    BMDDisplayMode29 = 0x32646932, // '2di2' 2D 29.97
    BMDDisplayMode30 = 0x32646930, // '2di0' 2D 30.0
    BMDDisplayMode50 = 0x32643530, // '2d50' 2D 50.0
    BMDDisplayMode5994 = 0x32646E35, // '2dn5' 2D 59.94
    BMDDisplayMode6000 = 0x32646936, // '2di6' 2D 60.0

    /// <summary>
    /// Zero is also default(BMDDisplayMode), so an unassigned mode field or variable reads as this
    /// member.
    /// </summary>
    bmdDisplayModeNotSupported = 0x00000000,

    BMDDisplayModeLastPublic = 0x722D7873, // 'r-xs'

    BMDDisplayMode720p2398 = 0x73703233, // 'sp23' 720p 23.98
    BMDDisplayMode720p24 = 0x73703234, // 'sp24' 720p 24.0
    BMDDisplayMode720p25 = 0x73703235, // 'sp25' 720p 25.0
    BMDDisplayMode720p2997 = 0x73703239, // 'sp29' 720p 29.97
    BMDDisplayMode720p30 = 0x73703330, // 'sp30' 720p 30.0
    BMDDisplayMode720p5994 = 0x73703539, // 'sp59' 720p 59.94
    BMDDisplayMode720p60 = 0x73703630, // 'sp60' 720p 60.0
    BMDDisplayMode720p50 = 0x37703530, // '7p50' 720p 50.0
    BMDDisplayMode1080p2398 = 0x31703233, // '1p23' 1080p 23.98
    BMDDisplayMode1080p24 = 0x31703234, // '1p24' 1080p 24.0
    BMDDisplayMode1080p25 = 0x31703235, // '1p25' 1080p 25.0
    BMDDisplayMode1080p2997 = 0x31703239, // '1p29' 1080p 29.97
    BMDDisplayMode1080p30 = 0x31703330, // '1p30' 1080p 30.0

    BMDDisplayModeVesaSXGA75Hz = 0x76734837,  // 'vsH7'
    BMDDisplayModeVesaSXGA60Hz = 0x76734836,  // 'vsH6'
    BMDDisplayModeVesaXGA75Hz = 0x76784737,   // 'vxG7'
    BMDDisplayModeVesaXGA70Hz = 0x76784737,   // 'vxG7'
    BMDDisplayModeVesaXGA60Hz = 0x76784736,   // 'vxG6'
    BMDDisplayModeVesaSVGA75Hz = 0x76735637,  // 'vsV7'
    BMDDisplayModeVesaSVGA60Hz = 0x76735636,  // 'vsV6'
    BMDDisplayModeVesaVGA75Hz = 0x76675737,   // 'vgW7'
    BMDDisplayModeVesaVGA60Hz = 0x76675736,   // 'vgW6'
    BMDDisplayModeVesaWXGA75HzReduced = 0x77786437,  // 'wxd7'
    BMDDisplayModeVesaWXGA60HzReduced = 0x77786436,  // 'wxd6'
    BMDDisplayModeHD720p50 = 0x68703530,     // 'hp50'
}

[Flags]
internal enum BMDVideoInputFlags
{
    /// <summary>
    /// HasFlag with this zero member returns true for any value, so test for it by equality
    /// instead.
    /// </summary>
    bmdVideoInputFlagDefault = 0,
    bmdVideoInputEnableFormatDetection = (1 << 0),
    bmdVideoInputDualStream3D = (1 << 1),
    bmdVideoInputSynchronizeToCaptureGroup = (1 << 2),
    bmdVideoInputEnableHDRMetadata = (1 << 3),
    bmdVideoInputEnableHighFrameRate = (1 << 4),
}

internal enum BMDPixelFormat : uint
{
    /// <summary>
    /// Most formats are four-character codes, like the display modes, but the ARGB member is the
    /// small integer 32.
    /// </summary>
    bmdFormat8BitYUV = 0x32767579, // '2vuy'
    bmdFormat8BitARGB = 32,
    bmdFormat8BitBGRA = 0x42475241, // 'BGRA'
    bmdFormat10BitYUV = 0x76323130, // 'v210'
    bmdFormat10BitRGB = 0x52323130, // 'R210'
    bmdFormat10BitRGBXLE = 0x5232546C,
    bmdFormat10BitRGBX = 0x52313062, // 'R10b'
    bmdFormatH265 = 0x68657631,
    bmdFormatDNxHR = 0x41566468, // 'AVdh'
    bmdFormat12BitRGB = 0x5231324C, //'R12L'
    bmdFormat12BitRGBLE = 0x4C313252, //'L12R'
    bmdFormat12BitRGBXLE = 0x5231316C, //'R11l'
}

[GeneratedComInterface]
[Guid("4D0C4C9C-8913-4920-86DE-5520CFB6C59A")]
internal partial interface IDeckLinkInput
{
    /// <summary>
    /// The source generator fixes vtable slots by declaration order, so reordering, inserting or
    /// removing methods here shifts every later call to the wrong native slot. The preview callback
    /// is passed as a raw pointer with no marshalling.
    /// </summary>
    [PreserveSig] int SetScreenPreviewCallback(nint previewCallback);
    [PreserveSig] int EnableVideoInput(BMDDisplayMode displayMode, BMDPixelFormat pixelFormat, BMDVideoInputFlags flags);
    /// <summary>
    /// The allocator provider is a raw COM pointer, passed through unchanged.
    /// </summary>
    [PreserveSig] int EnableVideoInputWithAllocatorProvider(BMDDisplayMode displayMode, BMDPixelFormat pixelFormat, BMDVideoInputFlags flags, nint allocatorProvider);
    [PreserveSig] int DisableVideoInput();
    [PreserveSig] int EnableAudioInput(BMDAudioSampleRate sampleRate, BMDAudioSampleType sampleType, uint channelCount);
    [PreserveSig] int DisableAudioInput();
    [PreserveSig] int StartStreams();
    [PreserveSig] int StopStreams();
    [PreserveSig] int PauseStreams();
    [PreserveSig] int FlushStreams();
    /// <summary>
    /// The generator marshals the managed callback to a COM pointer, so the implementing class must
    /// be exposable through source-generated COM, for example by marking it [GeneratedComClass].
    /// </summary>
    [PreserveSig] int SetCallback(IDeckLinkInputCallback callback);
}

internal enum BMDAudioSampleRate
{
    /// <summary>
    /// The member's value is the rate itself in hertz.
    /// </summary>
    bmdAudioSampleRate48kHz = 48000
}

internal enum BMDAudioSampleType
{
    /// <summary>
    /// The value equals the bits per sample.
    /// </summary>
    bmdAudioSampleType16bitInteger = 16
}

[GeneratedComInterface]
[Guid("3A94F075-C37D-4BA8-BCC0-1D778C8F881B")]
internal partial interface IDeckLinkInputCallback
{
    /// <summary>
    /// The new display mode arrives as a raw interface pointer, not a marshalled object.
    /// </summary>
    [PreserveSig] int VideoInputFormatChanged(BMDVideoInputFormatChangedEvents notificationEvents, nint newDisplayMode, BMDDetectedVideoInputFormatFlags detectedSignalFlags);
    /// <summary>
    /// The frame and audio packet are raw pointers, so the managed side must do any wrapping or
    /// reference handling itself.
    /// </summary>
    [PreserveSig] int VideoInputFrameArrived(nint videoFrame, nint audioPacket);
}

internal enum BMDVideoInputFormatChangedEvents
{
    /// <summary>
    /// Each value is a single bit, so one notification can combine several of these events with
    /// bitwise OR.
    /// </summary>
    bmdVideoInputColorspaceChanged = 1 << 5,
    bmdVideoInputDisplayModeChanged = 1 << 0,
    bmdVideoInputFieldDominanceChanged = 1 << 1,
    bmdVideoInputFrameRateChanged = 1 << 2,
    bmdVideoInputResolutionChanged = 1 << 4,
}

[Flags]
internal enum BMDDetectedVideoInputFormatFlags
{
    bmdDetectedVideoInputYCbCr422 = 1 << 0,
    bmdDetectedVideoInputRGB444 = 1 << 1,
    bmdDetectedVideoInputDualStream3D = 1 << 2,
    bmdDetectedVideoInputHDR = 1 << 5,
    bmdDetectedVideoInput8BitDepth = 1 << 29,
    bmdDetectedVideoInput10BitDepth = 1 << 30,
    /// <summary>
    /// 1 &lt;&lt; 31 sets the sign bit of the int backing type, so this member is negative. Bitwise
    /// combining and masking still work as for the other bits.
    /// </summary>
    bmdDetectedVideoInput12BitDepth = 1 << 31,
}
