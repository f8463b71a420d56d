// Stand-in for the OpenMacroBoard.SDK package (not served): only the members the app calls; no board is ever opened here.
namespace OpenMacroBoard.SDK;

public interface IMacroBoard : IDisposable
{
    bool IsConnected { get; }
    event EventHandler<KeyEventArgs>? KeyStateChanged;
    event EventHandler<ConnectionEventArgs>? ConnectionStateChanged;
    string? GetSerialNumber();
    string? GetFirmwareVersion();
    void SetBrightness(byte percent);
    void SetKeyBitmap(int keyId, KeyBitmap bitmap);
}

public sealed class KeyEventArgs(int key, bool isDown) : EventArgs
{
    public int Key { get; } = key;
    public bool IsDown { get; } = isDown;
}

public sealed class ConnectionEventArgs(bool newConnectionState) : EventArgs
{
    public bool NewConnectionState { get; } = newConnectionState;
}

/// <summary>A key image as BGR24 pixels; an empty array is the black key.</summary>
public sealed class KeyBitmap
{
    private KeyBitmap(int width, int height, byte[] bgr24) { Width = width; Height = height; Bgr24 = bgr24; }

    public int Width { get; }
    public int Height { get; }
    public byte[] Bgr24 { get; }

    public static KeyBitmap Black { get; } = new(0, 0, []);
    public static KeyBitmapFactory Create { get; } = new();

    public sealed class KeyBitmapFactory
    {
        public KeyBitmap FromBgr24Array(int width, int height, ReadOnlySpan<byte> bgr24)
        {
            if (bgr24.Length != width * height * 3)
                throw new ArgumentException("The BGR24 buffer does not match the key size.", nameof(bgr24));
            return new KeyBitmap(width, height, bgr24.ToArray());
        }
    }
}

/// <summary>Key grid of a board.</summary>
public sealed class GridKeyLayout(int countX, int countY, int keySize)
{
    public int CountX { get; } = countX;
    public int CountY { get; } = countY;
    public int KeySize { get; } = keySize;
    public int Count => CountX * CountY;
}
