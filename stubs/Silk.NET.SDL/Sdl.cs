// Stand-in for Silk.NET.SDL (not served here): the audio subsystem finds no device and never initialises.
using System.Runtime.InteropServices;

namespace Silk.NET.SDL;

public unsafe delegate void AudioCallback(void* userdata, byte* stream, int len);

public readonly struct PfnAudioCallback(AudioCallback callback)
{
    public AudioCallback Callback { get; } = callback;
}

public unsafe struct AudioSpec
{
    public int Freq;
    public ushort Format;
    public byte Channels;
    public byte Silence;
    public ushort Samples;
    public ushort Padding;
    public uint Size;
    public PfnAudioCallback Callback;
    public void* Userdata;
}

public sealed unsafe class Sdl : IDisposable
{
    public const uint InitAudio = 0x10;
    private const string NoAudioDevice = "No audio device: SDL audio is not supported in this build";
    private string _error = string.Empty;

    private Sdl() { }

    public static Sdl GetApi() => new();

    public int Init(uint flags)
    {
        // Other subsystem flags return 0 here with nothing started, where SDL would initialise
        // those subsystems.
        if ((flags & InitAudio) == 0) return 0;
        _error = NoAudioDevice;
        return -1;
    }

    public string GetErrorS() => _error;

    public Exception? GetErrorAsException() => _error.Length == 0 ? null : new InvalidOperationException(_error);

    public uint OpenAudioDevice(string? device, int isCapture, AudioSpec* desired, AudioSpec* obtained, int allowedChanges)
    {
        // Ignores its arguments and leaves obtained unwritten; 0 is SDL's failure value.
        _error = NoAudioDevice;
        return 0;
    }

    public void PauseAudioDevice(uint dev, int pauseOn) { }

    public void CloseAudioDevice(uint dev) { }

    public void* Memset(void* dst, int c, nuint len)
    {
        NativeMemory.Fill(dst, len, (byte)c);
        return dst;
    }

    public void QuitSubSystem(uint flags) { }

    public void Dispose() { }
}
