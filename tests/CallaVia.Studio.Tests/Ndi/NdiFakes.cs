/*
 * Provides test doubles for the NDI layer. One runtime always reports itself available. A sender
 * backend copies every sent video and audio buffer into managed lists. A receiver backend replays
 * a queued script of capture steps to whichever thread calls Capture, then idles. Tests enqueue
 * steps, wait until all of them have been consumed, then read the counters for freed frames and
 * destroyed instances.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using CallaVia.Studio.Ndi;
using NewTek;

namespace CallaVia.Studio.Tests.Ndi;

internal sealed class AvailableNdiRuntime : INdiRuntime
{
    public bool IsAvailable => true;
    public string UnavailableReason => string.Empty;
}

internal sealed class FakeNdiSenderBackend : INdiSenderBackend
{
    public readonly List<NDIlib.video_frame_v2_t> Video = new();
    public readonly List<byte[]> VideoBytes = new();
    public readonly List<float[]> Audio = new();
    public Exception? VideoFailure;
    public int Destroyed;

    /// <summary>
    /// Returns a fixed non-zero handle, and nothing else about the description is used.
    /// </summary>
    public nint Create(ref NDIlib.send_create_t description) => 42;
    public void Destroy(nint sender) => Destroyed++;

    public void SendVideoAsync(nint sender, ref NDIlib.video_frame_v2_t frame)
    {
        // When VideoFailure is set, every video send throws it before anything is recorded.
        if (VideoFailure is not null) throw VideoFailure;
        // Copies stride times rows bytes out of native memory during the call, so the recorded
        // pixels stay valid after the caller frees or reuses its buffer.
        var bytes = new byte[frame.line_stride_in_bytes * frame.yres];
        Marshal.Copy(frame.p_data, bytes, 0, bytes.Length);
        Video.Add(frame);
        VideoBytes.Add(bytes);
    }

    public void SendAudio(nint sender, ref NDIlib.audio_frame_v2_t frame)
    {
        // Copies channels times samples floats from p_data into a new array.
        var samples = new float[frame.no_channels * frame.no_samples];
        Marshal.Copy(frame.p_data, samples, 0, samples.Length);
        Audio.Add(samples);
    }

    public int GetConnectionCount(nint sender, uint timeoutMilliseconds) => 0;
}

/// <summary>Hands out scripted frames, then idles; <see cref="WaitDrained"/> waits until every scripted frame was handled.</summary>
internal sealed class FakeNdiReceiverBackend : INdiReceiverBackend
{
    public delegate NDIlib.frame_type_e Step(ref NDIlib.video_frame_v2_t video, ref NDIlib.audio_frame_v2_t audio);

    /// <summary>
    /// _enqueued counts the steps added and _dequeued the steps Capture has consumed. _idleAt
    /// stores the consumed count whenever Capture finds the queue empty, and it starts at -1 so
    /// WaitDrained cannot succeed before the first idle capture.
    /// </summary>
    private readonly ConcurrentQueue<Step> _script = new();
    private int _enqueued, _dequeued;
    private volatile int _idleAt = -1;
    public nint Handle = 7;
    public int FreedVideo, FreedAudio, Destroyed;

    public void Enqueue(Step step) { Interlocked.Increment(ref _enqueued); _script.Enqueue(step); }

    /// <summary>
    /// Returns true once Capture has gone idle after consuming every enqueued step, or false after
    /// 5000 ms.
    /// </summary>
    public bool WaitDrained() => SpinWait.SpinUntil(() => _idleAt == Volatile.Read(ref _enqueued), 5000);

    public nint Create(ref NDIlib.recv_create_v3_t settings) => Handle;

    public NDIlib.frame_type_e Capture(nint instance, ref NDIlib.video_frame_v2_t video, ref NDIlib.audio_frame_v2_t audio,
        ref NDIlib.metadata_frame_t metadata, uint timeoutMilliseconds)
    {
        // _dequeued changes only here, and the step decides which frame type is returned.
        if (_script.TryDequeue(out var step)) { _dequeued++; return step(ref video, ref audio); }
        // The queue is empty, so the consumed count is published and a short sleep keeps the
        // capture loop from spinning.
        _idleAt = _dequeued;
        Thread.Sleep(2);
        return NDIlib.frame_type_e.frame_type_none;
    }

    /// <summary>
    /// The free counters use Interlocked because the capture thread and the test thread both touch
    /// them.
    /// </summary>
    public void FreeVideo(nint instance, ref NDIlib.video_frame_v2_t video) => Interlocked.Increment(ref FreedVideo);
    public void FreeAudio(nint instance, ref NDIlib.audio_frame_v2_t audio) => Interlocked.Increment(ref FreedAudio);
    public void FreeMetadata(nint instance, ref NDIlib.metadata_frame_t metadata) { }
    public int GetConnectionCount(nint instance) => 1;
    public void GetPerformance(nint instance, ref NDIlib.recv_performance_t total, ref NDIlib.recv_performance_t dropped) { }
    public void GetQueue(nint instance, ref NDIlib.recv_queue_t queue) { }
    public void Destroy(nint instance) => Interlocked.Increment(ref Destroyed);
}
