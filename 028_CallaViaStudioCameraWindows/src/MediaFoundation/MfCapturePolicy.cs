using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation;

/// <summary>
/// One output type the source offers, as the enumeration reports it.
/// </summary>
public readonly record struct MfNativeType(
    int Index,
    string Subtype,
    int Width,
    int Height,
    uint RateNumerator,
    uint RateDenominator)
{
    /// <summary>Frames per second, from the reported frame-rate ratio.</summary>
    public double FramesPerSecond => RateDenominator > 0
        ? RateNumerator / (double)RateDenominator
        : 0;
}

/// <summary>
/// A video capture device as DirectShow lists it.
/// </summary>
public readonly record struct MfDeviceEntry(string FriendlyName, string SymbolicLink);

/// <summary>
/// The color description a native Media Foundation type should carry.
/// </summary>
public readonly record struct MfOutputPlan(
    bool Rgb,
    bool IsFullRange,
    bool IsBt709,
    uint YuvMatrix,
    uint NominalRange);

/// <summary>
/// The decisions the native MF pipeline rests on: which device the caller means,
/// which native type to request, what color it carries and how much to convert after.
/// </summary>
public static class MfCapturePolicy
{
    /// <summary>
    /// The symbolic link that names the same device as <paramref name="devicePath"/>.
    /// Matching is on the device instance identifier, the part DirectShow and
    /// Media Foundation agree on. A bare friendly name falls back to an exact
    /// match, then the bracketed ordinal Media Foundation appends.
    /// </summary>
    public static string? ResolveSymbolicLink(
        string? devicePath,
        string deviceName,
        IEnumerable<MfDeviceEntry> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // With an instance identifier, only an instance match counts; the name fallback is used
        // just when the path has none.
        var instance = InstanceOf(devicePath);
        MfDeviceEntry? byName = null;
        foreach (var device in devices)
        {
            if (instance is not null
                && string.Equals(instance, InstanceOf(device.SymbolicLink), StringComparison.OrdinalIgnoreCase))
            {
                // An instance match wins at once, even over a name match seen earlier.
                return device.SymbolicLink;
            }

            // The first name match is kept but the loop goes on, since a later device may still
            // match by instance. "Cam" matches "Cam" or "Cam (2)", not "Camera".
            if (byName is null && instance is null && deviceName.Length > 0 &&
                (string.Equals(device.FriendlyName, deviceName, StringComparison.Ordinal)
                    || device.FriendlyName.StartsWith(deviceName + " (", StringComparison.Ordinal)))
            {
                byName = device;
            }
        }

        return byName?.SymbolicLink;
    }

    /// <summary>
    /// The stable device-instance part of a symbolic link or device path.
    /// </summary>
    internal static string? InstanceOf(string? path)
    {
        // Only paths in the "\\?\" form carry an instance identifier; anything else, including a
        // friendly name, yields null.
        if (path is null || !path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return null;
        }

        // \\?\usb#vid_1234&pid_5678#serial#{guid}…  →  \\?\usb#vid_1234&pid_5678#serial
        var guid = path.IndexOf("#{", StringComparison.Ordinal);
        // The interface class GUID is cut out, so two links to one device that differ only in that
        // GUID compare equal. Without "#{" or a closing brace there is no instance.
        var brace = guid < 0 ? -1 : path.IndexOf('}', guid);
        return brace < 0 ? null : path[..guid] + path[(brace + 1)..];
    }

    /// <summary>
    /// The Media Foundation subtype a DirectShow pixel format corresponds to, or
    /// <c>null</c> when the two formats have nothing to do with each other.
    /// </summary>
    public static string? SubtypeOf(Format format) => (int)format.PixelFormat switch
    {
        0 => "I420",   // AV_PIX_FMT_YUV420P
        1 => "YUY2",   // AV_PIX_FMT_YUYV422
        2 or 3 => "RGB24", // RGB24 / BGR24
        12 or 13 => "MJPG", // YUVJ420P / YUVJ422P
        15 => "UYVY",  // AV_PIX_FMT_UYVY422
        23 => "NV12",  // AV_PIX_FMT_NV12
        28 or 121 => "RGB32",
        _ => null,
    };

    /// <summary>
    /// The name a native subtype GUID goes by here: the FourCC of a FourCC subtype ("NV12",
    /// "MJPG"), the RGB names for the D3DFORMAT-based ones, else the GUID itself.
    /// </summary>
    public static string SubtypeName(Guid subtype)
    {
        Span<byte> bytes = stackalloc byte[16];
        subtype.TryWriteBytes(bytes);
        uint code = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        if (subtype != new Guid(code, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71))
            return subtype.ToString("B");
        switch (code)
        {
            case 20: return "RGB24";
            case 21: return "ARGB32";
            case 22: return "RGB32";
            case 23: return "RGB565";
            case 24: return "RGB555";
        }
        foreach (byte b in bytes[..4])
            if (b is < 0x20 or > 0x7E) return subtype.ToString("B");
        return System.Text.Encoding.ASCII.GetString(bytes[..4]).TrimEnd();
    }

