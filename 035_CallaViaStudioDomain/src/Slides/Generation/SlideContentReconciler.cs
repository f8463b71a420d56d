using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Slides.Generation;

/// <summary>
/// Reconciles an authored sketch's per-slot text with the content the AI returned for the same slot. The generation
/// model may leave a slot blank (or whitespace); the author's sketch value for that role is then used in its place.
/// The sketch is only a recovery source for an empty generated slot.
/// </summary>
public static class SlideContentReconciler
{
    /// <param name="layout">The resolved layout whose slots define coverage.</param>
    /// <param name="sketch">Author-provided slot content keyed by ordinal slot role.</param>
    /// <param name="generated">AI-returned slot content keyed by ordinal slot role.</param>
    public static ReconcileResult Reconcile(LayoutPreset layout, IReadOnlyDictionary<string, string> sketch, IReadOnlyDictionary<string, string> generated)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(sketch);
        ArgumentNullException.ThrowIfNull(generated);

        ImmutableDictionary<string, string>.Builder builder = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        int filled = 0;
        int recovered = 0;

        // Only the roles the layout declares are considered; extra roles in either dictionary are
        // dropped.
        foreach (LayoutSlot slot in layout.Slots)
        {
            // Model content wins whenever it has non-whitespace text; the sketch is consulted only
            // when it does not.
            if (generated.TryGetValue(slot.Role, out string? content) && !string.IsNullOrWhiteSpace(content))
            {
                builder[slot.Role] = content;
                filled++;
                continue;
            }

            // A slot that is blank in both sources gets no entry and is not counted, so
            // FilledSlots can be lower than the slot count.
            if (sketch.TryGetValue(slot.Role, out string? fallback) && !string.IsNullOrWhiteSpace(fallback))
            {
                builder[slot.Role] = fallback;
                filled++;
                recovered++;
            }
        }

        return new ReconcileResult(builder.ToImmutable(), filled, recovered);
    }
}

/// <summary>Resolved per-slot content plus counters an observability caller can log.</summary>
/// <param name="SlotContent">Final per-role content; includes only roles that ended with non-whitespace text.</param>
/// <param name="FilledSlots">How many slots received content from either the model or the sketch recovery path.</param>
/// <param name="RecoveredFromSketch">How many filled slots were not supplied by the model and used the author's sketch instead.</param>
public sealed record ReconcileResult(ImmutableDictionary<string, string> SlotContent, int FilledSlots, int RecoveredFromSketch);
