using System;

namespace CallaVia.Studio.Services.StreamDeck;

public sealed record StreamDeckDeviceInfo(
    string DevicePath,
    string ModelName,
    int VendorId,
    int ProductId,
    int KeyCount,
    int ColumnCount,
    int RowCount,
    int KeySize);

/// <summary>
/// IsPressed is true on press and false on release.
/// </summary>
public sealed record StreamDeckKeyStateChangedEventArgs(int KeyIndex, bool IsPressed);

/// <summary>
/// The physical device exists, but its HID interface is exclusively open by another application.
/// </summary>
public sealed class StreamDeckDeviceBusyException : Exception
{
    /// <summary>
    /// The null check runs after the base call, so the message uses a null-safe ModelName read.
    /// </summary>
    public StreamDeckDeviceBusyException(StreamDeckDeviceInfo device, Exception? innerException = null)
        : base($"Stream Deck '{device?.ModelName}' найден, но HID-интерфейс занят другим приложением.", innerException)
    {
        Device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public StreamDeckDeviceInfo Device { get; }
}

/// <summary>
/// The HID interface could not be opened or initialised for a reason distinct from exclusive ownership.
/// </summary>
public sealed class StreamDeckDeviceOpenException : Exception
{
    /// <summary>
    /// Used for open or setup failures that are not another program holding the HID interface.
    /// </summary>
    public StreamDeckDeviceOpenException(StreamDeckDeviceInfo device, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public StreamDeckDeviceInfo Device { get; }
}
