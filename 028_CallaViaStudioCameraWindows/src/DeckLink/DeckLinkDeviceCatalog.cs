/*
 * Lists DeckLink cards through the native iterator and keeps a card only if it can capture, is not
 * in half-duplex mode, exposes an input interface and offers at least one 8-bit YUV mode. Each
 * kept card becomes a descriptor keyed by its persistent and topological IDs plus its iterator
 * index. GetDevices turns these descriptors into camera Device entries, listing 8-bit YUV formats
 * before 10-bit ones, and turns any enumeration exception into an empty list with a trace warning.
 * Open walks the same iterator with the same running index and returns the first card whose key
 * matches. Support for each mode and pixel format is probed connector bit by connector bit through
 * DoesSupportVideoMode.
 */
using System.Diagnostics;
using System.Globalization;
using FFmpeg.AutoGen;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>
/// Каталог устройств DeckLink с входом захвата. Устройство описывается по ключу
/// из атрибутов карты, а не только по номеру в итераторе.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DeckLinkDeviceCatalog
{
    /// <summary>
    /// Pixel format given to Format entries built from 10-bit YUV modes; 8-bit entries get UYVY422.
    /// </summary>
    public const AVPixelFormat TenBitYuvFormat = AVPixelFormat.AV_PIX_FMT_YUV422P10LE;

    /// <summary>
    /// The six low connector bits (1, 2, 4, 8, 16, 32); SupportedOn tests them one by one, and
    /// returns the whole mask when the card lists no connections.
    /// </summary>
    private const int AllConnectionBits = 0x3F;

    /// <summary>
    /// Устройства DeckLink с входом захвата; пустой список, если среда DeckLink недоступна.
    /// </summary>
    public static IReadOnlyList<DeckLinkDeviceDescriptor> Enumerate()
    {
        // When the runtime gate reports DeckLink unavailable, an empty array is returned instead
        // of creating the iterator.
        if (!DeckLinkRuntimeGate.Status.IsAvailable)
        {
            return Array.Empty<DeckLinkDeviceDescriptor>();
        }

        List<DeckLinkDeviceDescriptor> devices = [];
        // Counts every card the iterator yields, skipped ones included, so a card gets the same
        // index here as in Open.
        int index = 0;
        using var iterator = DeckLinkRuntime.Create<IDeckLinkIterator>(DeckLinkRuntime.ClsidIterator);
        // Iteration stops at the first non-success HRESULT or null pointer.
        while (iterator.Value.Next(out nint raw) == HResult.Success && raw != 0)
        {
            // The card reference is released at the end of each pass; only the built descriptor is
            // kept.
            using var device = DeckLinkRuntime.Take<IDeckLink>(raw);
            var descriptor = Describe(device, index);
            if (descriptor is not null)
            {
                devices.Add(descriptor);
            }
            index++;
        }

        return devices;
    }

    /// <summary>
    /// Устройства для общего списка камер: имя, путь по ключу устройства и форматы YUV.
    /// </summary>
    public static List<Device> GetDevices()
    {
        IReadOnlyList<DeckLinkDeviceDescriptor> described;
        try
        {
            // Any exception, including a failed COM activation, is logged as a warning and yields
            // an empty list, so the rest of the camera list can still be built.
            described = Enumerate();
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"[DeckLinkDeviceCatalog] enumeration failed: {ex.GetType().Name}: {ex.Message}");
            return [];
        }

        var result = new List<Device>();
        foreach (var descriptor in described)
        {
            result.Add(new Device
            {
                Name = descriptor.DisplayName,
                Path = DeckLinkPath.Format(descriptor.Key),
                AvailableFormats = FormatsOf(descriptor.Modes),
                InputConnections = descriptor.InputConnections,
                MaximumAudioChannels = descriptor.MaximumAudioChannels,
                ResolvedInputConnection = descriptor.ResolvedInputConnection,
            });
        }

        return result;
    }

    /// <summary>
    /// Форматы YUV 8 бит, затем 10 бит; в каждой группе сначала прогрессивные режимы.
    /// </summary>
    internal static List<Format> FormatsOf(IReadOnlyList<DeckLinkInputMode> modes)
    {
        var formats = new List<Format>();
        // The 8-bit group is added first; a mode that supports both depths appears once in each
        // group with a different pixel format.
        formats.AddRange(FormatsOf(modes, tenBit: false));
        formats.AddRange(FormatsOf(modes, tenBit: true));
        return formats;
    }

    /// <summary>
    /// Keeps modes that support YUV at this depth on some connector (None means any), puts
    /// progressive before interlaced because false sorts first, then orders by mode id, and drops
    /// repeated Format values with Distinct. MinFPS equals MaxFPS because each mode has one rate,
    /// and the exact rate is kept as TimeScale over FrameDuration.
    /// </summary>
    private static IEnumerable<Format> FormatsOf(IReadOnlyList<DeckLinkInputMode> modes, bool tenBit) =>
        modes
            .Where(mode => mode.SupportsYuv(tenBit, CameraVideoConnection.None))
            .OrderBy(mode => mode.Interlaced)
            .ThenBy(mode => mode.Mode)
            .Select(mode => new Format
            {
                PixelFormat = tenBit ? TenBitYuvFormat : AVPixelFormat.AV_PIX_FMT_UYVY422,
                Width = mode.Width,
                Height = mode.Height,
                MinFPS = mode.FramesPerSecond,
                MaxFPS = mode.FramesPerSecond,
                DeckLinkModeId = mode.Mode,
                DeckLinkFieldDominance = mode.FieldDominance,
                FrameRateNumerator = mode.TimeScale,
                FrameRateDenominator = mode.FrameDuration,
                InputConnections = mode.YuvOn(tenBit),
            })
            .Distinct();

    /// <summary>Устройство по ключу; ключ берётся из описания устройства, а не из его позиции.</summary>
    internal static ComRef<IDeckLink>? Open(string key, out DeckLinkDeviceDescriptor? descriptor)
    {
        descriptor = null;
        int index = 0;
        // Uses the same iteration and index counting as Enumerate, so keys that include the index
        // match the ones shown to the user.
        using var iterator = DeckLinkRuntime.Create<IDeckLinkIterator>(DeckLinkRuntime.ClsidIterator);
        while (iterator.Value.Next(out nint raw) == HResult.Success && raw != 0)
        {
            // Not wrapped in using: on a match, ownership passes to the caller, who must dispose
            // it; every other card is disposed below.
            var device = DeckLinkRuntime.Take<IDeckLink>(raw);
            // The index advances for each card whether or not Describe returns a descriptor.
            var described = Describe(device, index++);
            if (described?.Key == key)
            {
                descriptor = described;
                return device;
            }

            device.Dispose();
        }

        // No card matched; the out descriptor stays null.
        return null;
    }

    /// <summary>
    /// Занят ли вход захвата устройства по данным IDeckLinkStatus.
    /// </summary>
    internal static bool IsCaptureBusy(ComRef<IDeckLink> device)
    {
        // A card without the status interface, or whose Busy query fails, is reported as not busy.
        var status = device.As<IDeckLinkStatus>();
        return status is not null
            && status.GetInt(BMDDeckLinkStatusID.Busy, out long busy) == HResult.Success
            && ((BMDDeviceBusyState)(uint)busy & BMDDeviceBusyState.CaptureBusy) != 0;
    }

    private static DeckLinkDeviceDescriptor? Describe(ComRef<IDeckLink> device, int index)
    {
        // Either name may come back null; both are used in the fallback display name below.
        device.Value.GetDisplayName(out string? displayName);
        device.Value.GetModelName(out string? modelName);

        var attributes = device.As<IDeckLinkProfileAttributes>();
        if (attributes is null)
        {
            return null;
        }

        bool hasCapture = attributes.GetInt(BMDDeckLinkAttributeID.VideoIOSupport, out long ioSupport) == HResult.Success
            && ((BMDVideoIOSupport)(uint)ioSupport & BMDVideoIOSupport.Capture) != 0;
        // Only a successful query returning HalfDuplex excludes the card; a failed Duplex query
        // counts as not shared.
        bool sharedDuplex = attributes.GetInt(BMDDeckLinkAttributeID.Duplex, out long duplex) == HResult.Success
            && duplex == (long)BMDDuplexMode.HalfDuplex;

        // Без захвата, в этом дуплексном режиме или без интерфейса входа устройство не описывается.
        if (!hasCapture || sharedDuplex || device.As<IDeckLinkInput>() is not { } input)
        {
            return null;
        }

        // A failed query leaves the ID null, and KeyOf gets whatever IDs were read together with
        // the index.
        long? controllerId = attributes.GetInt(BMDDeckLinkAttributeID.PersistentID, out long persistentId) == HResult.Success ? persistentId : null;
        long? controllerPath = attributes.GetInt(BMDDeckLinkAttributeID.TopologicalID, out long topologicalId) == HResult.Success ? topologicalId : null;
        bool formatDetection = attributes.GetFlag(BMDDeckLinkAttributeID.SupportsInputFormatDetection, out int detection) == HResult.Success && detection != 0;
        // If the connections query fails, this is None, and SupportedOn then probes once with an
        // Unspecified connection and reports all six bits.
        CameraVideoConnection inputConnections = attributes.GetInt(BMDDeckLinkAttributeID.VideoInputConnections, out long connections) == HResult.Success
            ? DeckLinkInputConnection.Supported(connections)
            : CameraVideoConnection.None;
        // The channel count is kept only when the query succeeds and the value is between 1 and
        // int.MaxValue, so zero, negative or oversized values become null instead of being cast.
        int? maximumAudioChannels = attributes.GetInt(BMDDeckLinkAttributeID.MaximumAudioChannels, out long audioChannels) == HResult.Success
            && audioChannels is > 0 and <= int.MaxValue ? (int)audioChannels : null;
        var configuration = device.As<IDeckLinkConfiguration>();
        // The connector currently configured on the card; None if the configuration interface or
        // its query is missing.
        CameraVideoConnection resolvedInputConnection =
            configuration is not null
            && configuration.GetInt(BMDDeckLinkConfigurationID.VideoInputConnection, out long resolved) == HResult.Success
            ? DeckLinkInputConnection.Supported(resolved)
            : CameraVideoConnection.None;

        IReadOnlyList<DeckLinkInputMode> modes = InputModes(input, inputConnections);
        // Устройство без единого режима YUV 8 бит не предлагается.
        if (!modes.Any(mode => mode.SupportsYuv8))
        {
            return null;
        }

        // The display name falls back to the model name, then to "DeckLink " plus the invariant
        // index, for example "DeckLink 2".
        return new DeckLinkDeviceDescriptor(
            DeckLinkPath.KeyOf(controllerId, controllerPath, index),
            displayName ?? modelName ?? "DeckLink " + index.ToString(CultureInfo.InvariantCulture),
            modelName,
            formatDetection,
            modes,
            inputConnections,
            maximumAudioChannels,
            resolvedInputConnection);
    }

    /// <summary>Режимы входа с разъёмами, на которых поддержаны YUV 8 бит, BGRA и YUV 10 бит.</summary>
    internal static IReadOnlyList<DeckLinkInputMode> InputModes(
        IDeckLinkInput input,
        CameraVideoConnection connections)
    {
        List<DeckLinkInputMode> modes = [];
        // A failed or null iterator gives an empty list, and Describe then drops the card because
        // no mode is 8-bit YUV.
        if (input.GetDisplayModeIterator(out nint iteratorRaw) != HResult.Success || iteratorRaw == 0)
        {
            return modes;
        }

        using var iterator = DeckLinkRuntime.Take<IDeckLinkDisplayModeIterator>(iteratorRaw);
        while (iterator.Value.Next(out nint modeRaw) == HResult.Success && modeRaw != 0)
        {
            using var modeRef = DeckLinkRuntime.Take<IDeckLinkDisplayMode>(modeRaw);
            IDeckLinkDisplayMode mode = modeRef.Value;
            mode.GetName(out string? name);
            // Modes whose frame rate query fails or returns a non-positive duration or scale are
            // skipped, so every listed mode has positive values for both.
            if (mode.GetFrameRate(out long duration, out long scale) != HResult.Success || duration <= 0 || scale <= 0)
            {
                continue;
            }

            var displayMode = mode.GetDisplayMode();
            var fieldDominance = mode.GetFieldDominance();
            // Three connector masks are stored per mode, one each for 8-bit YUV, 8-bit BGRA and
            // 10-bit YUV.
            modes.Add(new DeckLinkInputMode(
                (uint)displayMode,
                name ?? string.Empty,
                mode.GetWidth(),
                mode.GetHeight(),
                duration,
                scale,
                (uint)fieldDominance,
                (uint)mode.GetFlags(),
                SupportedOn(input, connections, displayMode, BMDPixelFormat.Format8BitYUV),
                SupportedOn(input, connections, displayMode, BMDPixelFormat.Format8BitBGRA),
                SupportedOn(input, connections, displayMode, BMDPixelFormat.Format10BitYUV)));
        }

        return modes;
    }

    private static CameraVideoConnection SupportedOn(
        IDeckLinkInput input,
        CameraVideoConnection connections,
        BMDDisplayMode mode,
        BMDPixelFormat format)
    {
        // If the card lists no connections, a single probe with Unspecified covers all of them; on
        // success the full 0x3F mask is returned.
        if (connections == CameraVideoConnection.None)
        {
            return Supports(input, BMDVideoConnection.Unspecified, mode, format)
                ? (CameraVideoConnection)AllConnectionBits
                : CameraVideoConnection.None;
        }

        CameraVideoConnection supported = CameraVideoConnection.None;
        // bit takes the values 1, 2, 4, 8, 16 and 32, and stops at 64. Each bit is passed straight
        // through as the native connection value. Example: connections 0b000101 with support only
        // on bit 4 gives 0b000100.
        for (int bit = 1; bit <= AllConnectionBits; bit <<= 1)
        {
            CameraVideoConnection connection = (CameraVideoConnection)bit;
            if ((connections & connection) != 0
                && Supports(input, (BMDVideoConnection)(uint)bit, mode, format))
            {
                supported |= connection;
            }
        }

        return supported;
    }

    private static bool Supports(
        IDeckLinkInput input,
        BMDVideoConnection connection,
        BMDDisplayMode mode,
        BMDPixelFormat format)
    {
        // Probes without input conversion and with default flags; the mode is supported only when
        // the call succeeds and the supported flag is nonzero, and the actual-mode output is
        // discarded.
        return input.DoesSupportVideoMode(
            connection,
            mode,
            format,
            BMDVideoInputConversionMode.NoVideoInputConversion,
            BMDSupportedVideoModeFlags.Default,
            out _,
            out int supported) == HResult.Success
            && supported != 0;
    }
}
