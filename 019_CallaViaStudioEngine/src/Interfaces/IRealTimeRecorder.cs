using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Real-time recorder interface
/// </summary>
public interface IRecordingOutput : IFrameOutput, IDisposable
{
    /// <summary>
    /// Whether it is currently recording
    /// </summary>
    bool IsRecording { get; }
    
    /// <summary>
    /// Recording output file path
    /// </summary>
    string? OutputPath { get; }
    
    /// <summary>
    /// Start recording
    /// </summary>
    Task StartAsync(
        string outputPath,
        int width,
        int height,
        int frameRate,
        RecorderSettings settings);
    
    /// <summary>
    /// Recording completed event
    /// </summary>
    event Action<string>? RecordingCompleted;
    
    /// <summary>
    /// Recording error event
    /// </summary>
    event Action<Exception>? RecordingError;
}

/// <summary>
/// Optional recording API for FFmpeg-backed sessions. Kept outside
/// <see cref="IRecordingOutput"/> so host lifecycle sinks can remain minimal.
/// </summary>
public interface IFFmpegRecordingOutput : IRecordingOutput, IFrameOutput, IDisposable
{
    /// <summary>
    /// FFmpeg-specific helpers that build the command line and select a hardware encoder for the
    /// session.
    /// </summary>
    string BuildFFmpegArguments();
    string AutoDetectHardwareEncoder();
    string GetHardwareEncoderSettings(string encoder);
    string GetAudioInput();
}

/// <summary>
/// Real-time frame distributor interface
/// Distributes rendering output to multiple consumers (recording, streaming, preview)
/// </summary>
public interface IFrameDistributor
{
    /// <summary>
    /// Async and sync variants exist so callers can choose whether fan-out blocks the render
    /// thread.
    /// </summary>
    Task DistributeFrameAsync(byte[] frameData);
    Task DistributeNv12FrameAsync(byte[] nv12Data);
    void DistributeNv12Frame(byte[] nv12Data);
    void DistributeFrame(byte[] frameData);
    
    /// <summary>
    /// Adding and removing outputs is async so a consumer can be started or drained without racing
    /// distribution.
    /// </summary>
    Task AddOutput(IFrameOutput output);
    Task RemoveOutput(IFrameOutput output);
    void ClearOutputs();
}
