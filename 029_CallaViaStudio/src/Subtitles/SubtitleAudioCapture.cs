using System.Buffers;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Components.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Subtitles;

namespace CallaVia.Studio.Subtitles;

/// <summary>
/// <para>Соединяет audio capture (<see cref="IAudioConsumer"/>) с VAD segmenter'ом
/// и backend transcriber'ом.</para>
/// <para>Поток: poll native P48/F32 stereo packets → downmix mono →
/// decimate 48→16 kHz → Silero VAD → VadSegmenter.Push → utterance →
/// ITranscriber.TranscribeUtteranceAsync → segment. Нативный streaming transcriber
/// получает чанки напрямую, без VAD.</para>
/// <para>Это отдельный audio-consumer: запись/монитор получают свои видимые срезы.</para>
/// </summary>
public sealed class SubtitleAudioCapture : IDisposable
{
    private const int SourceSampleRate = 48000;
    private const int SourceChannels = 2;
    private const int TargetSampleRate = 16000;  // требование Silero VAD
    private const int Decimation = 3;            // integer-кратный 48→16 kHz

    private readonly IAudioSourceRegistry _registry;
    private readonly IStreamingTranscriber _transcriber;
    private readonly SileroVadDetector? _vadDetector;
    private readonly VadSegmenter? _segmenter;

    private volatile IAudioSourceLease? _lease;
    private volatile IAudioConsumer? _consumer;
    private readonly System.Threading.Lock _lifecycleLock = new();
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private volatile bool _running;
    private bool _stopping;
    private long? _audioGeneration;
    private bool _awaitingAudioDiscontinuityFence;
    private long _audioDiscontinuityCount;
    private Exception? _terminalFailure;
    private long _lastLevelEmitMs;
    internal const int MaxConsecutiveTranscribeFailures = 3;
    private int _consecutiveTranscribeFailures;
    private int _fatalRaised;   // CAS-эмиссия FatalErrorOccurred ≤1 на сессию capture

    public event Action<SubtitleSegment>? SegmentEmitted;
    public event Action<string>? PartialTextEmitted;
    public event Action<string>? FatalErrorOccurred;
    public event Action<float>? AudioLevelChanged;

    /// <param name="registry">Canonical source-audio owner that owns and refcounts the capture devices.</param>
    /// <param name="transcriber">Движок распознавания (Vosk/Parakeet/Qwen).</param>
    /// <param name="vadTuning">Пороги Silero VAD; default = <see cref="VadTuning.Default"/>.</param>
    /// <exception cref="InvalidOperationException"/>
    /// <exception cref="OperationCanceledException"/>
    public static async Task<SubtitleAudioCapture> CreateAsync(
        IAudioSourceRegistry registry,
        IStreamingTranscriber transcriber,
        VadTuning? vadTuning = null,
        CancellationToken cancellationToken = default)
    {
        if (registry is null) throw new ArgumentNullException(nameof(registry));
        if (transcriber is null) throw new ArgumentNullException(nameof(transcriber));

        // Native streaming transcribers own endpointing. Do not instantiate
        // Silero or any role-specific VAD on the shared source-audio path.
        if (transcriber.Mode == TranscriberStreamingMode.Native)
        {
            // No VAD detector or segmenter is created here, so _segmenter being null selects the
            // streaming path everywhere else.
            return new SubtitleAudioCapture(registry, transcriber, null, null);
        }

        var store = new SileroVadModelStore();
        cancellationToken.ThrowIfCancellationRequested();
        // Missing model files fail creation at once rather than at Start.
        if (!store.IsDownloaded)
        {
            throw new InvalidOperationException(
                "Установите Silero VAD в Настройки → Зависимости → Субтитры.");
        }
        var detector = new SileroVadDetector(await Task.FromResult(store.ModelPath).ConfigureAwait(false));
        var tuning = vadTuning ?? VadTuning.Default;
        var segmenter = new VadSegmenter(detector)
        {
            SpeechThreshold = tuning.SpeechThreshold,
            MinSilenceDurationMs = tuning.MinSilenceMs,
            MinSpeechDurationMs = tuning.MinSpeechMs,
            SpeechPadMs = tuning.SpeechPadMs,
        };
        return new SubtitleAudioCapture(registry, transcriber, detector, segmenter);
    }