    /// <summary>
    /// True when the subtype is compressed, and therefore never routed through a
    /// CPU color converter — the one kind of format a converter cannot read.
    /// </summary>
    public static bool IsCompressed(string? subtype)
        => subtype is "MJPG" or "H264" or "HEVC" or "H265";

    /// <summary>
    /// True when the subtype is RGB, which the RGB-to-YUV converter handles.
    /// </summary>
    public static bool IsRgb(string? subtype)
        => subtype is "RGB32" or "ARGB32" or "RGB24" or "RGB555" or "RGB565";

    /// <summary>
    /// The best native type among those the source offers: of the largest size that
    /// still fits within the request (the requested size itself when offered), or,
    /// when none fits, of the smallest size offered. Among types of that size the
    /// requested subtype wins, then the frame rate, then the cheapest to convert.
    /// </summary>
    public static MfNativeType? ChooseNativeType(
        IReadOnlyList<MfNativeType> types,
        int width,
        int height,
        string? subtype,
        double framesPerSecond)
    {
        if (types.Count == 0)
        {
            return null;
        }

        // The size is settled first; subtype, rate and cost only decide among types of that exact
        // size.
        var size = SizeFor(types, width, height);
        MfNativeType? best = null;
        foreach (var type in types)
        {
            if (type.Width != size.Width || type.Height != size.Height)
            {
                continue;
            }

            if (best is null || Better(type, best.Value, subtype, framesPerSecond))
            {
                best = type;
            }
        }

        return best;
    }

    private static (int Width, int Height) SizeFor(
        IReadOnlyList<MfNativeType> types,
        int width,
        int height)
    {
        // An exact size match wins even when a non-positive width or height would otherwise leave
        // the request unconstrained.
        if (width > 0 && height > 0 && types.Any(t => t.Width == width && t.Height == height))
        {
            return (width, height);
        }

        MfNativeType? fitting = null;
        MfNativeType? smallest = null;
        foreach (var type in types)
        {
            // Areas are computed in long so large dimensions cannot overflow int.
            var area = (long)type.Width * type.Height;
            if (smallest is null || area < (long)smallest.Value.Width * smallest.Value.Height)
            {
                smallest = type;
            }

            // With no usable requested size every type counts as fitting, so the largest offered
            // is chosen.
            if (width > 0 && height > 0 && (type.Width > width || type.Height > height))
            {
                continue;
            }

            if (fitting is null || area > (long)fitting.Value.Width * fitting.Value.Height)
            {
                fitting = type;
            }
        }

        // smallest is non-null here because the caller has already returned for an empty list.
        var chosen = fitting ?? smallest!.Value;
        return (chosen.Width, chosen.Height);
    }

    private static bool Better(MfNativeType candidate, MfNativeType current, string? subtype, double fps)
    {
        if (subtype is not null)
        {
            var candidateMatches = candidate.Subtype == subtype;
            var currentMatches = current.Subtype == subtype;
            if (candidateMatches != currentMatches)
            {
                return candidateMatches;
            }
        }

        if (fps > 0)
        {
            // A rate within 0.5 below the target counts as meeting it, so 29.97 fps satisfies a
            // request for 30.
            var candidateOnTarget = candidate.FramesPerSecond >= fps - 0.5;
            var currentOnTarget = current.FramesPerSecond >= fps - 0.5;
            if (candidateOnTarget != currentOnTarget)
            {
                return candidateOnTarget;
            }

            // Negative means the candidate is nearer the target; differences within 0.01 are
            // treated as ties and fall to the conversion cost.
            var distance = Math.Abs(candidate.FramesPerSecond - fps)
                - Math.Abs(current.FramesPerSecond - fps);
            if (Math.Abs(distance) > 0.01)
            {
                return distance < 0;
            }
        }

        // Among formats the request is otherwise indifferent to, prefer the cheapest
        // one to convert — an offer of both NV12 and RGB32 at the same size is
        // otherwise settled by whichever the source happened to list first.
        return InputCost(candidate.Subtype) < InputCost(current.Subtype);
    }

    /// <summary>
    /// Lower is cheaper; unknown subtypes rank last, below compressed ones.
    /// </summary>
    private static int InputCost(string subtype) => subtype switch
    {
        "NV12" => 0,
        "YUY2" or "UYVY" => 1,
        "YV12" or "I420" or "IYUV" => 2,
        "RGB32" or "ARGB32" => 3,
        "RGB24" => 4,
        _ when IsCompressed(subtype) => 5,
        _ => 6,
    };

