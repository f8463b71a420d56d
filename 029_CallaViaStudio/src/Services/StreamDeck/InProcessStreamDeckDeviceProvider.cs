/*
 * Lists the attached Stream Deck units through StreamDeckSharp as StreamDeckDeviceInfo snapshots
 * and opens one by its HID path. Open wraps the IMacroBoard in a private StreamDeckSharpDevice,
 * which owns the board from then on. The local board variable is cleared at each hand-off, so the
 * catch block disposes the board only while nothing else owns it. The wrapper passes key and
 * connection events through a StreamDeckDeviceEventBuffer and checks bitmap sizes against the key
 * size. A single guarded Dispose detaches the wrapper and releases both.
 */
using System.Threading;
using OpenMacroBoard.SDK;
using StreamDeckSharp;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Подключается к устройству через HID-пути, предоставленные StreamDeckSharp.
/// StreamDeckSharp остаётся ограниченным внутренней
/// HID-границей, а публичные домены и UI его не видят.
/// </summary>
internal sealed class InProcessStreamDeckDeviceProvider : IStreamDeckDeviceProvider
{
    public IReadOnlyList<StreamDeckDeviceInfo> Enumerate()
    {
        IEnumerable<StreamDeckDeviceReference> references =
            global::StreamDeckSharp.StreamDeck.EnumerateDevices();
        return references.Select(reference => new StreamDeckDeviceInfo(
            reference.DevicePath,
            reference.DeviceName,
            reference.VendorId,
            reference.ProductId,
            reference.Keys.Count,
            reference.Keys.CountX,
            reference.Keys.CountY,
            reference.Keys.KeySize)).ToArray();
    }

    /// <summary>
    /// Returns a connected wrapper or throws StreamDeckDeviceBusyException when the handle opens
    /// but is not connected. Any other failure becomes a StreamDeckDeviceOpenException, carrying
    /// the caught exception as inner where there is one.
    /// </summary>
    public IStreamDeckDevice Open(StreamDeckDeviceInfo device)
    {
        ArgumentNullException.ThrowIfNull(device);
        var board = default(IMacroBoard);
        try
        {
            board = global::StreamDeckSharp.StreamDeck.OpenDevice(device.DevicePath, false);
            // Неподключённый дескриптор здесь умышленно уничтожается.
            if (!board.IsConnected)
            {
                // The board is disposed and cleared here so the general catch below does not
                // dispose it a second time.
                board.Dispose();
                board = null;
                throw new StreamDeckDeviceBusyException(device);
            }
            // If this constructor throws, board is still set and the general catch disposes it.
            var openedDevice = new StreamDeckSharpDevice(device, board);
            // From here the wrapper owns the board and its Dispose releases it, so the local is
            // cleared to keep the catch from disposing it too.
            board = null;
            // Checked again because the connection can drop while the constructor reads the serial
            // number and firmware.
            if (!openedDevice.IsConnected)
            {
                openedDevice.Dispose();
                throw new StreamDeckDeviceOpenException(
                    device,
                    $"HID-интерфейс {device.ModelName} отключился во время чтения сведений об устройстве.");
            }
            return openedDevice;
        }
        catch (StreamDeckDeviceBusyException)
        {
            throw;
        }
        catch (StreamDeckDeviceOpenException)
        {
            throw;
        }
        catch (Exception ex)
        {
            board?.Dispose();
            throw new StreamDeckDeviceOpenException(
                device,
                $"Не удалось открыть HID-интерфейс {device.ModelName}.",
                ex);
        }
    }

    private sealed class StreamDeckSharpDevice : IStreamDeckDevice
    {
        private readonly IMacroBoard _board;
        private readonly StreamDeckDeviceEventBuffer _events;
        private int _disposed;

        public StreamDeckSharpDevice(StreamDeckDeviceInfo info, IMacroBoard board)
        {
            Info = info ?? throw new ArgumentNullException(nameof(info));
            _board = board ?? throw new ArgumentNullException(nameof(board));
            // The buffer is created before the handlers are attached, because an event raised
            // right after subscription goes straight to _events.
            _events = new StreamDeckDeviceEventBuffer(this);
            _board.KeyStateChanged += OnKeyStateChanged;
            _board.ConnectionStateChanged += OnConnectionStateChanged;
            SerialNumber = NormalizeFeatureString(_board.GetSerialNumber());
            FirmwareVersion = NormalizeFeatureString(_board.GetFirmwareVersion());
        }

        public StreamDeckDeviceInfo Info { get; }
        /// <summary>
        /// After Dispose this reports false without asking the board.
        /// </summary>
        public bool IsConnected => Volatile.Read(ref _disposed) == 0 && _board.IsConnected;
        public string SerialNumber { get; }
        public string FirmwareVersion { get; }
        public event EventHandler<StreamDeckKeyStateChangedEventArgs>? KeyStateChanged
        {
            add => _events.AddKeyHandler(value);
            remove => _events.RemoveKeyHandler(value);
        }
        public event EventHandler<bool>? ConnectionStateChanged
        {
            add => _events.AddConnectionHandler(value);
            remove => _events.RemoveConnectionHandler(value);
        }

        public void SetBrightness(byte percent)
        {
            ThrowIfDisposed();
            _board.SetBrightness(percent);
        }

        public void SetKeyBitmap(int keyIndex, ReadOnlySpan<byte> bgr24)
        {
            ThrowIfDisposed();
            // The buffer must hold three bytes per pixel of a square key: with KeySize 72 that is
            // 72 × 72 × 3 = 15552 bytes.
            if (bgr24.Length != Info.KeySize * Info.KeySize * 3)
                throw new ArgumentException("Размер BGR24-буфера не совпадает с размером клавиши.", nameof(bgr24));
            _board.SetKeyBitmap(
                keyIndex,
                KeyBitmap.Create.FromBgr24Array(Info.KeySize, Info.KeySize, bgr24));
        }

        public void ClearKeys()
        {
            ThrowIfDisposed();
            for (int keyIndex = 0; keyIndex < Info.KeyCount; keyIndex++)
                _board.SetKeyBitmap(keyIndex, KeyBitmap.Black);
        }

        public void Dispose()
        {
            // The exchange lets only the first call through, so repeated or concurrent calls
            // release nothing twice. Handlers are detached before the buffer is disposed, so a
            // late board event is not published into it.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _board.KeyStateChanged -= OnKeyStateChanged;
            _board.ConnectionStateChanged -= OnConnectionStateChanged;
            _events.Dispose();
            _board.Dispose();
        }

        /// <summary>
        /// Blank or whitespace-only strings from the device become null; others are trimmed.
        /// </summary>
        private static string? NormalizeFeatureString(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        private void OnKeyStateChanged(object? sender, KeyEventArgs eventArgs) =>
            _events.PublishKey(eventArgs.Key, eventArgs.IsDown);
        private void OnConnectionStateChanged(object? sender, ConnectionEventArgs eventArgs) =>
            _events.PublishConnection(eventArgs.NewConnectionState);
        private void ThrowIfDisposed() =>
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}