    private SubtitleAudioCapture(
        IAudioSourceRegistry registry,
        IStreamingTranscriber transcriber,
        SileroVadDetector? vadDetector,
        VadSegmenter? segmenter)
    {
        _registry = registry;
        _transcriber = transcriber;
        _vadDetector = vadDetector;
        _segmenter = segmenter;

        // Для Vosk: промежуточный partial-текст, отдельно от финальных сегментов.
        if (transcriber is VoskStreamingTranscriber vosk)
        {
            // The handler is never removed, so this transcriber instance keeps a reference to the
            // capture.
            vosk.PartialTextChanged += OnPartialFromTranscriber;
        }
    }

    /// <summary>Partial от transcriber-а (фоновый thread Vosk) пробрасывается наружу.</summary>
    private void OnPartialFromTranscriber(string text)
    {
        try
        {
            // Raised on the transcriber's thread, not the poll loop.
            PartialTextEmitted?.Invoke(text);
        }
        catch (Exception)
        {
            // Consumer handler не должен ронять Vosk callback thread.
        }
    }

    public bool IsRunning => _running;

    /// <summary>Recoveries of capture clock discontinuities.</summary>
    public long AudioDiscontinuityCount => Interlocked.Read(ref _audioDiscontinuityCount);

    /// <summary>
    /// Запускает ASR-захват для endpoint-а: берёт lease у registry и подключает
    /// consumer. Повторный старт в тот же Stop-цикл no-op.
    /// </summary>
    public void Start(string endpointId)
    {
        if (string.IsNullOrWhiteSpace(endpointId))
        {
            throw new ArgumentException("endpointId required", nameof(endpointId));
        }

        using (_lifecycleLock.EnterScope())
        {
            if (_running)
            {
                return;
            }
            // A stop still draining and flushing owns the segmenter, the transcriber and the
            // stored failure until it returns.
            if (_stopping)
            {
                throw new InvalidOperationException("Subtitle capture is still stopping.");
            }

            _segmenter?.Reset();
            IAudioSourceLease? lease = null;
            IAudioConsumer? consumer = null;
            CancellationTokenSource? cts = null;
            try
            {
                lease = _registry.Acquire(
                    new AudioEndpointIdentity(endpointId, AudioEndpointCaptureKind.Input), 1d);
                consumer = lease.Session.Connect("Subtitle-ASR", 1d);
                cts = new CancellationTokenSource();
                // Generation tracking, the fence flag, the discontinuity counter and the stored
                // failure are cleared per start, so a restart never compares packets against the
                // previous session's generation.
                _audioGeneration = null;
                _awaitingAudioDiscontinuityFence = false;
                Interlocked.Exchange(ref _audioDiscontinuityCount, 0L);
                _terminalFailure = null;
                Interlocked.Exchange(ref _consecutiveTranscribeFailures, 0);
                Interlocked.Exchange(ref _fatalRaised, 0);
                // The loop task is started before the fields are published, but the lock is still
                // held, so StopAsync cannot see a half-started state; if anything above throws,
                // the catch disposes the consumer, the lease and the token source in that order.
                var loopTask = Task.Run(() => PollLoopAsync(consumer, cts.Token));
                _lease = lease;
                _consumer = consumer;
                _loopCts = cts;
                _loopTask = loopTask;
                _running = true;
            }
            catch
            {
                try
                {
                    consumer?.Dispose();
                }
                finally
                {
                    try
                    {
                        lease?.Dispose();
                    }
                    finally
                    {
                        cts?.Dispose();
                    }
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Останавливает poll-loop, дочитывает хвост, flush-ит segmenter (или
    /// финализирует нативный transcriber) и отключает ASR consumer.
    /// </summary>
    /// <exception cref="Exception">Ошибка захвата, распознавания или отключения.</exception>
    public async Task StopAsync()
    {
        Task? loopTask;
        CancellationTokenSource? cts;
        IAudioConsumer? consumer;
        IAudioSourceLease? lease;
        using (_lifecycleLock.EnterScope())
        {
            if (!_running)
            {
                return;
            }
            // Cleared under the lock before awaiting, so a second Stop returns at once; Start is
            // refused until this stop has finished with the shared state.
            _running = false;
            _stopping = true;

            loopTask = _loopTask;
            cts = _loopCts;
            consumer = _consumer;
            lease = _lease;

            _loopTask = null;
            _loopCts = null;
            _consumer = null;
            _lease = null;
        }

        cts?.Cancel();
        if (loopTask is not null)
        {
            try { await loopTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        // Read only after the loop task has finished, since the loop writes it in its catch block;
        // a failed loop skips the tail drain but still flushes and disposes.
        Exception? failure = _terminalFailure;

        try
        {
            // Draining happens after the loop has stopped, so the consumer is never read from two
            // places at once.
            if (failure is null && consumer is not null)
            {
                await DrainBufferedTailAsync(consumer).ConfigureAwait(false);
            }

            if (_segmenter is not null)
            {
                var tail = _segmenter.Flush();
                if (tail.HasValue)
                {
                    await ProcessUtteranceAsync(tail.Value, CancellationToken.None).ConfigureAwait(false);
                }
            }
            else
            {
                var segments = await _transcriber.FinalizeAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                foreach (var segment in segments)
                {
                    EmitSegmentSafe(segment);
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("SubtitleASR", $"final drain/flush failed: {ex}");
            RaiseFatal("Не удалось завершить распознавание: " + ex.Message);
            failure ??= ex;
        }
        finally
        {
            // Each dispose is attempted even if an earlier step threw; the first error, including
            // the loop's own failure, is the one rethrown.
            try { (consumer as IDisposable)?.Dispose(); }
            catch (Exception ex) { failure ??= ex; }
            try { (lease as IDisposable)?.Dispose(); }
            catch (Exception ex) { failure ??= ex; }
            cts?.Dispose();
            using (_lifecycleLock.EnterScope()) _stopping = false;
        }

        if (failure is not null)
        {
            throw failure;
        }
    }

    public void Dispose()
    {
        try
        {
            StopAsync().GetAwaiter().GetResult();
        }
        finally
        {
            // The detector is disposed even if Stop rethrows a stored failure.
            _vadDetector?.Dispose();
        }
    }

    private async Task PollLoopAsync(IAudioConsumer consumer, CancellationToken ct)
    {
        // Буферы: до 4800 stereo-кадров 48 кГц за чтение; 48→16 kHz дает
        // ≤ 1600 mono samples.
        var stereoBuf = ArrayPool<float>.Shared.Rent(9600);
        var targetBuf = ArrayPool<float>.Shared.Rent(1600);
        var timingBuf = ArrayPool<AudioPacketTiming>.Shared.Rent(64);
        long tickCount = 0;
        long totalPushedMonoSamples = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(50, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // Checked both before and after ReadSamples, because the consumer may report a gap
                // at either moment; after a reset the read is skipped and the next tick starts
                // clean.
                if (await TryRecoverConsumerReadDiscontinuityAsync(consumer, ct).ConfigureAwait(false)) continue;
                var result = consumer.ReadSamples(
                    stereoBuf.AsSpan(0, 9600),
                    timingBuf.AsSpan(0, 64),
                    SourceSampleRate,
                    SourceChannels);
                if (await TryRecoverConsumerReadDiscontinuityAsync(consumer, ct).ConfigureAwait(false)) continue;
                if (TryObservePacketTiming(timingBuf.AsSpan(0, result.PacketCount),
                    result.InterleavedSampleCount / SourceChannels,
                    out int firstValidFrameOffset,
                    out AudioPacketTiming discontinuity))
                {
                    await RecoverAudioDiscontinuityAsync(
                        discontinuity.Generation,
                        discontinuity.Flags,
                        discontinuity.FallbackReason,
                        fencePending: false,
                        ct).ConfigureAwait(false);
                }
                // Frame offset to interleaved index: a packet starting at frame 100 skips 200
                // floats, and only the remaining suffix is downmixed.
                int validStereo = checked(firstValidFrameOffset * SourceChannels);
                int validSamples = result.InterleavedSampleCount - validStereo;
                if (validSamples <= 0) continue;

                // Clamped to the 9600-float span that was passed to ReadSamples, since the rented
                // array may be larger.
                int stereoLen = validSamples > 9600 ? 9600 : validSamples;
                int producedTarget = DownmixAndDecimate(
                    stereoBuf.AsSpan(validStereo, stereoLen),
                    targetBuf.AsSpan());
                if (producedTarget > 0)
                {
                    if (_segmenter is not null)
                    {
                        // VAD + utterance pipeline (Whisper).
                        var utterances = _segmenter.Push(
                            targetBuf.AsSpan(0, producedTarget));
                        if (utterances.Count > 0)
                        {
                            foreach (var u in utterances)
                            {
                                await ProcessUtteranceAsync(u, ct).ConfigureAwait(false);
                            }
                        }
                    }
                    else
                    {
                        // Нативный streaming transcriber (Vosk): в Segmenter-е
                        // не нуждается (у Vosk свой EOU-детектор).
                        await ProcessStreamingChunkAsync(
                            targetBuf.AsMemory(0, producedTarget),
                            ct).ConfigureAwait(false);
                    }
                    totalPushedMonoSamples += producedTarget;
                }

                tickCount++;

                // Live audio-level для UI meter-а. dB = 20·log10(RMS), тишина = -120.
                long nowMsForEmit = Environment.TickCount64;
                // The level is sent at most every 250 ms; on a tick with no output the RMS is 0,
                // which reports the -120 dB floor.
                if (nowMsForEmit - _lastLevelEmitMs >= 250)
                {
                    _lastLevelEmitMs = nowMsForEmit;
                    float rmsNow = ComputeRms(targetBuf.AsSpan(0, producedTarget));
                    // For example, an RMS of 0.1 gives 20·log10(0.1) = -20 dB.
                    float dbNow = rmsNow > 0f ? 20f * (float)Math.Log10(rmsNow) : -120f;
                    try { AudioLevelChanged?.Invoke(dbNow); }
                    catch (Exception) { /* UI handler не должен ронять poll loop */ }
                }

                // Периодический замер уровня захвата.
                if (tickCount == 1 || tickCount % 200 == 0)
                {
                    float rmsMs = ComputeRms(targetBuf.AsSpan(0, producedTarget));
                    _ = rmsMs > 0f ? Math.Log10(rmsMs) : 0f;
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("SubtitleASR", $"poll-loop упал: {ex}");
            RaiseFatal("Subtitle capture упал: " + ex.Message);
            // StopAsync пробросит сохранённую ошибку.
            _terminalFailure = ex;
        }
        finally
        {
            ArrayPool<float>.Shared.Return(stereoBuf);
            ArrayPool<float>.Shared.Return(targetBuf);
            ArrayPool<AudioPacketTiming>.Shared.Return(timingBuf);
        }
    }

    /// <summary>
    /// Дочитывает хвост native audio ring после остановки poll-loop'а:
    /// не более 10 чтений, до первого пустого чтения.
    /// </summary>
    private async Task DrainBufferedTailAsync(IAudioConsumer consumer)
    {
        var stereoBuf = ArrayPool<float>.Shared.Rent(9600);
        var targetBuf = ArrayPool<float>.Shared.Rent(1600);
        var timingBuf = ArrayPool<AudioPacketTiming>.Shared.Rent(64);
        try
        {
            // At most 10 reads of up to 4800 frames (about one second of 48 kHz audio) keep Stop
            // bounded even if the source keeps producing.
            for (int iter = 0; iter < 10; iter++)
            {
                if (await TryRecoverConsumerReadDiscontinuityAsync(consumer, CancellationToken.None).ConfigureAwait(false)) continue;
                var result = consumer.ReadSamples(
                    stereoBuf.AsSpan(0, 9600),
                    timingBuf.AsSpan(0, 64),
                    SourceSampleRate,
                    SourceChannels);
                if (await TryRecoverConsumerReadDiscontinuityAsync(consumer, CancellationToken.None).ConfigureAwait(false)) continue;
                // Unlike the poll loop, an empty read ends the drain because nothing more is
                // buffered.
                if (result.InterleavedSampleCount <= 0) break;
                if (TryObservePacketTiming(timingBuf.AsSpan(0, result.PacketCount),
                    result.InterleavedSampleCount / SourceChannels,
                    out int firstValidFrameOffset,
                    out AudioPacketTiming discontinuity))
                {
                    await RecoverAudioDiscontinuityAsync(
                        discontinuity.Generation,
                        discontinuity.Flags,
                        discontinuity.FallbackReason,
                        fencePending: false,
                        CancellationToken.None).ConfigureAwait(false);
                }
                int validStereo = checked(firstValidFrameOffset * SourceChannels);
                int validSamples = result.InterleavedSampleCount - validStereo;
                if (validSamples <= 0) continue;

                int produced = DownmixAndDecimate(
                    stereoBuf.AsSpan(validStereo, validSamples),
                    targetBuf.AsSpan(0, 1600));
                if (produced <= 0) continue;

                if (_segmenter is not null)
                {
                    var utt = _segmenter.Push(targetBuf.AsSpan(0, produced));
                    if (utt.Count > 0)
                    {
                        foreach (var item in utt)
                        {
                            await ProcessUtteranceAsync(item, CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                    }
                }
                else
                {
                    await ProcessStreamingChunkAsync(targetBuf.AsMemory(0, produced),
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            ArrayPool<float>.Shared.Return(stereoBuf);
            ArrayPool<float>.Shared.Return(targetBuf);
            ArrayPool<AudioPacketTiming>.Shared.Return(timingBuf);
        }
    }

    /// <summary>
    /// Detects packet generation changes and discontinuity markers in the native audio wire.
    /// A timing discontinuity never authorizes reading beyond the caller's requested
    /// stereo-frame count: a packet entering the current read is clipped to its valid
    /// frame suffix, and the caller resets streaming ASR/VAD state.
    /// </summary>
    private bool TryObservePacketTiming(
        ReadOnlySpan<AudioPacketTiming> packets,
        int readFrameCount,
        out int firstValidFrameOffset,
        out AudioPacketTiming discontinuity)
    {
        firstValidFrameOffset = 0;
        discontinuity = default;
        var found = false;
        if (packets.IsEmpty)
        {
            // An empty packet read must not clear a pending fence unless frames were read.
            if (readFrameCount > 0)
            {
                _awaitingAudioDiscontinuityFence = false;
            }
            return false;
        }

        for (int i = 0; i < packets.Length; i++)
        {
            AudioPacketTiming timing = packets[i];
            bool hadGeneration = _audioGeneration.HasValue;
            // The first packet of a session only records its generation: with no prior value,
            // genChanged is false, and a flagged first packet is skipped by the hadGeneration
            // check below.
            bool genChanged = _audioGeneration is { } g && timing.Generation != g;
            _audioGeneration = timing.Generation;
            if (!genChanged && !timing.Flags.HasFlag(AudioPacketFlags.Discontinuity)
                && timing.FallbackReason != AudioTimingFallbackReason.CaptureDiscontinuity)
            {
                continue;
            }

            // A fence set by a consumer-reported read gap absorbs the next packet marker, because
            // state was already reset for that gap; resetting again would discard the first phrase
            // after it.
            if (_awaitingAudioDiscontinuityFence)
            {
                _awaitingAudioDiscontinuityFence = false;
                continue;
            }
            if (!hadGeneration)
            {
                continue;
            }

            // The offset is in stereo frames and must fall within this read, otherwise the
            // valid-suffix slice below would point outside the samples actually read.
            if (timing.FirstFrameOffset < 0 || timing.FirstFrameOffset > readFrameCount)
            {
                throw new InvalidOperationException(
                    $"Subtitle audio packet offset {timing.FirstFrameOffset} is outside read frame count {readFrameCount}.");
            }

            // When several packets in one read carry markers, the last one wins, so only audio
            // after the latest break reaches VAD or the transcriber.
            firstValidFrameOffset = timing.FirstFrameOffset;
            discontinuity = timing;
            found = true;
            // Packets are published in stream order. Retain the last contiguous suffix.
        }
        // The fence lasts for one packet read only; if no marker arrived, it is dropped so that a
        // later, unrelated marker still triggers a reset.
        if (_awaitingAudioDiscontinuityFence)
        {
            // A delayed marker must not skip the first valid post-discontinuity phrase.
            _awaitingAudioDiscontinuityFence = false;
        }
        return found;
    }

    /// <summary>
    /// Consumer может сообщить о пропуске при чтении независимо от packet metadata;
    /// тогда состояние VAD/streaming transcriber-а сбрасывается.
    /// </summary>
    private async Task<bool> TryRecoverConsumerReadDiscontinuityAsync(
        IAudioConsumer consumer,
        CancellationToken cancellationToken)
    {
        if (consumer is not IAudioReadDiscontinuitySource source
            || !source.TryConsumeReadDiscontinuity())
        {
            return false;
        }

        await RecoverAudioDiscontinuityAsync(
            _audioGeneration,
            AudioPacketFlags.Discontinuity,
            AudioTimingFallbackReason.None,
            fencePending: true,
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task RecoverAudioDiscontinuityAsync(
        long? generation,
        AudioPacketFlags flags,
        AudioTimingFallbackReason fallbackReason,
        bool fencePending,
        CancellationToken cancellationToken)
    {
        _segmenter?.Reset();
        // Native transcribers keep their own stream state, which must be reset explicitly; without
        // the handler interface the capture cannot continue correctly and fails instead.
        if (_transcriber.Mode is TranscriberStreamingMode.Native)
        {
            if (_transcriber is not IStreamingTranscriberDiscontinuityHandler reset)
            {
                throw new InvalidOperationException(
                    "Native streaming transcriber '" + _transcriber.GetType().Name +
                    "' cannot reset after an audio discontinuity.");
            }
            await reset.ResetAfterAudioDiscontinuityAsync(cancellationToken).ConfigureAwait(false);
        }
        // Only consumer-reported gaps set the fence; packet-marker recoveries pass false, since
        // their marker has already been consumed.
        _awaitingAudioDiscontinuityFence = fencePending;
        long count = Interlocked.Increment(ref _audioDiscontinuityCount);
        // The first three recoveries and then every hundredth are logged, so a persistently broken
        // clock cannot flood the log while the exact count stays in AudioDiscontinuityCount.
        if (count <= 3 || count % 100 == 0)
        {
            DiagnosticsLogger.Warn(nameof(SubtitleAudioCapture),
                $"Recovered subtitle audio discontinuity #{count}: " +
                $"generation={generation?.ToString() ?? "<pending>"}, " +
                $"flags={flags}, fallback={fallbackReason}.");
        }
    }

    private async Task ProcessUtteranceAsync(Utterance utterance, CancellationToken ct)
    {
        try
        {
            var segments = await _transcriber.TranscribeUtteranceAsync(
                utterance.Samples.AsMemory(),
                utterance.StartNs,
                ct).ConfigureAwait(false);
            OnTranscribeSucceeded();
            foreach (var seg in segments)
            {
                EmitSegmentSafe(seg);
            }
        }
        catch (OperationCanceledException)
        {
            // Pipeline stop poll loop. Utterance dropped, transcriber needs no cleanup.
        }
        catch (NotSupportedException)
        {
            throw;
        }
        catch (InvalidOperationException ex) when (IsTranscriberFatal(ex))
        {
            // Повтор бессмыслен: та же ошибка и спам в журнал.
            DiagnosticsLogger.Error("SubtitleASR", $"фатальная ошибка модели: {ex}");
            RaiseFatal("Ошибка модели: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            // Одна упавшая фраза не должна ронять весь poll-loop и терять весь
            // capture; но N ПОДРЯД фраз с ошибкой = модель неработоспособна — эскалируем.
            OnTranscribeFailed("распознавание фразы", ex);
        }
    }

    /// <summary>
    /// Нативный streaming-путь: чанк сразу отдаётся transcriber-у.
    /// </summary>
    private async Task ProcessStreamingChunkAsync(ReadOnlyMemory<float> samples, CancellationToken ct)
    {
        try
        {
            var segments = await _transcriber.PushSamplesAsync(samples, ct)
                .ConfigureAwait(false);
            OnTranscribeSucceeded();
            foreach (var seg in segments)
            {
                EmitSegmentSafe(seg);
            }
        }
        catch (OperationCanceledException)
        {
            // Pipeline stop poll loop. Chunk dropped, native Vosk needs no cleanup.
        }
        catch (NotSupportedException)
        {
            throw;
        }
        catch (InvalidOperationException ex) when (IsTranscriberFatal(ex))
        {
            // Повтор бессмыслен: та же ошибка и спам в журнал.
            DiagnosticsLogger.Error("SubtitleASR", $"фатальная ошибка модели: {ex}");
            RaiseFatal("Ошибка модели: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            // Одна упавшая фраза не должна ронять весь poll-loop и терять весь
            // capture; но N ПОДРЯД фраз с ошибкой = модель неработоспособна — эскалируем.
            OnTranscribeFailed("streaming-распознавание", ex);
        }
    }

    /// <summary>Фраза распозналась — модель жива, счётчик сбоев сбрасывается.</summary>
    private void OnTranscribeSucceeded()
    {
        // The fatal latch is re-armed only after a success that follows failures, so one burst of
        // three failures in a row raises one fatal event, not one per phrase.
        if (Interlocked.Exchange(ref _consecutiveTranscribeFailures, 0) > 0)
        {
            // Модель снова работает: разрешаем новое fatal-уведомление.
            Interlocked.Exchange(ref _fatalRaised, 0);
        }
    }

    /// <summary>
    /// Счёт подряд упавших фраз; после N — один раз в сессию сообщаем о фатальной
    /// ошибке распознавания.
    /// </summary>
    private void OnTranscribeFailed(string stage, Exception ex)
    {
        int n = Interlocked.Increment(ref _consecutiveTranscribeFailures);
        DiagnosticsLogger.Error("SubtitleASR", $"{stage} упало ({n} подряд): {ex}");
        if (n < MaxConsecutiveTranscribeFailures) return;
        // The CAS lets only the first caller past the threshold raise the event; later failures
        // are only logged until a success re-arms the latch.
        if (Interlocked.Exchange(ref _fatalRaised, 1) != 0) return;
        RaiseFatal("Ошибка распознавания: " + ex.Message);
    }

    private void RaiseFatal(string message)
    {
        try { FatalErrorOccurred?.Invoke(message); }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("SubtitleASR", $"FatalErrorOccurred handler: {ex}");
        }
    }

    /// <summary>
    /// Ошибки модели/транскрайбера, повторение которых бессмысленно: vocab+blank,
    /// несоответствие типов, отсутствие результата. Остальные
    /// <see cref="InvalidOperationException"/> из utterance-пути считаем преходящими.
    /// </summary>
    private static bool IsTranscriberFatal(InvalidOperationException ex)
    {
        string m = ex.Message;
        return m.Contains("vocab+blank", StringComparison.OrdinalIgnoreCase)
            || m.Contains("has unexpected dtype", StringComparison.OrdinalIgnoreCase)
            || m.Contains("did not return", StringComparison.OrdinalIgnoreCase);
    }

    private void EmitSegmentSafe(SubtitleSegment seg)
    {
        try
        {
            SegmentEmitted?.Invoke(seg);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("SubtitleASR", $"SegmentEmitted handler: {ex}");
        }
    }

    private static float ComputeRms(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty)
        {
            return 0f;
        }
        double sum = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            double v = samples[i];
            sum += v * v;
        }
        return (float)Math.Sqrt(sum / samples.Length);
    }

    internal static int DownmixAndDecimate(ReadOnlySpan<float> stereo, Span<float> output)
    {
        // Whole output samples only: 9 stereo frames (18 floats) give 3 outputs, and a trailing
        // partial group of frames is dropped.
        int outputFrames = (stereo.Length / SourceChannels) / Decimation;
        if (outputFrames > output.Length)
        {
            outputFrames = output.Length;
        }

        for (int i = 0; i < outputFrames; i++)
        {
            int stereoFramesIndex = i * Decimation * SourceChannels;
            float sum = 0f;
            for (int j = 0; j < Decimation; j++)
            {
                int idx = stereoFramesIndex + (j * SourceChannels);
                if (idx + 1 >= stereo.Length)
                {
                    break;
                }

                // Stereo to mono for the model Whisper, Parakeet, Qwen, Vosk.
                float l = stereo[idx];
                float r = stereo[idx + 1];
                // Each output is the mean of 3 mono frames, which is a box filter before keeping
                // one sample in three.
                sum += (l + r) * 0.5f;
            }
            // Dividing by Decimation even after an early break makes a short final group quieter
            // rather than averaging it over fewer frames.
            output[i] = sum / Decimation;
        }

        return outputFrames;
    }
}