    /// <summary>
    /// The color description a native type would carry when delivered as-is.
    /// </summary>
    public static MfOutputPlan OutputOf(string nativeSubtype, CameraCaptureOptions options, int height)
    {
        if (IsRgb(nativeSubtype))
        {
            // RGB carries no YUV matrix or range, so both MF attributes are left zero and the
            // flags come from the sRGB surface description.
            var (fullRgb, bt709) = CpuVideoFrameConverter.PlaneColorOf(
                VideoSurfaceDescriptor.CreateRgbSrgb(isFullRange: true));
            return new MfOutputPlan(true, fullRgb, bt709, 0, 0);
        }

        var mjpeg = nativeSubtype == "MJPG";
        // Unless the options say otherwise, MJPEG is taken as full range and everything else as
        // limited range.
        var isFullRange = options.ColorRange switch
        {
            "full" => true,
            "partial" => false,
            _ => mjpeg,
        };
        // By default, uncompressed sources of 720 lines or more are BT.709 and smaller ones
        // BT.601; MJPEG stays BT.601 whatever its height.
        var isBt709 = options.ColorSpace switch
        {
            "709" => true,
            "601" => false,
            _ => !mjpeg && height >= 720,
        };

        return new MfOutputPlan(
            false,
            isFullRange,
            isBt709,
            (uint)(isBt709 ? 1 : 2), // MF_MT_YUV_MATRIX: 1 = BT.709, 2 = BT.601
            (uint)(isFullRange ? 1 : 2)); // MF_MT_VIDEO_NOMINAL_RANGE: 1 = 0..255, 2 = 16..235
    }

    /// <summary>
    /// The processing a native subtype needs before the bits reach a frame.
    /// </summary>
    public static CameraFrameProcessing ProcessingOf(string nativeSubtype, bool gpuTexture)
        => IsCompressed(nativeSubtype)
            ? gpuTexture
                ? CameraFrameProcessing.GpuTexture
                : CameraFrameProcessing.ReshapeForPlayback
            : gpuTexture
                ? nativeSubtype == "NV12"
                    ? CameraFrameProcessing.GpuTexture
                    : CameraFrameProcessing.GpuVideoConvert
                : nativeSubtype is "NV12" or "RGB32" or "ARGB32"
                    ? CameraFrameProcessing.ReshapeForPlayback
                    : CameraFrameProcessing.CpuVideoConvert;

    /// <summary>
    /// True when the native subtype is YUV the CPU converter can read and rewrite
    /// (YUY2, UYVY, YV12/I420/IYUV).
    /// </summary>
    public static bool ConvertsYuv(string nativeSubtype)
        => !IsRgb(nativeSubtype) && !IsCompressed(nativeSubtype) && nativeSubtype != "NV12";

    /// <summary>
    /// The symbolic link whose device instance matches <paramref name="devicePath"/>,
    /// or <c>null</c> when there is none; there is no fallback to the friendly name.
    /// </summary>
    public static string? ResolveDeviceInstanceLink(
        string? devicePath,
        IEnumerable<MfDeviceEntry> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var instance = InstanceOf(devicePath);
        if (instance is null)
        {
            return null;
        }

        foreach (var device in devices)
        {
            if (string.Equals(instance, InstanceOf(device.SymbolicLink), StringComparison.OrdinalIgnoreCase))
            {
                return device.SymbolicLink;
            }
        }

        return null;
    }

    /// <summary>
    /// The inverse of <see cref="SubtypeOf"/>: the <c>AVPixelFormat</c> a native
    /// subtype corresponds to, so a listing can show every format the driver offers.
    /// </summary>
    public static global::FFmpeg.AutoGen.AVPixelFormat? PixelFormatOf(string subtype)
        => subtype switch
        {
            "NV12" => global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_NV12,
            "I420" or "IYUV" => global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUV420P,
            "MJPG" => global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUVJ422P,
            "YUY2" => global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUYV422,
            "UYVY" => global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_UYVY422,
            "RGB32" => global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_BGRA,
            "RGB24" => global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_RGB24,
            _ => null,
        };

    /// <summary>
    /// The native types that no listed format names, as formats of their own, one per
    /// pixel format and size with the frame-rate range the native types offer. Listed
    /// formats that match such a group are marked as supported by Media Foundation.
    /// </summary>
    public static List<Format> MergeNativeFormats(
        IReadOnlyList<Format> listed,
        IReadOnlyList<MfNativeType> types)
    {
        ArgumentNullException.ThrowIfNull(listed);
        ArgumentNullException.ThrowIfNull(types);
        var formats = new List<Format>();
        // Types with no pixel-format equivalent are dropped; the rest are grouped so each pixel
        // format and size becomes one format spanning all its rates.
        foreach (var group in types
            .Where(t => PixelFormatOf(t.Subtype).HasValue)
            .GroupBy(t => (PixelFormatOf(t.Subtype)!.Value, t.Width, t.Height)))
        {
            var (pixelFormat, width, height) = group.Key;
            var native = new Format
            {
                PixelFormat = pixelFormat,
                Width = width,
                Height = height,
                MinFPS = Math.Round(group.Min(t => t.FramesPerSecond), 1),
                MaxFPS = Math.Round(group.Max(t => t.FramesPerSecond), 1),
                NativeBackends = CameraNativeBackends.MediaFoundation,
            };
            // Equality is Format's own; a match only flags the listed format in place and adds
            // nothing new.
            var matches = listed.Where(f => f.Equals(native)).ToArray();
            if (matches.Length == 0)
            {
                formats.Add(native);
            }
            else
            {
                foreach (var f in matches)
                {
                    // Flags are OR'ed in, so backends a listed format already carries are kept.
                    f.NativeBackends |= CameraNativeBackends.MediaFoundation;
                }
            }
        }

        return formats;
    }
}
