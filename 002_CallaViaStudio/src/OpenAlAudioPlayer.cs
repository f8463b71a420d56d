using OpenTK.Audio.OpenAL;
using System;
using System.Collections.Concurrent;

/// <summary>
/// Plays queued PCM through one OpenAL source; each pushed array becomes its own OpenAL buffer, and
/// buffers are created and deleted only inside Update.
/// </summary>
public class OpenALAudioPlayer : IDisposable
{
    private readonly int _source;
    private const int SampleRate = 48000;
    private readonly ConcurrentQueue<byte[]> _queue = new();

    public OpenALAudioPlayer()
    {
        // 1) Select the default device
        var device = ALC.OpenDevice(null);

        // 2) Create and make context current
        var context = ALC.CreateContext(device, (int[])null);
        ALC.MakeContextCurrent(context);

        // 3) Generate a source
        _source = AL.GenSource();
    }

    /// <summary>Enqueue one frame of interleaved 16-bit PCM.</summary>
    public void EnqueueSamples(byte[] pcmData)
    {
        // Only queues the managed array; nothing reaches OpenAL until the next Update call, so
        // this may be called from any thread.
        _queue.Enqueue(pcmData);
    }

    /// <summary>Call this regularly (e.g. inside your render loop or a timer).</summary>
    public void Update()
    {
        // Unqueue any buffers that have finished playing
        AL.GetSource(_source, ALGetSourcei.BuffersProcessed, out int processed);
        // Only buffers the source reports as processed are unqueued, because unqueuing one still
        // in play fails; each is deleted right away since the next batch gets freshly generated
        // buffers.
        while (processed-- > 0)
        {
            var b = AL.SourceUnqueueBuffer(_source);
            AL.DeleteBuffer(b);
        }

        // Queue all pending buffers
        while (_queue.TryDequeue(out var data))
        {
            int buffer = AL.GenBuffer();
            unsafe
            {
                // The array is pinned just for the BufferData call, which copies the samples into
                // OpenAL memory, so the managed array can be collected afterwards.
                fixed (byte* ptr = data)
                {
                    // Every chunk is read as interleaved stereo 16-bit at 48 kHz, so 4 bytes make
                    // one frame: a 3840-byte chunk is 960 frames, or 20 ms.
                    AL.BufferData(
                        buffer,
                        ALFormat.Stereo16,
                        (IntPtr)ptr,
                        data.Length,
                        SampleRate);
                }
            }
            AL.SourceQueueBuffer(_source, buffer);
        }

        // If not already playing, start
        AL.GetSource(_source, ALGetSourcei.SourceState, out int state);
        // Restarts the source after it has run dry and stopped, as well as on the first call.
        if ((ALSourceState)state != ALSourceState.Playing)
            AL.SourcePlay(_source);
    }

    public void Dispose()
    {
        AL.SourceStop(_source);
        AL.DeleteSource(_source);

        // The device is taken from whatever context is current now, so this assumes no other code
        // has made a different context current since construction.
        var ctx = ALC.GetCurrentContext();
        var dev = ALC.GetContextsDevice(ctx);
        ALC.MakeContextCurrent(ALContext.Null);
        ALC.DestroyContext(ctx);
        ALC.CloseDevice(dev);
    }
}
