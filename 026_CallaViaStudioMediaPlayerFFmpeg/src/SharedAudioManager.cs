/*
 * Owns one process-wide OpenAL device and context, created lazily by Instance, and hands out
 * ManagedAudioSource objects that stream 16-bit stereo PCM at 44100 Hz. Each source registers
 * under an id in the manager's dictionary and removes itself through ReleaseAudioSource when
 * disposed. Disposing the manager disposes every registered source before it destroys the context
 * and closes the device. A source recycles a pool of OpenAL buffers: each EnqueueSamples call
 * reclaims played buffers, fills one with the new bytes and queues it. Shutdown disposes the
 * instance, so the next access to Instance creates a new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Silk.NET.OpenAL;
using AL = Silk.NET.OpenAL.AL;
using ALContext = Silk.NET.OpenAL.ALContext;


public sealed class SharedAudioManager : IDisposable
{
    private static SharedAudioManager? _instance;
    private static readonly object _lock = new();

    public static SharedAudioManager Instance
    {
        get
        {
            // Double-checked locking: the lock is taken only while no instance exists, and the ??=
            // inside it stops two racing threads from creating two instances.
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new SharedAudioManager();
                }
            }
            return _instance;
        }
    }

    private readonly AL _al = null!;
    private readonly ALContext _alc;
    private unsafe Device* _device;
    private unsafe Context* _context;
    private readonly ConcurrentDictionary<int, IAudioSource> _audioSources = new();
    private int _nextSourceId = 1;
    private bool _disposed;

    private unsafe SharedAudioManager()
    {
        try
        {
            _al = AL.GetApi();
            _alc = ALContext.GetApi();
            _device = _alc.OpenDevice(null);
            if (_device == null)
                throw new Exception("Failed to open OpenAL audio device");

            _context = _alc.CreateContext(_device, null);
            if (_context == null)
                throw new Exception("Failed to create OpenAL context");

            _alc.MakeContextCurrent(_context);
            // Reading the error also clears any pending OpenAL error flag.
            _al.GetError();
                      
        }
        catch (Exception)
        {
            // Releases whatever was opened before the failure and then rethrows, so Instance
            // throws and _instance stays null.
            Dispose();
            throw;
        }
    }

    public IAudioSource CreateAudioSource()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(SharedAudioManager));

        // Interlocked.Increment gives each caller a unique id across threads; because
        // _nextSourceId starts at 1, the first id is 2.
        int sourceId = Interlocked.Increment(ref _nextSourceId);
        var audioSource = new ManagedAudioSource(sourceId, _al!, this);
        _audioSources[sourceId] = audioSource;

        return audioSource;
    }

    internal void ReleaseAudioSource(int sourceId)
    {
        _audioSources.TryRemove(sourceId, out _);
    }

    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Each source's Dispose calls ReleaseAudioSource, which removes that source from this
        // dictionary during the loop; ConcurrentDictionary enumeration allows this.
        foreach (var source in _audioSources.Values)
        {
            try { source.Dispose(); }
            catch { }
        }
        _audioSources.Clear();

        if (_context != null)
        {
            _alc.MakeContextCurrent(null);
            _alc.DestroyContext(_context);
            _context = null;
        }

        if (_device != null)
        {
            _alc.CloseDevice(_device);
            _device = null;
        }
    }

    public static void Shutdown()
    {
        lock (_lock)
        {
            _instance?.Dispose();
            _instance = null;
        }
    }
}

internal class ManagedAudioSource : IAudioSource
{
    private readonly AL _al;
    private readonly SharedAudioManager _manager;
    private readonly uint _source;
    /// <summary>
    /// Free buffers ready for new data; eight are created up front, and more are generated when
    /// none is free.
    /// </summary>
    private readonly Queue<uint> _availableBuffers = new();
    /// <summary>
    /// Mirrors OpenAL's queue order, so buffers that the source unqueues can be matched first-in
    /// first-out; the second item receives the sample-frame count.
    /// </summary>
    private readonly Queue<(uint buffer, int byteSize)> _queuedBuffers = new();
    private readonly object _lock = new();
    private bool _disposed;
    private bool _isPlaying;

    private const int BUFFER_COUNT = 8;
    private const int SAMPLE_RATE = 44100;
    private const BufferFormat FORMAT = BufferFormat.Stereo16;


    public int SourceId { get; }
    /// <summary>
    /// Reflects the last Play, Pause, Resume or Stop call, not a query of the source's actual
    /// state.
    /// </summary>
    public bool IsPlaying => _isPlaying;
    public int QueuedBuffersCount
    {
        get
        {
            if (_disposed) return 0;
            // Queried from OpenAL on every read; returns 0 after disposal.
            _al.GetSourceProperty(_source, GetSourceInteger.BuffersQueued, out int queued);
            return queued;
        }
    }
    public int ProcessedBuffersCount
    {
        get
        {
            if (_disposed) return 0;
            _al.GetSourceProperty(_source, GetSourceInteger.BuffersProcessed, out int processed);
            return processed;
        }
    }

    public ManagedAudioSource(int sourceId, AL al, SharedAudioManager manager)
    {
        SourceId = sourceId;
        _al = al;
        _manager = manager;
        _source = _al.GenSource();

        for (int i = 0; i < BUFFER_COUNT; i++)
        {
            uint buffer = _al.GenBuffer();
            _availableBuffers.Enqueue(buffer);
        }
    }

    public void EnqueueSamples(byte[] pcmData)
    {
        if (_disposed || pcmData is { Length: 0 }) return;

        lock (_lock)
        {
            try
            {
                ProcessCompletedBuffers();

                if (!_availableBuffers.TryDequeue(out uint buffer))
                {
                    buffer = _al.GenBuffer();
                }

                // Stereo16 uses 4 bytes per sample frame: e.g. 4096 bytes is 1024 frames, about
                // 23.2 ms at 44100 Hz.
                int samples = pcmData.Length / 4;


                unsafe
                {
                    fixed (byte* data = pcmData)
                    {
                        _al.BufferData(buffer, FORMAT, data, pcmData.Length, SAMPLE_RATE);
                        _al.SourceQueueBuffers(_source, 1, &buffer);
                    }
                }

                _queuedBuffers.Enqueue((buffer, samples));

                // Playback starts only once 3 buffers are queued, to avoid an underrun right at
                // the start, or again after an underrun stopped it; a paused source is left paused.
                _al.GetSourceProperty(_source, GetSourceInteger.SourceState, out int state);
                if (state != (int)SourceState.Playing && state != (int)SourceState.Paused
                    && QueuedBuffersCount >= 3)
                {
                    // Play takes _lock again, which works because C# locks are re-entrant.
                    Play();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private unsafe void ProcessCompletedBuffers()
    {
        int processed = ProcessedBuffersCount;
        for (int i = 0; i < processed; i++)
        {
            uint buffer;
            _al.SourceUnqueueBuffers(_source, 1, &buffer);

            // A buffer returns to the free pool only when it matches the head of the mirror queue.
            if (_queuedBuffers.TryDequeue(out var bufferInfo) && bufferInfo.buffer == buffer)
            {
                _availableBuffers.Enqueue(buffer);
            }
        }
    }

    public void Play()
    {
        if (_disposed) return;
        lock (_lock)
        {
            _al.SourcePlay(_source);
            _isPlaying = true;
        }
    }

    public void Pause()
    {
        if (_disposed) return;
        lock (_lock)
        {
            _al.SourcePause(_source);
            _isPlaying = false;
        }
    }

    public void Resume()
    {
        if (_disposed) return;
        lock (_lock)
        {
            _al.SourcePlay(_source);
            _isPlaying = true;
        }
    }

    public unsafe void Stop()
    {
        if (_disposed) return;
        lock (_lock)
        {
            _al.SourceStop(_source);
            _isPlaying = false;

            // After SourceStop, every queued buffer counts as processed, so all of them can be
            // unqueued at once and returned to the free pool.
            int queued = QueuedBuffersCount;
            if (queued > 0)
            {
                uint* buffers = stackalloc uint[queued];
                _al.SourceUnqueueBuffers(_source, queued, buffers);
                for (int i = 0; i < queued; i++)
                {
                    _availableBuffers.Enqueue(buffers[i]);
                }
            }

            _queuedBuffers.Clear();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        lock (_lock)
        {
            Stop();
            // Deletes the source, then every buffer held in either queue, and finally removes this
            // source from the manager.
            if (_source != 0)
            {
                _al.DeleteSource(_source);
            }
            while (_availableBuffers.TryDequeue(out uint buffer))
            {
                _al.DeleteBuffer(buffer);
            }
            while (_queuedBuffers.TryDequeue(out var bufferInfo))
            {
                _al.DeleteBuffer(bufferInfo.buffer);
            }
        }

        _manager.ReleaseAudioSource(SourceId);
    }
}
