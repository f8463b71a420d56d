/*
 * Disposable, named sink for raw frame bytes; its default stop completes at once.
 */
namespace CallaVia.Studio.Engine.Interfaces;

public interface IFrameOutput : IDisposable
{
    Task WriteFrameAsync(byte[] frameData);
    bool IsActive { get; }
    string Name { get; }
    Task StopAsync() => Task.CompletedTask;
}
