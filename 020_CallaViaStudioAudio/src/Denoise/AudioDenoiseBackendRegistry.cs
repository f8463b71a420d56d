/*
 * Holds one process-wide denoiser factory. Register replaces it with a volatile write so other
 * threads see a fully published delegate, and the latest Register wins.
 */
namespace CallaVia.Studio.Audio.Denoise;

/// <summary>Composition-root registration for file and live audio denoisers.</summary>
public static class AudioDenoiseBackendRegistry
{
    public delegate IAudioDenoiseBackend AudioDenoiseBackendFactory(DenoiseBackendKind kind);

    private static AudioDenoiseBackendFactory? _factory;

    public static void Register(AudioDenoiseBackendFactory factory)
        => Volatile.Write(ref _factory, factory ?? throw new ArgumentNullException(nameof(factory)));

    public static bool HasResolver => Volatile.Read(ref _factory) is not null;

    public static IAudioDenoiseBackend Resolve(DenoiseBackendKind kind)
    {
        var factory = Volatile.Read(ref _factory);
        // With nothing registered, or a factory that returns null, callers get a pass-through
        // backend instead of an exception.
        return factory?.Invoke(kind) ?? new PassThroughDenoiseBackend();
    }
}
