// Stand-in for the StreamDeckSharp package (not served): there is no HID access here, so no device is ever found or opened.
using OpenMacroBoard.SDK;

namespace StreamDeckSharp;

public static class StreamDeck
{
    public static IEnumerable<StreamDeckDeviceReference> EnumerateDevices() => [];

    public static IMacroBoard OpenDevice(string devicePath, bool useWriteCache) =>
        throw new IOException($"Stream Deck device '{devicePath}' not found: no HID devices are available.");
}

public sealed class StreamDeckDeviceReference(string devicePath, string deviceName, int vendorId, int productId, GridKeyLayout keys)
{
    public string DevicePath { get; } = devicePath;
    public string DeviceName { get; } = deviceName;
    public int VendorId { get; } = vendorId;
    public int ProductId { get; } = productId;
    public GridKeyLayout Keys { get; } = keys;
}
