/*
 * Declares the Stream Deck contracts. A provider enumerates device infos and opens one into a
 * disposable device. The device raises key and connection events and accepts brightness, per-key
 * bitmaps and clears. A dispatcher runs key bindings and publishes control snapshots. The string
 * constants name the broker's message kinds and operations, page ids, light and tool group
 * arguments, and a command argument; all are compared as exact strings.
 */
namespace CallaVia.Studio.Services.StreamDeck;

public interface IStreamDeckDevice : IDisposable {
    StreamDeckDeviceInfo Info { get; }
    bool IsConnected { get; }
    string SerialNumber { get; }
    string FirmwareVersion { get; }
    event EventHandler<StreamDeckKeyStateChangedEventArgs>? KeyStateChanged;
    /// <summary>
    /// The bool argument carries the new connection state.
    /// </summary>
    event EventHandler<bool>? ConnectionStateChanged;
    /// <summary>
    /// The byte type allows values from 0 to 255, although the parameter name speaks of a percent.
    /// </summary>
    void SetBrightness(byte percent);
    /// <summary>
    /// The span holds 24-bit pixels in blue, green, red byte order. Being a span, it can be read
    /// only during the call and cannot be stored.
    /// </summary>
    void SetKeyBitmap(int keyIndex, ReadOnlySpan<byte> bgr24);
    void ClearKeys();
}

public interface IStreamDeckDeviceProvider {
    IReadOnlyList<StreamDeckDeviceInfo> Enumerate();
    IStreamDeckDevice Open(StreamDeckDeviceInfo device);
}

internal interface IStreamDeckDeviceProviderAbort {
    /// <summary>
    /// The bool reports whether the abort took place.
    /// </summary>
    bool Abort();
}

public interface IStudioCommandDispatcher {
    /// <summary>
    /// The same snapshot type is passed to SnapshotChanged, so handlers can use the argument
    /// instead of reading this property again.
    /// </summary>
    StudioControlSnapshot CurrentSnapshot { get; }
    event EventHandler<StudioControlSnapshot>? SnapshotChanged;
    /// <summary>
    /// The token is optional and defaults to none.
    /// </summary>
    ValueTask<StudioCommandResult> ExecuteAsync(StreamDeckKeyBinding binding, CancellationToken cancellationToken = default);
}

/// <summary>
/// Values of a broker message's kind field.
/// </summary>
internal static class StreamDeckBrokerMessageKinds {
    internal const string Response = "response";
    internal const string Key = "key";
    internal const string Connection = "connection";
}

/// <summary>
/// Operation names carried in broker requests.
/// </summary>
internal static class StreamDeckBrokerOperations {
    internal const string Enumerate = "enumerate";
    internal const string Open = "open";
    internal const string SetBrightness = "set-brightness";
    internal const string SetKeyBitmap = "set-key-bitmap";
    internal const string ClearKeys = "clear-keys";
    internal const string Close = "close";
    internal const string Shutdown = "shutdown";
}

public enum StreamDeckConnectionState {
    NotStarted,
    Disabled,
    Searching,
    Connecting,
    Connected,
    Busy,
    Unsupported,
    Faulted,
    Stopped
}

public static class StreamDeckLightGroupArguments {
    public const string Main = "Main";
    public const string Background = "Background";
    public const string Rim = "Rim";
}

/// <summary>
/// Identifiers of deck pages; the values are lowercase and hyphenated, unlike the member names.
/// </summary>
public static class StreamDeckPageIds {
    public const string Home = "home";
    public const string HomeMore = "home-more";
    public const string Slides = "slides";
    public const string Draw = "draw";
    public const string Colors = "drawing-colors";
    public const string MoreColors = "drawing-colors-more";
    public const string ShapeColors = "shape-colors";
    public const string Shapes = "shapes";
    public const string ShapeFillColors = "shape-fill-colors";
    public const string Elements = "elements";
    public const string OtherElements = "other-elements";
    public const string Teleprompter = "teleprompter";
    public const string TeleprompterSettings = "teleprompter-settings";
    public const string TeleprompterLayout = "teleprompter-layout";
    public const string TeleprompterTextColors = "teleprompter-text-colors";
    public const string TeleprompterBackgroundColors = "teleprompter-background-colors";
    public const string Live = "live";
    public const string Scene = "scene";
}

public static class StreamDeckToolGroupArguments {
    public const string Navigation = "NavigationPair";
    public const string Eraser = "EraserPair";
}

internal static class StudioCommandArguments {
    public const string TouchMenu = "touch-menu";
}
