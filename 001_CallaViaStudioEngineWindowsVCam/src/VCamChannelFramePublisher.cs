/*
 * Acts as a per-channel handle that carries a channel id, a VCamConfig and the backend it was
 * built with. Its width, height and fps come from that config. It keeps no frame state of its own:
 * each status, publish and failure member forwards to WindowsVirtualCameraManager and passes this
 * instance as the first argument.
 */
using System.Runtime.CompilerServices;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.VirtualCamera;

namespace CallaVia.Studio.Engine.Windows.VCam;

internal sealed class VCamChannelFramePublisher
{
    private readonly WindowsVirtualCameraManager _manager;
    private readonly string _channelId;
    private readonly VCamConfig _config;

    internal VCamChannelFramePublisher(
        WindowsVirtualCameraManager manager,
        string channelId,
        WindowsMfVirtualCameraBackend backend,
        VCamConfig config)
    {
        _manager = manager;
        _channelId = channelId;
        ExpectedBackend = backend;
        _config = config;
    }

    /// <summary>
    /// Set once in the constructor and not used by any call in this class.
    /// </summary>
    internal WindowsMfVirtualCameraBackend ExpectedBackend { get; }
    internal int Width => _config.Width;
    internal int Height => _config.Height;
    internal string ChannelId => _channelId;
    internal int Fps => _config.Fps;
    internal bool IsActive => _manager.IsFramePublisherActive(this);
    internal bool RequiresCanvasReadback => _manager.FramePublisherRequiresCanvasReadback(this);

    /// <summary>
    /// consumeFailed may be null and is handed to the manager unchanged.
    /// </summary>
    internal bool PublishCurrent(
        long ptsNs,
        Nv12FrameMetadata sourceMetadata,
        Action<string>? consumeFailed = null)
        => _manager.PublishCurrentFrame(this, ptsNs, sourceMetadata, consumeFailed);

    internal bool PublishCanvas(in VCamCpuCanvasFrame frame)
        => _manager.PublishCanvasFrame(this, frame);

    internal void ReportFailure(Exception error, bool cpuOnly)
        => _manager.ReportFramePublisherFailure(this, error, cpuOnly);
}
