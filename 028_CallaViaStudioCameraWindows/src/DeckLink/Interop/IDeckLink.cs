/*
 * Declares the managed side of the capture card's COM API: uint enums for its numeric constants,
 * and interfaces that the COM source generator turns into vtable calls. Flag enums are bitmasks
 * combined with OR, while most ID and mode enums hold four-character codes packed into one uint,
 * with the first character in the highest byte. Every interface method is marked PreserveSig, so
 * it returns the native value, mostly an HRESULT, instead of throwing, and each caller must check
 * it. Objects handed back by the native side arrive as raw IntPtr values that the caller wraps and
 * releases itself, and strings cross as BSTRs through BStrStringMarshaller.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace CallaVia.Studio.Camera.Windows.DeckLink.Interop
{
    /// <summary>
    /// The bits combine, so a device busy capturing and playing reads as CaptureBusy | PlaybackBusy
    /// = 3, and None (0) means no bit is set.
    /// </summary>
    [Flags]
    internal enum BMDDeviceBusyState : uint
    {
        None = 0,
        CaptureBusy = 1 << 0,
        PlaybackBusy = 1 << 1,
        SerialPortBusy = 1 << 2,
    }

    /// <summary>
    /// The uint base keeps each value 32 bits wide, matching the native parameter, so an ID passes
    /// by value with no conversion.
    /// </summary>
    internal enum BMDDeckLinkStatusID : uint
    {
        DetectedVideoInputMode = 0x6476696D,            // 'dvim'
        DetectedVideoInputFormatFlags = 0x64766666,      // 'dvff'
        DetectedVideoInputColorspace = 0x6473636C,       // 'dscl'
        DetectedVideoInputDynamicRange = 0x64736472,     // 'dsdr'
        CurrentVideoInputMode = 0x6376696D,              // 'cvim'
        CurrentVideoInputPixelFormat = 0x63766970,       // 'cvip'
        PCIExpressLinkWidth = 0x70776964,                // 'pwid'
        PCIExpressLinkSpeed = 0x706C6E6B,                // 'plnk'
        Busy = 0x62757379,                               // 'busy'
        VideoInputSignalLocked = 0x7669736C,             // 'visl'
        ReferenceSignalLocked = 0x7265666C,              // 'refl'
    }

    /// <summary>
    /// Colour model and bit depth are separate bits, so a 10-bit 4:2:2 signal reports YCbCr422 |
    /// Depth10Bit = 0x11.
    /// </summary>
    [Flags]
    internal enum BMDDetectedVideoInputFormatFlags : uint
    {
        None = 0,
        YCbCr422 = 1 << 0,
        RGB444 = 1 << 1,
        DualStream3D = 1 << 2,
        Depth12Bit = 1 << 3,
        Depth10Bit = 1 << 4,
        Depth8Bit = 1 << 5,
    }

    // BMDVideoConnection — e.g. HDMI vs SDI
    [Flags]
    internal enum BMDVideoConnection : uint
    {
        /// <summary>
        /// Several connections can be set at once, as in Sdi | Hdmi = 3; Unspecified is the empty
        /// mask, not a connection.
        /// </summary>
        Unspecified = 0,
        Sdi = 1 << 0,
        Hdmi = 1 << 1,
        OpticalSdi = 1 << 2,
        Component = 1 << 3,
        Composite = 1 << 4,
        SVideo = 1 << 5,
    }

    // BMDDisplayMode — FourCC values
    internal enum BMDDisplayMode : uint
    {
        NTSC        = 0x6E747363,  // 'ntsc'
        /// <summary>
        /// NTSC_i shares NTSC's value, so the two compare equal, Enum.ToString may print either
        /// name, and a switch with a case for each one won't compile.
        /// </summary>
        NTSC_i      = NTSC,
        HD1080p5994 = 0x48703539,  // 'Hp59'
        Unknown     = 0x69756E6B,  // 'iunk'
    }

    // BMDPixelFormat
    internal enum BMDPixelFormat : uint
    {
        Unspecified     = 0,
        Format8BitYUV   = 0x32767579,  // '2vuy' — UYVY
        Format10BitYUV  = 0x76323130,  // 'v210'
        Format8BitARGB  = 0x00000020,  // ARGB
        Format8BitBGRA  = 0x42475241,  // 'BGRA'
        Format10BitRGB  = 0x72323130,  // 'r210'
        Format12BitRGB  = 0x52313242,  // 'R12B'
        Format10BitRGBXLE = 0x5231306C, // 'R10l'
    }

    // BMDVideoInputFormatChangedEvents — bitmask
    [Flags]
    internal enum BMDVideoInputFormatChangedEvents : uint
    {
        /// <summary>
        /// One callback can report several changes at once; a new mode plus a new colourspace
        /// arrives as DisplayModeChanged | ColorspaceChanged = 5.
        /// </summary>
        DisplayModeChanged       = 1 << 0,
        FieldDominanceChanged    = 1 << 1,
        ColorspaceChanged        = 1 << 2,
    }

    // BMDVideoInputFlags
    [Flags]
    internal enum BMDVideoInputFlags : uint
    {
        Default = 0,
        /// <summary>
        /// Default sets no bits, so format detection stays off unless this bit is OR'd into the
        /// flags passed to EnableVideoInput.
        /// </summary>
        EnableFormatDetection = 1 << 0,
    }

    // BMDVideoInputConversionMode
    internal enum BMDVideoInputConversionMode : uint
    {
        /// <summary>
        /// This is the only member, so every DoesSupportVideoMode call made with this enum asks for
        /// no input conversion.
        /// </summary>
        NoVideoInputConversion = 0x6e6f6e65,  // 'none'
    }

    // BMDSupportedVideoModeFlags
    internal enum BMDSupportedVideoModeFlags : uint
    {
        /// <summary>
        /// This is the only member, so DoesSupportVideoMode can only be passed an empty flags mask.
        /// </summary>
        Default = 0,
    }

    // BMDDisplayModeFlags
    [Flags]
    internal enum BMDDisplayModeFlags : uint
    {
        /// <summary>
        /// The colourspace bits are separate, so a mode reporting ColorspaceRec709 alone returns 4
        /// from GetFlags.
        /// </summary>
        Supports3D = 1 << 0,
        ColorspaceRec601 = 1 << 1,
        ColorspaceRec709 = 1 << 2,
        ColorspaceRec2020 = 1 << 3,
    }

    // BMDFieldDominance
    internal enum BMDFieldDominance : uint
    {
        /// <summary>
        /// Unknown is zero and is not a four-character code, unlike the other members.
        /// </summary>
        Unknown = 0,
        LowerFieldFirst = 0x6c6f7772,     // 'lowr'
        UpperFieldFirst = 0x75707072,     // 'uppr'
        ProgressiveFrame = 0x70726f67,    // 'prog'
        ProgressiveSegmentedFrame = 0x70736620, // 'psf '
    }

    // BMDFrameFlags
    [Flags]
    internal enum BMDFrameFlags : uint
    {
        Default = 0,
        /// <summary>
        /// None aliases Default, so both names stand for the empty mask.
        /// </summary>
        None = Default,
        FlipVertical = 1 << 0,
        ContainsHDRMetadata = 1 << 1,
        CapturedAsPsF = 1 << 30,
        /// <summary>
        /// The literal must be 1u: as an int, 1 &lt;&lt; 31 is negative and can't become a constant
        /// of a uint enum.
        /// </summary>
        HasNoInputSource = 1u << 31,
    }

    // BMDVideoIOSupport — bitmask: Capture = 1<<0, Playback = 1<<1
    [Flags]
    internal enum BMDVideoIOSupport : uint
    {
        None = 0,
        /// <summary>
        /// A card that can both capture and play reports Capture | Playback = 3.
        /// </summary>
        Capture = 1 << 0,
        Playback = 1 << 1,
    }

    // BMDBufferAccessFlags — bitmask: Read = 1<<0, Write = 1<<1
    [Flags]
    internal enum BMDBufferAccessFlags : uint
    {
        Read = 1 << 0,
        Write = 1 << 1,
        /// <summary>
        /// ReadAndWrite is the OR of the other two bits, which is 3.
        /// </summary>
        ReadAndWrite = Read | Write,
    }

    internal enum BMDDeckLinkAPIInformationID : uint
    {
        APIVersion = 0x76657273,  // 'vers'
    }

    /// <summary>
    /// BMDDeckLinkAttributeID — fourcc constants.
    /// </summary>
    internal enum BMDDeckLinkAttributeID : uint
    {
        /// <summary>
        /// Each ID is passed to one of the typed getters on IDeckLinkProfileAttributes, and the
        /// caller picks the getter that fits the value's type.
        /// </summary>
        SupportsInputFormatDetection    = 0x696E6664,  // 'infd'
        SupportsHDRMetadata             = 0x6864726D,  // 'hdrm'
        SupportsColorspaceMetadata      = 0x636D6574,  // 'cmet'
        SupportsSynchronizeToCaptureGroup = 0x73746367, // 'stcg'
        SupportsDualLinkSDI             = 0x73646C73,  // 'sdls'
        SupportsQuadLinkSDI             = 0x73716C73,  // 'sqls'
        HasLTCTimecodeInput             = 0x686C7463,  // 'hltc'
        MaximumAudioChannels            = 0x6D616368,  // 'mach'
        NumberOfSubDevices              = 0x6E736264,  // 'nsbd'
        SubDeviceIndex                  = 0x73756269,  // 'subi'
        PersistentID                    = 0x70656964,  // 'peid'
        DeviceGroupID                   = 0x64676964,  // 'dgid'
        TopologicalID                   = 0x746F6964,  // 'toid'
        /// <summary>
        /// This value equals BMDDeckLinkConfigurationID.VideoInputConnection, but the two sit in
        /// separate enums, so neither can stand in for the other without a cast.
        /// </summary>
        VideoInputConnections           = 0x7669636E,  // 'vicn'
        AudioInputConnections           = 0x6169636E,  // 'aicn'
        VideoIOSupport                  = 0x76696F73,  // 'vios'
        DeviceInterface                 = 0x64627573,  // 'dbus'
        ProfileID                       = 0x70726964,  // 'prid'
        Duplex                          = 0x64757078,  // 'dupx'
        DisplayName                     = 0x6473706E,  // 'dspn'
        ModelName                       = 0x6D646C6E,  // 'mdln'
        DeviceHandle                    = 0x64657668,  // 'devh'
        VendorName                      = 0x766E6472,  // 'vndr'
    }

    /// <summary>
    /// BMDDeckLinkConfigurationID — vendor fourcc constants.
    /// </summary>
    internal enum BMDDeckLinkConfigurationID : uint
    {
        VideoInputConnection = 0x7669636E,  // 'vicn'
    }

    /// <summary>
    /// BMDDuplexMode — fourcc constants.
    /// </summary>
    internal enum BMDDuplexMode : uint
    {
        Full   = 0x64786675,  // 'dxfu'
        Half   = 0x64786861,  // 'dxha'
        /// <summary>
        /// HalfDuplex aliases Half and carries the same four-character code.
        /// </summary>
        HalfDuplex = Half,
        Simplex = 0x64787370,  // 'dxsp'
        Inactive = 0x6478696E,  // 'dxin'
    }

    /// <summary>
    /// BMDAudioSampleType — bits per sample.
    /// </summary>
    internal enum BMDAudioSampleType : uint
    {
        /// <summary>
        /// Each value is the bit count itself, so it can go straight into size arithmetic: for
        /// example, 2 channels × 32 bits / 8 gives 8 bytes per sample frame.
        /// </summary>
        Integer16 = 16,
        Integer32 = 32,
    }

    /// <summary>
    /// BMDAudioSampleRate — constant: 48000 Hz.
    /// </summary>
    internal enum BMDAudioSampleRate : uint
    {
        /// <summary>
        /// The value is the rate in Hz, not a code.
        /// </summary>
        Rate48kHz = 48000,
    }

    [GeneratedComInterface, Guid("c418fbdd-0587-48ed-8fe5-640f0a14af91")]
    internal partial interface IDeckLink
    {
        /// <summary>
        /// The source generator calls these methods by vtable slot, in declaration order after
        /// IUnknown's three methods, so reordering or inserting a method in any of these interfaces
        /// calls the wrong native function.
        /// </summary>
        [PreserveSig]
        int GetModelName([MarshalUsing(typeof(BStrStringMarshaller))] out string name);

        [PreserveSig]
        int GetDisplayName([MarshalUsing(typeof(BStrStringMarshaller))] out string name);
    }

    [GeneratedComInterface, Guid("7bea3c68-730d-4322-af34-8a7152b532a4")]
    internal partial interface IDeckLinkAPIInformation
    {
        /// <summary>
        /// The out int is a 4-byte BOOL, where any nonzero value means true.
        /// </summary>
        [PreserveSig]
        int GetFlag(BMDDeckLinkAPIInformationID id, out int value);

        /// <summary>
        /// Integer values come back as 64-bit long, whatever the range of the ID being queried.
        /// </summary>
        [PreserveSig]
        int GetInt(BMDDeckLinkAPIInformationID id, out long value);

        [PreserveSig]
        int GetFloat(BMDDeckLinkAPIInformationID id, out double value);

        [PreserveSig]
        int GetString(BMDDeckLinkAPIInformationID id, [MarshalUsing(typeof(BStrStringMarshaller))] out string value);
    }

    [GeneratedComInterface, Guid("912f634b-2d4e-40a4-8aab-8d80b73f1289")]
    internal partial interface IDeckLinkConfiguration
    {
        /// <summary>
        /// A setter's effect can only be seen through its returned HRESULT, since failures aren't
        /// turned into exceptions.
        /// </summary>
        [PreserveSig]
        int SetFlag(BMDDeckLinkConfigurationID id, int value);

        [PreserveSig]
        int GetFlag(BMDDeckLinkConfigurationID id, out int value);

        [PreserveSig]
        int SetInt(BMDDeckLinkConfigurationID id, long value);

        [PreserveSig]
        int GetInt(BMDDeckLinkConfigurationID id, out long value);

        [PreserveSig]
        int SetFloat(BMDDeckLinkConfigurationID id, double value);

        [PreserveSig]
        int GetFloat(BMDDeckLinkConfigurationID id, out double value);

        [PreserveSig]
        int SetString(BMDDeckLinkConfigurationID id, [MarshalUsing(typeof(BStrStringMarshaller))] string value);

        [PreserveSig]
        int GetString(BMDDeckLinkConfigurationID id, [MarshalUsing(typeof(BStrStringMarshaller))] out string value);

        [PreserveSig]
        int WriteConfigurationToPreferences();
    }

    [GeneratedComInterface, Guid("3eb2c1ab-0a3d-4523-a3ad-f40d7fb14e78")]
    internal partial interface IDeckLinkDisplayMode
    {
        [PreserveSig]
        int GetName([MarshalUsing(typeof(BStrStringMarshaller))] out string name);

        // Returns the BMDDisplayMode FourCC directly.
        [PreserveSig]
        BMDDisplayMode GetDisplayMode();

        /// <summary>
        /// The width comes back as the return value, not as an HRESULT, so there is no failure code
        /// here to check.
        /// </summary>
        [PreserveSig]
        int GetWidth();

        [PreserveSig]
        int GetHeight();

        // HRESULT with out-params (NOT a return value)
        [PreserveSig]
        int GetFrameRate(out long frameDuration, out long timeScale);

        // Returns BMDFieldDominance directly.
        [PreserveSig]
        BMDFieldDominance GetFieldDominance();

        /// <summary>
        /// The return value is the mask itself, not an HRESULT, and it is tested bit by bit against
        /// BMDDisplayModeFlags.
        /// </summary>
        [PreserveSig]
        BMDDisplayModeFlags GetFlags();
    }

    [GeneratedComInterface, Guid("9c88499f-f601-4021-b80b-032e4eb41c35")]
    internal partial interface IDeckLinkDisplayModeIterator
    {
        /// <summary>
        /// Under COM out-parameter rules, the pointer carries a reference that the caller owns, and
        /// it must be released once the caller is done, even after wrapping it.
        /// </summary>
        [PreserveSig]
        int Next(out IntPtr displayMode);
    }

    [GeneratedComInterface, Guid("4095db82-e294-4b8c-aaa8-3b9e80c49336")]
    internal partial interface IDeckLinkInput
    {
        // HRESULT with out-params
        [PreserveSig]
        int DoesSupportVideoMode(
            BMDVideoConnection connection,
            BMDDisplayMode requestedMode,
            BMDPixelFormat requestedPixelFormat,
            BMDVideoInputConversionMode conversionMode,
            BMDSupportedVideoModeFlags flags,
            out BMDDisplayMode actualMode,
            out int supported);

        // HRESULT with out-params
        [PreserveSig]
        int GetDisplayMode(BMDDisplayMode displayMode, out IntPtr resultDisplayMode);

        // HRESULT with out-params
        [PreserveSig]
        int GetDisplayModeIterator(out IntPtr iterator);

        /// <summary>
        /// Unlike SetCallback, this takes a raw interface pointer, so the caller has to produce and
        /// keep alive the COM pointer itself.
        /// </summary>
        [PreserveSig]
        int SetScreenPreviewCallback(IntPtr previewCallback);

        /// <summary>
        /// The mode, pixel format and flags go in as their raw uint codes.
        /// </summary>
        [PreserveSig]
        int EnableVideoInput(BMDDisplayMode displayMode, BMDPixelFormat pixelFormat, BMDVideoInputFlags flags);

        /// <summary>
        /// The allocator provider is a raw interface pointer that the caller obtains and manages.
        /// </summary>
        [PreserveSig]
        int EnableVideoInputWithAllocatorProvider(BMDDisplayMode displayMode, BMDPixelFormat pixelFormat, BMDVideoInputFlags flags, IntPtr allocatorProvider);

        [PreserveSig]
        int DisableVideoInput();

        // HRESULT with out-params
        [PreserveSig]
        int GetAvailableVideoFrameCount(out uint availableFrameCount);

        /// <summary>
        /// Data rate follows from the three arguments: 48000 Hz × 2 channels × 4 bytes for
        /// Integer32 gives 384000 bytes per second.
        /// </summary>
        [PreserveSig]
        int EnableAudioInput(BMDAudioSampleRate sampleRate, BMDAudioSampleType sampleType, uint channelCount);

        [PreserveSig]
        int DisableAudioInput();

        // HRESULT with out-params
        [PreserveSig]
        int GetAvailableAudioSampleFrameCount(out uint availableSampleFrameCount);

        /// <summary>
        /// StartStreams, StopStreams, PauseStreams and FlushStreams report success only through the
        /// returned HRESULT.
        /// </summary>
        [PreserveSig]
        int StartStreams();

        [PreserveSig]
        int StopStreams();

        [PreserveSig]
        int PauseStreams();

        [PreserveSig]
        int FlushStreams();

        /// <summary>
        /// Here the generated stub marshals a managed callback object into a COM pointer, instead
        /// of taking an IntPtr.
        /// </summary>
        [PreserveSig]
        int SetCallback(IDeckLinkInputCallback callback);

        /// <summary>
        /// The three times come back in units of desiredTimeScale, so passing 1000, for example,
        /// gives values in milliseconds.
        /// </summary>
        [PreserveSig]
        int GetHardwareReferenceClock(long desiredTimeScale, out long hardwareTime, out long timeInFrame, out long ticksPerFrame);
    }

    [GeneratedComInterface, Guid("3a94f075-c37d-4ba8-bcc0-1d778c8f881b")]
    internal partial interface IDeckLinkInputCallback
    {
        /// <summary>
        /// The native side calls this method, and its int result is the HRESULT handed back to it.
        /// Under COM rules newDisplayMode is only borrowed for the call, so it must be AddRef'd to
        /// be used after returning.
        /// </summary>
        [PreserveSig]
        int VideoInputFormatChanged(BMDVideoInputFormatChangedEvents notificationEvents, IntPtr newDisplayMode, BMDDetectedVideoInputFormatFlags detectedSignalFlags);

        /// <summary>
        /// Both pointers are only borrowed for the length of this call, and audioPacket may be
        /// zero-valued when no audio accompanies the frame, so check it before use.
        /// </summary>
        [PreserveSig]
        int VideoInputFrameArrived(IntPtr videoFrame, IntPtr audioPacket);
    }

    [GeneratedComInterface, Guid("50fb36cd-3063-4b73-bdbb-958087f2d8ba")]
    internal partial interface IDeckLinkIterator
    {
        /// <summary>
        /// Each device comes back as an owned raw pointer, which the caller must wrap or release.
        /// </summary>
        [PreserveSig]
        int Next(out IntPtr deckLink);
    }

    [GeneratedComInterface, Guid("16093466-674a-432b-9da0-1ac2c5a8241c")]
    internal partial interface IDeckLinkProfile
    {
        // HRESULT with out-params
        [PreserveSig]
        int GetDevice(out IntPtr device);

        // HRESULT (NOT a void)
        [PreserveSig]
        int IsActive(out int isActive);
    }

    [GeneratedComInterface, Guid("17d4bf8e-4911-473a-80a0-731cf6ff345b")]
    internal partial interface IDeckLinkProfileAttributes
    {
        /// <summary>
        /// Boolean attributes come back as a 4-byte BOOL in an int, where nonzero means true.
        /// </summary>
        [PreserveSig]
        int GetFlag(BMDDeckLinkAttributeID id, out int value);

        [PreserveSig]
        int GetInt(BMDDeckLinkAttributeID id, out long value);

        [PreserveSig]
        int GetFloat(BMDDeckLinkAttributeID id, out double value);

        [PreserveSig]
        int GetString(BMDDeckLinkAttributeID id, [MarshalUsing(typeof(BStrStringMarshaller))] out string value);
    }

    [GeneratedComInterface, Guid("29e5a8c0-8be4-46eb-93ac-31daab5b7bf2")]
    internal partial interface IDeckLinkProfileIterator
    {
        [PreserveSig]
        int Next(out IntPtr profile);
    }

    [GeneratedComInterface, Guid("30d41429-3998-4b6d-84f8-78c94a797c6e")]
    internal partial interface IDeckLinkProfileManager
    {
        /// <summary>
        /// The iterator arrives as a raw pointer with a reference the caller owns.
        /// </summary>
        [PreserveSig]
        int GetProfiles(out IntPtr profileIterator);
    }

    [GeneratedComInterface, Guid("5f558200-4028-49bc-beac-db3fa4a96e46")]
    internal partial interface IDeckLinkStatus
    {
        /// <summary>
        /// Status values are read through the same typed-getter pattern as attributes, using
        /// BMDDeckLinkStatusID.
        /// </summary>
        [PreserveSig]
        int GetFlag(BMDDeckLinkStatusID id, out int value);

        [PreserveSig]
        int GetInt(BMDDeckLinkStatusID id, out long value);

        [PreserveSig]
        int GetFloat(BMDDeckLinkStatusID id, out double value);

        [PreserveSig]
        int GetString(BMDDeckLinkStatusID id, [MarshalUsing(typeof(BStrStringMarshaller))] out string value);
    }
}
