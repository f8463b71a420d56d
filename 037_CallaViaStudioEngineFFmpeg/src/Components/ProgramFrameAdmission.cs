/*
 * Admits a closed program frame span to the encoder by mapping it through a sampler created on
 * first use. It updates state the caller passes by reference: a timing mode that locks to program
 * timing and the last attempted slot, which forces admitted spans to move forward.
 */
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>Program cadence admission after one closed per-frame interval.</summary>
internal static class ProgramFrameAdmission
{
    internal static bool TryMap(
        int frameRate,
        ref OutputFrameSampler? sampler,
        ref int timingMode,
        ref long lastAttemptedSlot,
        long captureTimestampNs,
        ProgramFrameSpan programSpan,
        out OutputFrameSpan presentation)
    {
        ValidateClosedSpan(captureTimestampNs, programSpan);
        // Mode 1 belongs to raw frames, while every other value moves to 2 below.
        if (timingMode == 1)
            throw new InvalidOperationException("Raw frames and program frames cannot share an encoder epoch.");
        sampler ??= new OutputFrameSampler(frameRate, 1);
        // Mapping and the mode switch happen even for a span that is then refused.
        presentation = sampler.Map(programSpan);
        timingMode = 2; // Admission is one-way for the Program timing epoch.

        // A span that does not advance past the previously attempted slot is
        // not admitted.
        if (programSpan.FirstSlot <= lastAttemptedSlot) return false;
        // For example, with 10 last attempted, a span starting at 10 returns false. A span
        // starting at 11 records 11 and is admitted only if it maps to at least one output slot.
        lastAttemptedSlot = programSpan.FirstSlot;
        return presentation.SlotCount > 0;
    }

    internal static void ValidateClosedSpan(long captureTimestampNs, ProgramFrameSpan programSpan)
    {
        if (programSpan.RateNumerator <= 0 || programSpan.RateDenominator <= 0 || programSpan.SlotCount <= 0)
            throw new ArgumentException("A constructed, nonempty program span is required.", nameof(programSpan));
        // The capture timestamp must be at or after the span's end, so a span whose interval is
        // still open throws.
        if (captureTimestampNs < programSpan.EndTimestampNs)
            throw new InvalidOperationException("A program frame cannot be admitted before its interval has closed.");
    }
}
