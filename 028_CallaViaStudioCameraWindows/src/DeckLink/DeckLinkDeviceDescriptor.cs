using System;
using System.Collections.Generic;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>One advertised input mode (from <c>IDeckLinkDisplayMode</c> + <c>IDeckLinkInput
/// ::DoesSupportVideoMode</c>) with its framing, flags and the connectors on which each pixel format
/// is supported.</summary>
public readonly record struct DeckLinkInputMode(
    uint Mode,
    string Name,
    int Width,
    int Height,
    long FrameDuration,
    long TimeScale,
    uint FieldDominance,
    uint Flags,
    CameraVideoConnection Yuv8On,
    CameraVideoConnection Bgra8On,
    CameraVideoConnection Yuv10On)
{
    /// <summary>A mode is interlaced iff its <c>IDeckLinkDisplayMode::GetFieldDominance</c> is one
    /// of the two interlaced dominances.</summary>
    public bool Interlaced => FieldDominance is (uint)BMDFieldDominance.LowerFieldFirst
        or (uint)BMDFieldDominance.UpperFieldFirst;

    /// <summary>
    /// Example: TimeScale 30000 over FrameDuration 1001 gives 29.97. A zero or negative duration
    /// yields 0 instead of dividing by zero or producing a negative rate.
    /// </summary>
    public double FramesPerSecond => FrameDuration <= 0
        ? 0
        : Math.Round((double)TimeScale / FrameDuration, 3);

    /// <summary>
    /// Each connection value is a flag set; zero means the pixel format is supported on no
    /// connector for this mode.
    /// </summary>
    public bool SupportsYuv8 => Yuv8On != 0;
    public bool SupportsBgra8 => Bgra8On != 0;
    public bool SupportsYuv10 => Yuv10On != 0;
    /// <summary>Connectors on which the mode is supported in 10-bit or 8-bit YUV.</summary>
    public CameraVideoConnection YuvOn(bool tenBit) => tenBit ? Yuv10On : Yuv8On;
    /// <summary>Capability on a specific connector, or on any connector when none is given.</summary>
    public bool SupportsYuv(bool tenBit, CameraVideoConnection connection = CameraVideoConnection.Auto)
        => connection == CameraVideoConnection.Auto
            ? YuvOn(tenBit) != 0
            : (YuvOn(tenBit) & connection) != 0;
}

/// <summary>Capability data for one DeckLink capture device, addressed by a backend-scoped key.</summary>
/// <param name="ResolvedInputConnection">The one connector actually fed by a selected mode
/// (<c>bmdDeckLinkConfigVideoInputConnection</c>).</param>
public sealed record DeckLinkDeviceDescriptor(
    string Key,
    string DisplayName,
    string ModelName,
    bool SupportsFormatDetection,
    IReadOnlyList<DeckLinkInputMode> Modes,
    CameraVideoConnection InputConnections = CameraVideoConnection.Auto,
    int? MaximumAudioChannels = null,
    CameraVideoConnection ResolvedInputConnection = CameraVideoConnection.Auto);
