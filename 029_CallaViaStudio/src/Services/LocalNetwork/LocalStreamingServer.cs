// The local streaming server hosts a bundled media server (RTMP publish, HTTP viewer) that ships
// for Windows x64 only and is not part of this tree: on every platform a start reports that it is
// not available, and no session is ever current.
using System.Net;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Services.LocalNetwork;

public sealed record LocalStreamingStartOptions(int PublishPort, int ViewerPort);

/// <summary>A running local streaming session: where encoders publish and viewers watch.</summary>
public sealed record LocalStreamingSession(int PublishPort, int ViewerPort)
{
    public string PublishAddress => $"rtmp://127.0.0.1:{PublishPort}/live";

    public string GetViewerAddress(IPAddress address) =>
        $"http://{(address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString())}:{ViewerPort}/";
}

public sealed class LocalStreamingServer
{
    private readonly Lock _lock = new();
    private LocalStreamingSession? _current;

    public event EventHandler? StateChanged;

    public LocalStreamingSession? Current
    {
        get { lock (_lock) return _current; }
    }

    public bool HasOwnedSession => Current is not null;

    // No server process is ever started, so none can exit.
    public bool DidExitUnexpectedly => false;

    public Task StartAsync(LocalStreamingStartOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new PlatformNotSupportedException("Local streaming runs on Windows x64 only.");
        throw new NotSupportedException("The local media server is not included in this build.");
    }

    public Task StopAsync()
    {
        bool changed;
        lock (_lock)
        {
            changed = _current is not null;
            _current = null;
        }
        if (changed) StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
