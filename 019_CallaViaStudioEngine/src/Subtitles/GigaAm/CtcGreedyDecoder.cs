/*
 * Turns a flat row-major block of per-frame log-probabilities into class ids by greedy CTC
 * decoding. Each of the first min(numFrames, encoderLength) frames becomes its top-scoring class,
 * consecutive repeats collapse to one id, and blanks are dropped. Length and NaN are checked
 * before the loop, so bad input ends in an exception rather than in a list of ids.
 */
using System.Numerics.Tensors;

namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

/// <summary>
/// CTC greedy decode как NeMo `GreedyCTCInfer`: argmax по классу на кадр, схлопывание повторов, выброс blank.
/// Argmax через `TensorPrimitives.IndexOfMax` (SIMD).
/// </summary>
public static class CtcGreedyDecoder
{
    /// <summary>
    /// Декодировать `[numFrames, vocabPlusBlank]` log-probs (flat C-order), учитывая не больше `encoderLength` кадров.
    /// </summary>
    /// <exception cref="ArgumentException">Span короче `numFrames * vocabPlusBlank` (programmer-bug boundary — не runtime fail).</exception>
    public static List<int> Decode(ReadOnlySpan<float> logProbs, int numFrames, int vocabPlusBlank, int blankId, int encoderLength)
    {
        // Only the lower bound is checked: a longer span is accepted, and anything past the
        // decoded frames is ignored.
        if (logProbs.Length < numFrames * vocabPlusBlank)
            throw new ArgumentException($"logProbs.Length {logProbs.Length} < {numFrames}*{vocabPlusBlank}");

        // Обрезка по encoderLength (реальная длина выхода энкодера) — pad-кадры в выход не попадают.
        var effectiveFrames = Math.Min(numFrames, encoderLength);

        // Проверка NaN до выделения списка гипотез: NaN в log-probs означает сломанный inference
        // (сбой GPU, повреждённая модель).
        if (effectiveFrames > 0 && HasNaN(logProbs.Slice(0, effectiveFrames * vocabPlusBlank)))
            throw new InvalidOperationException("GigaAM encoder produced NaN в log_probs — broken inference (GPU memory fault, " +
                "audio overflow, или corrupted model). Re-record utterance.");

        // Capacity /2 — умеренный начальный размер.
        var hypothesis = new List<int>(effectiveFrames / 2);
        // -1 never equals a class index, so the first non-blank frame is always emitted. Trace
        // with per-frame argmax [a, a, blank, a, b, b]: a is added, a is skipped as a repeat,
        // blank resets prevId, a is added again, b is added, b is skipped, giving [a, a, b].
        var prevId = -1; // начальный sentinel

        // Argmax по строке кадра через TensorPrimitives.IndexOfMax (SIMD).
        for (var frame = 0; frame < effectiveFrames; frame++)
        {
            var rowOffset = frame * vocabPlusBlank;
            var rowSpan = logProbs.Slice(rowOffset, vocabPlusBlank);
            // On a tie IndexOfMax returns the first index of the largest value, so the lower class
            // id wins.
            var argmaxClass = TensorPrimitives.IndexOfMax(rowSpan);

            // Storing blank in prevId lets a token repeat across a blank; without it, a, blank, a
            // would collapse to one a.
            if (argmaxClass == blankId)
            {
                prevId = argmaxClass;
                continue;
            }
            if (argmaxClass != prevId)
            {
                hypothesis.Add(argmaxClass);
                prevId = argmaxClass;
            }
        }
        return hypothesis;
    }

    /// <summary>Линейный поиск NaN в span.</summary>
    private static bool HasNaN(ReadOnlySpan<float> span)
    {
        for (var i = 0; i < span.Length; i++)
            if (float.IsNaN(span[i])) return true;
        return false;
    }
}
