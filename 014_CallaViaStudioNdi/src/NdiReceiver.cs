/*
 * Receives one NDI source through an INdiReceiverBackend on its own background thread. Each video
 * frame is copied into one of two unmanaged buffers, and each audio frame goes into a float ring
 * as 48 kHz stereo. Connect creates the native receiver and starts ReceiveLoop, which captures
 * with a one-second timeout, dispatches by frame type and returns every SDK frame to the backend
 * after use. A video reader's lease keeps _gate held from TryAcquireLatestVideo until
 * ExitLatestVideoRead, so CopyFrame cannot overwrite or free buffers while they are read. Audio is
 * single-producer single-consumer: the receive thread moves the write position, the mixer moves
 * the read position in TryReadAudio, and a loss generation counter signals gaps. Dispose stops the
 * loop and waits, and ReleaseResources runs at most once to destroy the native instance and free
 * the buffers under _gate.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NewTek;
using NewTek.NDI;

namespace CallaVia.Studio.Ndi
{
    /// <summary>
    /// Принимает один NDI-источник на фоновом потоке.
    /// Видео — UYVY или премультиплицированный BGRA в двойном буфере;
    /// аудио — float planar, приводится к 48 кГц стерео (см. TryReadAudio).
    /// </summary>
    public sealed class NdiReceiver : IDisposable
    {
        /// <summary>
        /// Guards the video slots and their metadata, the lease fields, and _recv during
        /// diagnostics and teardown; while a video lease is active the reader's thread keeps
        /// holding it across calls.
        /// </summary>
        private readonly object _gate = new();
        private readonly NdiSourceInfo _source;
        private readonly Action<string>? _log;
        private readonly Action? _onFrame;
        private readonly INdiReceiverBackend _backend;
        /// <summary>
        /// Native receiver handle; zero means not created or already destroyed, and ReceiveLoop
        /// stops once it becomes zero.
        /// </summary>
        private nint _recv;
        private Thread? _thread;
        private volatile bool _running;
        /// <summary>
        /// Set to 1 by the first Dispose through Interlocked.Exchange; any nonzero value blocks new
        /// copies and new leases.
        /// </summary>
        private int _disposeStarted;
        /// <summary>
        /// Set to 1 by the first ReleaseResources call, so the native destroy and the buffer frees
        /// happen at most once.
        /// </summary>
        private int _resourcesReleased;
        /// <summary>
        /// Completed by ReleaseResources so a repeated Dispose can wait for teardown;
        /// RunContinuationsAsynchronously keeps waiters' continuations off the releasing thread.
        /// </summary>
        private readonly TaskCompletionSource<bool> _resourceReleaseCompleted =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Двойной буфер видео: recv-поток пишет в back-буфер и под _gate делает его front;
        // читатель берёт front через lease.
        private readonly nint[] _buffers = new nint[2];
        private readonly int[] _bufBytes = new int[2];
        private readonly int[] _width = new int[2];
        private readonly int[] _height = new int[2];
        private readonly int[] _stride = new int[2];
        private readonly NdiVideoFrameFormat[] _format = new NdiVideoFrameFormat[2];
        private readonly NdiVideoFrameTiming[] _timing = new NdiVideoFrameTiming[2];
        /// <summary>
        /// Per-slot allocation id, given a new nonzero value whenever EnsureBuffer reallocates the
        /// slot, so a lease can tell whether it still refers to the same allocation.
        /// </summary>
        private readonly long[] _bufferGeneration = new long[2];
        /// <summary>
        /// Slot a reader may take; -1 before the first published frame and after resources are
        /// released.
        /// </summary>
        private volatile int _frontIndex = -1;
        private int _backIndex;
        private long _nextBufferGeneration;
        /// <summary>
        /// Source of lease tokens; zero is reserved to mean that no lease is active.
        /// </summary>
        private long _nextReadLeaseToken;
        private long _activeReadLeaseToken;
        private int _activeReadLeaseSlot = -1;
        private long _activeReadLeaseBufferGeneration;
        /// <summary>
        /// Static, so FrameVersion values are drawn from one sequence shared by every receiver in
        /// the process.
        /// </summary>
        private static long s_publishedFrameEpoch;
        private long _frameVersion;

        /// <summary>
        /// Diagnostic counters, each changed with Interlocked by the receive thread and read by
        /// Diagnostics.
        /// </summary>
        private long _captureCalls;
        private long _noFramePolls;
        private long _videoFrames;
        private long _rejectedVideoFrames;
        private long _publishedVideoFrames;
        private long _freedVideoFrames;
        private long _audioFrames;
        private long _freedAudioFrames;
        private long _metadataFrames;
        private long _freedMetadataFrames;
        private long _statusChanges;
        private long _sourceChanges;
        private long _sdkErrors;
        private long _exceptionCount;

        // Аудио: кольцевой буфер interleaved float стерео (1 с при 48 кГц) с ресемплингом к 48 кГц.
        // Если кадр не помещается, он отбрасывается целиком.
        private const int AudioTargetRate = 48000;
        private const int AudioTargetChannels = 2;
        /// <summary>
        /// 96000 floats, which is 48000 stereo frames; one float is always left free, so equal read
        /// and write positions mean empty.
        /// </summary>
        private readonly float[] _audioRing = new float[AudioTargetRate * AudioTargetChannels];
        private int _audioWritePos;
        private int _audioReadPos;
        /// <summary>
        /// Bumped by the receive thread on overrun, source change or SDK error; the reader compares
        /// it with _observedAudioLossGeneration, which only the reader writes.
        /// </summary>
        private long _audioLossGeneration;
        private long _observedAudioLossGeneration;
        private volatile bool _audioActive;
        private long _audioOverrunCount;
        /// <summary>
        /// Reusable scratch copies of the left and right planes; they only grow when a frame
        /// carries more samples than before.
        /// </summary>
        private float[] _dmL = Array.Empty<float>();
        private float[] _dmR = Array.Empty<float>();
        /// <summary>
        /// Resampler phase carried into the next frame, in source samples; after a resampled frame
        /// it lies in [0, step).
        /// </summary>
        private double _rsPos;
        private float _rsPrevL, _rsPrevR;

        public NdiSourceInfo Source => _source;
        public bool IsAudioActive => _audioActive;

        /// <summary>
        /// Монотонная версия опубликованного кадра; счётчик общий для всех receiver'ов.
        /// </summary>
        public long FrameVersion => Volatile.Read(ref _frameVersion);

        internal bool IsResourceReleaseStarted => Volatile.Read(ref _resourcesReleased) != 0;
        internal bool IsDisposeStarted => Volatile.Read(ref _disposeStarted) != 0;

        /// <summary>
        /// Public entry point using the native backend; the internal constructor takes any
        /// INdiReceiverBackend.
        /// </summary>
        public NdiReceiver(NdiSourceInfo source, NdiReceiverConfig config,
            Action<string>? log = null, Action? onFrame = null)
            : this(source, config, log, onFrame, NativeNdiReceiverBackend.Instance)
        {
        }

        internal NdiReceiver(NdiSourceInfo source, NdiReceiverConfig config,
            Action<string>? log,
            Action? onFrame,
            INdiReceiverBackend backend)
        {
            _source = source;
            _log = log;
            _onFrame = onFrame;
            _backend = backend ?? throw new ArgumentNullException(nameof(backend));
            // Runs last, so all fields are ready before the receive thread starts; it throws
            // NdiReceiverInitializationException on failure.
            Connect(config);
        }

        private void Connect(NdiReceiverConfig config)
        {
            // Unmanaged UTF-8 copy of the source name; it lives only until Create returns and is
            // freed in the finally.
            var srcPtr = UTF.StringToUtf8(_source.Name);
            try
            {
                // CopyFrame accepts UYVY, BGRA and BGRX; any Bandwidth other than Lowest maps to
                // the highest setting.
                var createSettings = new NDIlib.recv_create_v3_t
                {
                    source_to_connect_to = new NDIlib.source_t { p_ndi_name = srcPtr },
                    color_format = NDIlib.recv_color_format_e.recv_color_format_UYVY_BGRA,
                    bandwidth = config.Bandwidth == NdiBandwidth.Lowest
                        ? NDIlib.recv_bandwidth_e.recv_bandwidth_lowest
                        : NDIlib.recv_bandwidth_e.recv_bandwidth_highest,
                    allow_video_fields = config.AllowVideoFields,
                };
                _recv = _backend.Create(ref createSettings);
            }
            finally
            {
                Marshal.FreeHGlobal(srcPtr);
            }

            // Nothing has started yet, so nothing needs to be released before throwing.
            if (_recv == IntPtr.Zero)
                throw new NdiReceiverInitializationException(
                    _source.Name,
                    NdiReceiverInitializationFailure.NativeCreateReturnedNull);

            // Set before Start so that the loop's first check already sees true.
            _running = true;
            _thread = new Thread(ReceiveLoop) { IsBackground = true, Name = $"NDI-Recv {_source.Name}" };
            try
            {
                _thread.Start();
            }
            catch (Exception ex)
            {
                // ReceiveLoop's finally never runs when Start fails, so the native handle is
                // released here instead.
                _running = false;
                ReleaseResources();
                throw new NdiReceiverInitializationException(
                    _source.Name,
                    NdiReceiverInitializationFailure.ReceiveThreadStartFailed,
                    ex);
            }
        }

        // Поток receiver'а: Capture с таймаутом 1000 мс, флаг _running проверяется между вызовами.
        private void ReceiveLoop()
        {
            try
            {
                // Also exits once ReleaseResources has zeroed _recv.
                while (_running && _recv != IntPtr.Zero)
                {
                    try
                    {
                        // Fresh structs on each pass keep pointers from the previous frame from
                        // reaching the backend.
                        var video = new NDIlib.video_frame_v2_t();
                        var audio = new NDIlib.audio_frame_v2_t();
                        var metadata = new NDIlib.metadata_frame_t();
                        Interlocked.Increment(ref _captureCalls);
                        // The 1000 ms timeout bounds how long the thread may block before it sees
                        // _running = false; Dispose waits 2.5 s.
                        var type = _backend.Capture(_recv, ref video, ref audio, ref metadata, 1000);
                        switch (type)
                        {
                            case NDIlib.frame_type_e.frame_type_none:
                                Interlocked.Increment(ref _noFramePolls);
                                break;
                            case NDIlib.frame_type_e.frame_type_video:
                                Interlocked.Increment(ref _videoFrames);
                                try
                                {
                                    // A frame CopyFrame rejects is only counted; the frame is
                                    // still freed below.
                                    if (!CopyFrame(ref video))
                                        Interlocked.Increment(ref _rejectedVideoFrames);
                                }
                                finally
                                {
                                    // Freed in finally so the SDK frame goes back even if
                                    // CopyFrame throws.
                                    _backend.FreeVideo(_recv, ref video);
                                    Interlocked.Increment(ref _freedVideoFrames);
                                }
                                break;
                            case NDIlib.frame_type_e.frame_type_audio:
                                Interlocked.Increment(ref _audioFrames);
                                try
                                {
                                    CaptureAudio(ref audio);
                                }
                                finally
                                {
                                    // Freed in finally so the SDK audio frame is returned even if
                                    // CaptureAudio throws.
                                    _backend.FreeAudio(_recv, ref audio);
                                    Interlocked.Increment(ref _freedAudioFrames);
                                }
                                break;
                            case NDIlib.frame_type_e.frame_type_metadata:
                                Interlocked.Increment(ref _metadataFrames);
                                try
                                {
                                    // Входящие метаданные не обрабатываются, только освобождаются.
                                }
                                finally
                                {
                                    _backend.FreeMetadata(_recv, ref metadata);
                                    Interlocked.Increment(ref _freedMetadataFrames);
                                }
                                break;
                            case NDIlib.frame_type_e.frame_type_status_change:
                                Interlocked.Increment(ref _statusChanges);
                                break;
                            case NDIlib.frame_type_e.frame_type_source_change:
                                // The new source's audio must not continue the old resampler
                                // phase, and the bumped loss generation makes the reader drop
                                // buffered samples.
                                ResetAudioSource();
                                Interlocked.Increment(ref _sourceChanges);
                                break;
                            case NDIlib.frame_type_e.frame_type_error:
                                OnSdkError("SDK вернул frame_type_error");
                                break;
                            default:
                                // Unknown frame types are counted and handled like
                                // frame_type_error.
                                OnSdkError($"SDK вернул неизвестный frame type {(int)type}");
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Сбой одного цикла не останавливает поток: ошибка логируется,
                        // после паузы приём продолжается.
                        var n = Interlocked.Increment(ref _exceptionCount);
                        NotifyLog($"NDI receive поток '{_source.Name}': исключение #{n} {ex.GetType().Name}: {ex.Message}");
                        // Skips the pause during shutdown so Dispose's Join is not stretched.
                        if (_running) Thread.Sleep(100);
                    }
                }
            }
            finally
            {
                // The receive thread owns native teardown; destroying here cannot race a capture
                // in progress on this thread.
                _running = false;
                ReleaseResources();
            }
        }

        private void OnSdkError(string reason)
        {
            ResetAudioSource();
            var count = Interlocked.Increment(ref _sdkErrors);
            // Throttles the log: errors 1, 300, 600 and so on are written, and the rest are only
            // counted.
            if (count == 1 || count % 300 == 0)
                NotifyLog($"NDI receive error от '{_source.Name}' (#{count}): {reason}; SDK реконнектится.");
        }

        private void NotifyLog(string message)
        {
            // Runs the caller's log callback; any exception it throws is swallowed.
            try { _log?.Invoke(message); }
            catch (Exception) { /* логгер не должен обрушивать receive-поток */ }
        }

        private unsafe bool CopyFrame(ref NDIlib.video_frame_v2_t video)
        {
            int w = video.xres, h = video.yres, srcStride = video.line_stride_in_bytes;
            // Empty frames and frames without data are rejected before anything is locked.
            if (w <= 0 || h <= 0 || video.p_data == IntPtr.Zero) return false;
            NdiVideoFrameFormat outputFormat;
            long bytesPerPixel;
            switch (video.FourCC)
            {
                case NDIlib.FourCC_type_e.FourCC_type_BGRA:
                case NDIlib.FourCC_type_e.FourCC_type_BGRX:
                    outputFormat = NdiVideoFrameFormat.Bgra;
                    // Despite its name, bytesPerPixel holds the row width in bytes: 1920 × 4 =
                    // 7680.
                    bytesPerPixel = checked((long)w * 4);
                    break;
                // UYVY packs two pixels into four bytes, so odd widths are rejected; 1920 × 2 =
                // 3840.
                case NDIlib.FourCC_type_e.FourCC_type_UYVY when (w & 1) == 0:
                    outputFormat = NdiVideoFrameFormat.Uyvy;
                    bytesPerPixel = checked((long)w * 2);
                    break;
                default:
                    return false;
            }
            // Row and total size must fit in int, and the source stride must cover one row.
            // Example: 7680 × 1080 = 8,294,400 passes.
            if (bytesPerPixel > int.MaxValue || h > int.MaxValue / bytesPerPixel || srcStride < bytesPerPixel)
                return false;
            // Буфер SDK действителен до FreeVideo: строки копируются целиком; BGRA умножается
            // на альфу (C = round(C * A / 255)), у BGRX альфа становится 255.
            lock (_gate)
            {
                // After Dispose or teardown has begun, the slots may be freed, so no copy is made.
                if (Volatile.Read(ref _disposeStarted) != 0
                    || Volatile.Read(ref _resourcesReleased) != 0)
                    return false;
                int rowBytes = checked((int)bytesPerPixel);
                int need = checked(rowBytes * h);
                // Writes go only to the back slot. Because a reader holds _gate for the whole
                // lease, this lock also waits until any lease ends.
                int i = _backIndex;
                // Reallocates only when the slot must grow; a reallocation changes the slot's
                // generation.
                EnsureBuffer(i, need);
                var src = (byte*)video.p_data;
                var dst = (byte*)_buffers[i];
                bool convertBgraAlpha = video.FourCC == NDIlib.FourCC_type_e.FourCC_type_BGRA;
                bool sourceIsBgrx = video.FourCC == NDIlib.FourCC_type_e.FourCC_type_BGRX;
                for (int y = 0; y < h; y++)
                {
                    byte* srcRow = src + (long)y * srcStride;
                    byte* dstRow = dst + (long)y * rowBytes;
                    // UYVY rows are copied as is; source stride padding is dropped, so the
                    // destination stride equals rowBytes.
                    if (!convertBgraAlpha && !sourceIsBgrx)
                    {
                        Buffer.MemoryCopy(srcRow, dstRow, rowBytes, rowBytes);
                        continue;
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int px = x * 4;
                        byte a = sourceIsBgrx ? (byte)255 : srcRow[px + 3];
                        // Rounded premultiply: C=200, A=128 gives (25600+127)/255 = 100. With
                        // BGRX, A=255 leaves every channel unchanged.
                        dstRow[px] = (byte)((srcRow[px] * a + 127) / 255);
                        dstRow[px + 1] = (byte)((srcRow[px + 1] * a + 127) / 255);
                        dstRow[px + 2] = (byte)((srcRow[px + 2] * a + 127) / 255);
                        dstRow[px + 3] = a;
                    }
                }
                // Size, stride, format and timing are stored per slot, so a lease reads the values
                // of the frame it holds.
                _width[i] = w; _height[i] = h; _stride[i] = rowBytes; _format[i] = outputFormat;
                _timing[i] = new NdiVideoFrameTiming(
                    video.timecode,
                    video.timestamp,
                    video.frame_rate_N,
                    video.frame_rate_D);
                // Publishes the slot, then stamps it with the next shared epoch; the next frame
                // goes to the other slot.
                _frontIndex = i;
                Volatile.Write(ref _frameVersion, Interlocked.Increment(ref s_publishedFrameEpoch));
                _backIndex = i ^ 1;
            }
            Interlocked.Increment(ref _publishedVideoFrames);
            // Runs on the receive thread after _gate is released, so a handler can acquire the new
            // frame without waiting on this copy.
            _onFrame?.Invoke();
            return true;
        }

        private void EnsureBuffer(int idx, int bytes)
        {
            // Grow-only: a smaller frame reuses the larger allocation.
            if (_bufBytes[idx] >= bytes) return;
            if (_buffers[idx] != IntPtr.Zero) Marshal.FreeHGlobal(_buffers[idx]);
            _buffers[idx] = Marshal.AllocHGlobal(bytes);
            _bufBytes[idx] = bytes;
            _bufferGeneration[idx] = NextNonZero(ref _nextBufferGeneration);
        }

        private unsafe void CaptureAudio(ref NDIlib.audio_frame_v2_t a)
        {
            int srcRate = a.sample_rate, ch = a.no_channels, n = a.no_samples;
            // Invalid frames return without touching the ring or the loss generation.
            if (srcRate <= 0 || ch <= 0 || n <= 0 || a.p_data == IntPtr.Zero) return;
            // channel_stride_in_bytes — шаг между плоскостями каналов; если он не задан,
            // плоскости идут подряд по no_samples.
            int stride = a.channel_stride_in_bytes > 0 ? a.channel_stride_in_bytes / 4 : n;
            // Clamped to at least n so the left and right planes cannot overlap.
            if (stride < n) stride = n;
            // Frames whose planes exceed 8,000,000 floats in total are skipped silently.
            if ((long)stride * ch > 8_000_000L) return;
            float* pL = (float*)a.p_data;
            // Mono is duplicated into both sides; for more than two channels, only the first two
            // planes are read.
            float* pR = ch >= 2 ? pL + stride : pL;
            if (_dmL.Length < n) { _dmL = new float[n]; _dmR = new float[n]; }

            // Копия плоскостей L/R в собственные массивы для ресемплинга.
            for (int i = 0; i < n; i++) { _dmL[i] = pL[i]; _dmR[i] = pR[i]; }
            // Set on the first valid audio frame; no code in the class sets it back to false.
            _audioActive = true;

            int size = _audioRing.Length, w = Volatile.Read(ref _audioWritePos);
            // Free floats, with one kept empty. Read 0 and write 0 give 95999; read 10 and write 9
            // give 0.
            int r = (Volatile.Read(ref _audioReadPos) - w - 1 + size) % size;
            if (srcRate == AudioTargetRate)
            {
                // Места не хватает — кадр отбрасывается целиком.
                if (n * 2L > r)
                {
                    OnAudioOverrun();
                    return;
                }
                for (int i = 0; i < n; i++)
                {
                    _audioRing[w] = _dmL[i]; w = (w + 1) % size;
                    _audioRing[w] = _dmR[i]; w = (w + 1) % size;
                }
                // Unresampled input leaves no fractional phase to carry.
                _rsPrevL = _dmL[n - 1]; _rsPrevR = _dmR[n - 1];
                _rsPos = 0;
            }
            else
            {
                // 44100 Hz gives step 0.91875. A 441-sample frame starting at phase 0 yields about
                // 480 output frames.
                double step = srcRate / (double)AudioTargetRate;
                double pos = _rsPos;
                // Сначала считается число выходных сэмплов; если они не помещаются,
                // кадр отбрасывается целиком.
                int outCount = 0; double scan = pos;
                while (scan < n) { outCount++; scan += step; }
                // r / 2 is the number of stereo frames that fit.
                if (outCount > r / 2)
                {
                    OnAudioOverrun();
                    return;
                }
                // Indices past the end repeat the frame's last sample; a negative index would use
                // the previous frame's last sample.
                float SampL(int idx) => idx < 0 ? _rsPrevL : (idx < n ? _dmL[idx] : _dmL[n - 1]);
                float SampR(int idx) => idx < 0 ? _rsPrevR : (idx < n ? _dmR[idx] : _dmR[n - 1]);
                while (pos < n)
                {
                    // Linear interpolation between floor(pos) and the sample after it, weighted by
                    // the fractional part.
                    int i = (int)Math.Floor(pos);
                    float frac = (float)(pos - i);
                    _audioRing[w] = Lerp(SampL(i), SampL(i + 1), frac); w = (w + 1) % size;
                    _audioRing[w] = Lerp(SampR(i), SampR(i + 1), frac); w = (w + 1) % size;
                    r -= 2;
                    pos += step;
                }
                // Keeps the leftover phase, so the next frame continues the sample grid without a
                // jump.
                _rsPos = pos - n;
                _rsPrevL = _dmL[n - 1]; _rsPrevR = _dmR[n - 1];
            }
            // Published once per frame with release semantics, after all samples are written, so
            // the reader never sees the position ahead of the data.
            Volatile.Write(ref _audioWritePos, w);

            float Lerp(float x, float y, float f) => x + (y - x) * f;
        }

        private void OnAudioOverrun()
        {
            // Фаза и история ресемплера отброшенного кадра не переносятся в следующий.
            _rsPos = 0;
            _rsPrevL = 0f;
            _rsPrevR = 0f;
            // Bumping the loss generation makes the reader flush the whole ring, not just skip
            // this frame.
            Interlocked.Increment(ref _audioLossGeneration);
            var n = Interlocked.Increment(ref _audioOverrunCount);
            // Same throttling as OnSdkError: overruns 1, 300, 600 and so on are logged.
            if (n == 1 || n % 300 == 0)
                NotifyLog($"NDI audio ring overrun (#{n}) — mixer не успевает читать, кадр дропнут.");
        }

        private void ResetAudioSource()
        {
            // Same reset as an overrun, without counting or logging.
            _rsPos = 0; _rsPrevL = 0f; _rsPrevR = 0f;
            Interlocked.Increment(ref _audioLossGeneration);
        }

        /// <summary>
        /// Если с прошлого вызова был разрыв аудио (переполнение, смена источника, ошибка SDK),
        /// отбрасывает непрочитанное содержимое ring и возвращает true.
        /// </summary>
        public bool TryConsumeAudioDiscontinuity()
        {
            long loss = Volatile.Read(ref _audioLossGeneration);
            // Only the consumer thread reads or writes _observedAudioLossGeneration.
            if (loss == _observedAudioLossGeneration)
                return false;
            _observedAudioLossGeneration = loss;
            // Drops everything unread by moving the read position to the write position.
            Volatile.Write(ref _audioReadPos, Volatile.Read(ref _audioWritePos));
            return true;
        }

        public int TryReadAudio(Span<float> buffer, out bool discontinuity)
        {
            // A discontinuity returns 0 floats with the flag set; the caller reads again to get
            // fresh audio.
            discontinuity = TryConsumeAudioDiscontinuity();
            if (discontinuity)
                return 0;
            // Snapshot taken before copying; it is checked again after the copy.
            var observedEpoch = Volatile.Read(ref _audioLossGeneration);

            // SPSC: recv-поток сдвигает только _audioWritePos (Release после каждого кадра),
            // единственный потребитель (миксер) — только _audioReadPos. Снимок под Volatile.Read
            // упорядочен с Write производителя как пара (границы ring + данные в массиве).
            int size = _audioRing.Length;
            int r = Volatile.Read(ref _audioReadPos);
            int w = Volatile.Read(ref _audioWritePos);
            // Readable floats, wrapping around the end and capped by the caller's buffer.
            int avail = Math.Min(w >= r ? w - r : size - r + w, buffer.Length);
            // A buffer of length 5 receives 4 floats, which keeps L/R pairs aligned.
            avail -= avail % AudioTargetChannels; // только целые кадры
            if (avail == 0) return 0;

            // Wrapped reads copy in two parts: with r=95990 and avail=20, 10 floats come from the
            // end and 10 from the start.
            int first = Math.Min(avail, size - r);
            _audioRing.AsSpan(r, first).CopyTo(buffer);
            if (avail > first)
                _audioRing.AsSpan(0, avail - first).CopyTo(buffer.Slice(first));
            // A loss during the copy makes the copied floats worthless: 0 is returned and the ring
            // is flushed.
            if (observedEpoch != Volatile.Read(ref _audioLossGeneration))
            {
                discontinuity = TryConsumeAudioDiscontinuity();
                return 0;
            }
            // Moved only after copying, which frees space for the producer.
            Volatile.Write(ref _audioReadPos, (r + avail) % size);
            return avail;
        }

        internal NdiReceiverDiagnostics Diagnostics
        {
            get
            {
                var connected = false;
                var connectionCount = 0;
                NDIlib.recv_performance_t totalPerformance = default, droppedPerformance = default;
                NDIlib.recv_queue_t queue = default;
                string? backendDiagnosticFailure = null;
                // Locking stops ReleaseResources from destroying _recv meanwhile; it also waits
                // for another thread's lease, while the lease holder can enter because Monitor is
                // reentrant.
                lock (_gate)
                {
                    connected = _recv != IntPtr.Zero;
                    if (connected)
                    {
                        try
                        {
                            connectionCount = _backend.GetConnectionCount(_recv);
                            _backend.GetPerformance(_recv, ref totalPerformance, ref droppedPerformance);
                            _backend.GetQueue(_recv, ref queue);
                        }
                        catch (Exception ex)
                        {
                            // -1 marks that the backend query failed, as distinct from zero
                            // connections.
                            connectionCount = -1;
                            backendDiagnosticFailure =
                                $"NDI diagnostics '{_source.Name}': {ex.GetType().Name}: {ex.Message}";
                        }
                    }
                }
                // Ошибка бэкенда логируется вне _gate.
                if (backendDiagnosticFailure != null)
                    NotifyLog(backendDiagnosticFailure);
                // Each counter is read on its own, so the values are not one consistent snapshot.
                return new(connected,
                    connectionCount,
                    Interlocked.Read(ref _captureCalls),
                    Interlocked.Read(ref _noFramePolls),
                    Interlocked.Read(ref _videoFrames),
                    Interlocked.Read(ref _rejectedVideoFrames),
                    Interlocked.Read(ref _publishedVideoFrames),
                    Interlocked.Read(ref _freedVideoFrames),
                    Interlocked.Read(ref _audioFrames),
                    Interlocked.Read(ref _freedAudioFrames),
                    Interlocked.Read(ref _audioOverrunCount),
                    Interlocked.Read(ref _metadataFrames),
                    Interlocked.Read(ref _freedMetadataFrames),
                    Interlocked.Read(ref _statusChanges),
                    Interlocked.Read(ref _sourceChanges),
                    Interlocked.Read(ref _sdkErrors),
                    Interlocked.Read(ref _exceptionCount),
                    _thread?.IsAlive == true,
                    totalPerformance.video_frames,
                    droppedPerformance.video_frames,
                    queue.video_frames);
            }
        }

        /// <summary>
        /// Берёт последний опубликованный кадр. Пока <see cref="NdiVideoFrameLease"/> активен,
        /// удерживается _gate, и receive-поток не может перезаписать буферы.
        /// </summary>
        public bool TryAcquireLatestVideo(out NdiVideoFrameLease lease)
        {
            // On success this returns with _gate still held by the calling thread.
            if (!TryEnterLatestVideoRead(
                out var data,
                out var width,
                out var height,
                out var stride,
                out var format,
                out var frameVersion,
                out var slot,
                out var slotGeneration,
                out var token))
            {
                lease = default;
                return false;
            }

            lease = new NdiVideoFrameLease(
                this, data, width, height, stride, format,
                frameVersion, slot, slotGeneration, token, _timing[slot]);
            return true;
        }

        internal bool TryEnterLatestVideoRead(
            out nint data,
            out int width,
            out int height,
            out int stride,
            out NdiVideoFrameFormat format,
            out long frameVersion,
            out int bufferSlot,
            out long bufferGeneration,
            out long leaseToken)
        {
            // Entered before the try; the finally releases the lock only when no lease was
            // created.
            Monitor.Enter(_gate);
            var entered = false;
            try
            {
                // Only one lease at a time: an active token refuses even the reentrant owner
                // thread, and other threads block on Enter.
                if (Volatile.Read(ref _disposeStarted) != 0
                    || Volatile.Read(ref _resourcesReleased) != 0
                    || _activeReadLeaseToken != 0)
                {
                    data = IntPtr.Zero; width = height = stride = 0; format = NdiVideoFrameFormat.Bgra;
                    frameVersion = 0; bufferSlot = -1; bufferGeneration = 0; leaseToken = 0;
                    return false;
                }
                var i = _frontIndex;
                if (i < 0 || _buffers[i] == IntPtr.Zero)
                {
                    data = IntPtr.Zero; width = height = stride = 0; format = NdiVideoFrameFormat.Bgra;
                    frameVersion = 0; bufferSlot = -1; bufferGeneration = 0; leaseToken = 0;
                    return false;
                }
                data = _buffers[i];
                width = _width[i];
                height = _height[i];
                stride = _stride[i];
                format = _format[i];
                frameVersion = Volatile.Read(ref _frameVersion);
                bufferSlot = i;
                bufferGeneration = _bufferGeneration[i];
                leaseToken = NextNonZero(ref _nextReadLeaseToken);
                // A slot with zero size yields no lease, and the lock is released.
                entered = width > 0 && height > 0;
                if (entered)
                {
                    _activeReadLeaseToken = leaseToken;
                    _activeReadLeaseSlot = bufferSlot;
                    _activeReadLeaseBufferGeneration = bufferGeneration;
                }
                return entered;
            }
            finally
            {
                if (!entered) Monitor.Exit(_gate);
            }
        }

        internal void ExitLatestVideoRead(long leaseToken, int bufferSlot, long bufferGeneration)
        {
            // The lock is thread-bound, so the lease must end on the thread that took it; calls
            // from other threads are ignored.
            if (!Monitor.IsEntered(_gate))
                return;
            // Stale or repeated exits carry values that no longer match and are ignored, so the
            // lock is never released twice.
            if (_activeReadLeaseToken != leaseToken
                || _activeReadLeaseSlot != bufferSlot
                || _activeReadLeaseBufferGeneration != bufferGeneration)
                return;

            _activeReadLeaseToken = 0;
            _activeReadLeaseSlot = -1;
            _activeReadLeaseBufferGeneration = 0;
            Monitor.Exit(_gate);
        }

        /// <summary>
        /// Skips zero on wrap, because zero means "none"; it is not atomic, and every caller holds
        /// _gate.
        /// </summary>
        private static long NextNonZero(ref long value)
        {
            var next = value + 1L;
            if (next == 0L) next = 1L;
            value = next;
            return next;
        }

        /// <summary>
        /// Calls compile only when the DEBUG_VERBOSE symbol is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_VERBOSE")]
        private static void WriteVerbose(string message)
        {
        }

        /// <summary>
        /// Останавливает приём. Native teardown выполняет receive-поток в своём finally;
        /// вызывающий ждёт его не дольше 2,5 с.
        /// </summary>
        public void Dispose()
        {
            // A repeated call does not start another teardown; off the receive thread it waits for
            // the first one.
            if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
            {
                // Повторный вызов не запускает второй teardown, но ждёт завершения первого.
                if (!ReferenceEquals(Thread.CurrentThread, _thread))
                    WaitForTerminalRelease();
                return;
            }

            // The loop sees this within one capture timeout.
            _running = false;
            var thread = _thread;
            if (thread is null)
            {
                ReleaseResources();
                return;
            }
            // Called from the receive thread itself, for example inside a callback: joining would
            // wait on itself, so the loop's finally releases instead.
            if (ReferenceEquals(Thread.CurrentThread, thread))
                return;

            // After a timeout the thread still releases resources when it finally exits.
            if (!thread.Join(2500))
                NotifyLog(
                    $"NDI receive поток '{_source.Name}' не вышел за 2,5с; " +
                    "native instance и буферы остаются у worker до его finally.");
        }

        private void WaitForTerminalRelease()
        {
            if (_resourceReleaseCompleted.Task.IsCompleted)
                return;
            // ReleaseResources completes the task; this waits at most 2.5 s.
            if (!_resourceReleaseCompleted.Task.Wait(TimeSpan.FromMilliseconds(2500)))
                NotifyLog(
                    $"NDI receiver '{_source.Name}' не завершил terminal drain за 2,5с; " +
                    "native instance и буферы остаются у owner до освобождения активного lease.");
        }

        private void ReleaseResources()
        {
            // Only the first caller proceeds; later calls return at once.
            if (Interlocked.Exchange(ref _resourcesReleased, 1) != 0)
                return;

            string? failure = null;
            try
            {
                // Waits for any active video lease to end before destroying and freeing.
                lock (_gate)
                {
                    if (_recv != IntPtr.Zero)
                    {
                        try
                        {
                            _backend.Destroy(_recv);
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref _exceptionCount);
                            failure = $"NDI receiver destroy '{_source.Name}': {ex.GetType().Name}: {ex.Message}";
                        }
                        finally
                        {
                            // Cleared even if Destroy throws, so the handle is never destroyed
                            // twice.
                            _recv = IntPtr.Zero;
                        }
                    }

                    for (int i = 0; i < _buffers.Length; i++)
                    {
                        if (_buffers[i] == IntPtr.Zero) continue;
                        Marshal.FreeHGlobal(_buffers[i]);
                        _buffers[i] = IntPtr.Zero;
                        _bufBytes[i] = 0;
                        _bufferGeneration[i] = 0;
                    }
                    // Makes any later TryEnterLatestVideoRead fail.
                    _frontIndex = -1;
                }
            }
            finally
            {
                // Set in finally so waiters wake even after a failure; the log is written outside
                // _gate.
                _resourceReleaseCompleted.TrySetResult(true);
                if (failure is not null) NotifyLog(failure);
            }
        }

    }
}
