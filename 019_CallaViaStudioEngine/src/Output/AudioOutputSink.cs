namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// 音频输出接收器接口
/// </summary>
public interface IAudioOutputSink
{
    /// <summary>
    /// Compatibility projection consumed by legacy/immediate sinks. Scheduled
    /// program audio uses the exact scheduler path instead.
    /// </summary>
    void Emit(AudioMixer mixer, long outputTimestampNs);
}

/// <summary>
/// Lets a sink report a failure that ends its output.
/// </summary>
public interface IAudioOutputTerminalSink
{
    void ReportTerminalFailure(Exception failure);
}
