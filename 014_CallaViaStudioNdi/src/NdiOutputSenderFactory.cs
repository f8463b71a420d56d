using System;
using NewTek.NDI;

namespace CallaVia.Studio.Ndi;

/// <summary>
/// Фабрика NDI-исходящих потоков над <see cref="NdiSender"/>. Создаёт каждый исходящий реально.
/// </summary>
public sealed class NdiOutputSenderFactory : INdiOutputSenderFactory
{
    private readonly INdiRuntime _runtime;

    public NdiOutputSenderFactory(INdiRuntime runtime)
    {
        // The runtime is checked once here, so every sender built below gets a non-null runtime.
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    /// <summary>
    /// Each call builds a new sender; nothing is cached or shared between calls.
    /// </summary>
    public INdiOutputSender Create(string sourceName, Action<string>? log = null)
        => new NdiSender(sourceName, _runtime, log);
}
