// Stand-in for the Vosk speech recognition library (not served here): no native runtime, so no model loads and no recognizer is made.
namespace Vosk;

public static class Vosk
{
    /// <summary>There is no native logger to configure.</summary>
    public static void SetLogLevel(int level) { }
}

public sealed class Model : IDisposable
{
    public Model(string modelPath) =>
        throw new NotSupportedException($"The Vosk runtime is not available; the model at '{modelPath}' cannot be loaded.");

    public void Dispose() { }
}

public sealed class VoskRecognizer : IDisposable
{
    public VoskRecognizer(Model model, float sampleRate) =>
        throw new NotSupportedException("The Vosk runtime is not available.");

    public void SetWords(bool words) => throw NotInitialised();
    public bool AcceptWaveform(short[] data, int length) => throw NotInitialised();
    public bool AcceptWaveform(byte[] data, int length) => throw NotInitialised();
    public string Result() => throw NotInitialised();
    public string PartialResult() => throw NotInitialised();
    public string FinalResult() => throw NotInitialised();
    public void Reset() => throw NotInitialised();
    public void Dispose() { }

    private static InvalidOperationException NotInitialised() => new("The Vosk recognizer is not initialised.");
}
