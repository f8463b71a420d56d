/*
 * Wraps another CTC session so a failed GPU encoder run is retried once on CPU without the caller
 * noticing. Run delegates to the inner session. On a non-cancellation failure it switches the
 * inner encoder to CPU under a lock, then runs the same audio again. The _fellBack flag, shared
 * with the public FallBackEncoderToCpu, makes sure the switch is requested only once, however many
 * calls fail at the same time.
 */
using System.Threading;

namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

/// <summary>
/// Wrapper-декоратор над <see cref="ICtcSession"/>: одноразовый runtime CPU-fallback энкодера на первом inference-fail.
/// <para>
/// Вызывающий код дёргает <c>Run()</c> и видит результат, а переключение EP прозрачно для него.
/// </para>
/// <para>
/// <b>Fallback только когда <see cref="ICtcSession.IsGpuEncoder"/> is true:</b> на CPU-сессии exception = реальная
/// проблема модели, повторять его бессмысленно.
/// </para>
/// <para>
/// Thread-safety: lock на <c>_fallbackLock</c> сериализует переключение при первом сбое, чтобы параллельные вызовы
/// <c>Run()</c> не переключали энкодер дважды.
/// </para>
/// </summary>
public sealed class EpFallbackCtcSession : ICtcSession
{
    private readonly ICtcSession _inner;
    /// <summary>
    /// Read and written only under _fallbackLock; it stays false if the switch itself throws, so a
    /// later failure tries again.
    /// </summary>
    private bool _fellBack;
    private readonly Lock _fallbackLock = new();

    public EpFallbackCtcSession(ICtcSession inner) => _inner = inner ?? throw new ArgumentNullException(nameof(inner));

    public int VocabPlusBlank => _inner.VocabPlusBlank;
    public bool IsGpuEncoder => _inner.IsGpuEncoder;

    /// <summary>
    /// Прогнать inference через внутреннюю сессию. Если энкодер на GPU и выбрасывает exception (любого типа кроме
    /// <see cref="OperationCanceledException"/>) — выполнить <see cref="FallBackEncoderToCpu"/> (один раз) и повторить <c>Run()</c> уже на CPU.
    /// </summary>
    public CtcInferenceResult Run(ReadOnlyMemory<float> audio)
    {
        // IsGpuEncoder is read from the inner session on every call, so whatever it reports at
        // that moment chooses between a plain run and the retry path.
        if (!_inner.IsGpuEncoder) return _inner.Run(audio); // уже на CPU — повтор без смысла

        try { return _inner.Run(audio); }
        // Cancellation никогда не триггерит fallback.
        catch (OperationCanceledException) { throw; }
        catch (Exception firstEx)
        {
            // Lock around first-fail injection so concurrent Run() calls don't trigger double-fallback.
            lock (_fallbackLock)
            {
                // Threads that fail together queue on the lock; the first one performs the switch,
                // and the rest find the flag set and go straight to the retry.
                if (!_fellBack)
                {
                    CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("GigaAm",
                        $"GPU EP отвалился на inference ({firstEx.GetType().Name}: {firstEx.Message}) → пересоздаю энкодер на CPU");
                    try { _inner.FallBackEncoderToCpu(); }
                    catch (Exception fbEx)
                    {
                        // CPU-fallback тоже не удался: исходная GPU-ошибка идёт как inner, в сообщении — обе причины.
                        CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("GigaAm",
                            $"CPU-fallback энкодера не удался ({fbEx.GetType().Name}: {fbEx.Message}); исходная ошибка GPU: {firstEx.Message}");
                        // Both causes go into the message, and the original GPU exception is kept
                        // as the inner exception.
                        throw new InvalidOperationException($"GigaAM: GPU EP отвалился на inference ({firstEx.Message}), CPU-fallback тоже не удался ({fbEx.Message}).", firstEx);
                    }
                    _fellBack = true;
                }
            }
            // The retry runs outside the lock so concurrent retries don't block one another; if it
            // fails, that exception reaches the caller unwrapped.
            var cpuResult = _inner.Run(audio);
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("GigaAm",
                "Энкодер переведён на CPU EP: распознавание работает, инференс медленнее (~250-485 мс на 5 с аудио).");
            return cpuResult;
        }
    }

    /// <summary>Принудительно перевести энкодер на CPU и отметить fallback как выполненный.</summary>
    public void FallBackEncoderToCpu()
    {
        // Calls the inner switch even if it has already happened, then sets the flag so a later
        // Run failure doesn't ask for it again.
        lock (_fallbackLock)
        {
            _inner.FallBackEncoderToCpu();
            _fellBack = true;
        }
    }

    /// <summary>
    /// The wrapper owns the inner session: disposing the wrapper disposes it.
    /// </summary>
    public void Dispose() => _inner.Dispose();
}
