/*
 * Decides whether a math-ink answer text element still agrees with the handwritten strokes it was
 * calculated from, and hides it when it does not. Reconcile visits each answer element and finds
 * the strokes sharing its group through TryGetSources. It requires those strokes to be visible and
 * compares a fingerprint captured from them with the stored one. For answers with an equation
 * dependency, it repeats the check on the strokes named by ID, found through
 * TryGetEquationSources. RemapCopiedDependencies rewrites those IDs when elements are copied under
 * fresh IDs.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Domain.MathInk;

public static class MathInkAnswerBinding
{
    /// <summary>
    /// A Stroke-typed element whose properties are not StrokeProperties, are incomplete, or have
    /// zero points is not treated as a usable source.
    /// </summary>
    public static bool IsCompleteStroke(SceneElement element) => element.Type == ElementType.Stroke
        && element.Properties is StrokeProperties { IsComplete: true, PointCount: > 0 };

    /// <summary>
    /// An empty list returns false, so an answer with no strokes can never count as visible; a
    /// single hidden, fully transparent or non-stroke source fails the whole set.
    /// </summary>
    public static bool SourcesVisible(IReadOnlyList<SceneElement> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        return sources.Count > 0 && sources.All(source => source.EffectiveIsVisible && source.Opacity > 0
            && source.Properties is StrokeProperties { ColorA: > 0 });
    }

    public static bool TryGetSources(IReadOnlyList<SceneElement> elements, SceneElement answer,
        out SceneElement[] sources)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(answer);
        sources = [];
        // The answer binds only while its displayed text still equals the calculated value
        // exactly; once a user edits the text, it has no sources.
        if (answer.GroupId is not { } group || answer.Properties is not TextProperties text
            || text.MathInkAnswer is not { } metadata || !string.Equals(text.Text, metadata.Value, StringComparison.Ordinal))
            return false;
        // Members are matched by ordinal group ID, and the answer itself is normally among them.
        var members = elements.Where(element => string.Equals(element.GroupId, group, StringComparison.Ordinal)).ToArray();
        // The group must contain exactly one answer-bearing text element, and every other member
        // must be a complete stroke; any other element in the group breaks the binding entirely.
        if (members.Count(element => element.Properties is TextProperties { MathInkAnswer: not null }) != 1
            || members.Any(element => element != answer && !IsCompleteStroke(element)))
            return false;
        // Sources keep the order in which they appear in elements.
        sources = members.Where(element => element != answer).ToArray();
        // A group holding only the answer yields false with an empty array.
        return sources.Length > 0;
    }

    /// <summary>
    /// Resolves each equation source ID, in SourceIds order, to exactly one complete stroke. It
    /// scans all elements per ID. On failure, sources stays empty.
    /// </summary>
    public static bool TryGetEquationSources(IReadOnlyList<SceneElement> elements,
        MathInkEquationDependency equation, out SceneElement[] sources)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(equation);
        sources = [];
        var result = new SceneElement[equation.SourceIds.Count];
        for (var index = 0; index < result.Length; index++)
        {
            SceneElement? match = null;
            foreach (SceneElement candidate in elements)
                if (string.Equals(candidate.Id, equation.SourceIds[index], StringComparison.Ordinal))
                {
                    // Two elements sharing an ID make the reference ambiguous, so the whole lookup
                    // fails rather than picking one.
                    if (match is not null || !IsCompleteStroke(candidate)) return false;
                    match = candidate;
                }
            if (match is null) return false;
            result[index] = match;
        }
        sources = result;
        return true;
    }

    /// <summary>Remaps internal equation identities to fresh clipboard IDs without truncating its document order.</summary>
    public static void RemapCopiedDependencies(IEnumerable<SceneElement> elements,
        IReadOnlyDictionary<string, string> elementIdMap)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(elementIdMap);
        foreach (SceneElement element in elements)
            if (element.Properties is TextProperties { MathInkAnswer: { } metadata, MathInkAnswer.Equation: { } equation } text)
            {
                // IDs missing from the map are kept unchanged, so a dependency on strokes outside
                // the copied set still points at the originals; for example, map {a→x} turns [a,
                // b] into [x, b].
                var remapped = equation.SourceIds.Select(id => elementIdMap.GetValueOrDefault(id, id)).ToArray();
                // Metadata is replaced only when some ID changed, and rebuilding it reruns the
                // MathInkAnswerMetadata constructor's validation and evaluation.
                if (!remapped.SequenceEqual(equation.SourceIds, StringComparer.Ordinal))
                {
                    var remappedEquation = new MathInkEquationDependency(equation.Latex, equation.Fingerprint, remapped, equation.IsPending);
                    text.MathInkAnswer = new MathInkAnswerMetadata(metadata.Latex, metadata.Value, metadata.Fingerprint, remappedEquation);
                }
            }
    }

    /// <summary>
    /// Sets IsRenderSuppressed on every element carrying answer metadata; elements without it are
    /// left untouched.
    /// </summary>
    public static void Reconcile(IReadOnlyList<SceneElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        foreach (SceneElement element in elements)
        {
            if (element.Properties is not TextProperties { MathInkAnswer: { } metadata } text) continue;
            // Edited or ungrouped answers are no longer treated as bound results, so they are
            // shown as ordinary text.
            if (!string.Equals(text.Text, metadata.Value, StringComparison.Ordinal) || element.GroupId is null)
            { element.IsRenderSuppressed = false; continue; }
            // A pending equation keeps the answer hidden regardless of the strokes.
            if (metadata.Equation is { IsPending: true })
            { element.IsRenderSuppressed = true; continue; }
            // Starts as stale, so any failed lookup, invisible source or mismatch leaves the
            // answer suppressed.
            var current = false;
            if (TryGetSources(elements, element, out SceneElement[] sources) && SourcesVisible(sources))
                try
                {
                    current = string.Equals(SceneMathInkSnapshot.Capture(sources).Fingerprint, metadata.Fingerprint,
                        StringComparison.Ordinal);
                    // Equation strokes must be distinct by ID from the answer's own group strokes,
                    // must be visible, and must still produce the recorded equation fingerprint.
                    if (current && metadata.Equation is { } equation)
                        current = TryGetEquationSources(elements, equation, out SceneElement[] equationSources)
                            && !equationSources.Any(source => sources.Any(query => string.Equals(query.Id, source.Id, StringComparison.Ordinal)))
                            && SourcesVisible(equationSources)
                            && string.Equals(SceneMathInkSnapshot.Capture(equationSources).Fingerprint,
                                equation.Fingerprint, StringComparison.Ordinal);
                }
                catch (ArgumentException) { current = false; }
            // Suppression is the inverse of currency: a matching answer is rendered, and a stale
            // one is hidden.
            element.IsRenderSuppressed = !current;
        }
    }
}

/// <summary>A durable symbolic relationship between handwritten setup strokes and a formula.</summary>
public sealed record MathInkEquationDependency
{
    /// <summary>
    /// The cast routes deserialization into the IEnumerable overload, so both construction paths
    /// share one validation.
    /// </summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public MathInkEquationDependency(string latex, string fingerprint, IReadOnlyList<string> sourceIds, bool isPending = false)
        : this(latex, fingerprint, (IEnumerable<string>)sourceIds, isPending) { }

    public MathInkEquationDependency(string latex, string fingerprint, IEnumerable<string> sourceIds,
        bool isPending = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(latex);
        ArgumentNullException.ThrowIfNull(sourceIds);
        // Each ID must be non-blank, at most 256 characters, free of surrounding whitespace and
        // control characters, and unique by ordinal comparison; at most 256 IDs are allowed. For
        // example, " a" fails the Trim check.
        var normalized = new List<string>(); var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string id in sourceIds)
        {
            // The count test runs before adding, so the 257th ID throws.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 256 || !string.Equals(id.Trim(), id, StringComparison.Ordinal)
                || id.Any(char.IsControl) || !seen.Add(id) || normalized.Count == 256)
                throw new ArgumentException("Equation source IDs must be unique, valid and bounded.", nameof(sourceIds));
            normalized.Add(id);
        }
        if (normalized.Count == 0) throw new ArgumentException("An equation must reference at least one source stroke.", nameof(sourceIds));
        Latex = latex;
        // Lowercasing the fingerprint lets later ordinal comparisons ignore hex case.
        Fingerprint = MathInkAnswerMetadata.NormalizeFingerprint(fingerprint);
        SourceIds = normalized.AsReadOnly();
        IsPending = isPending;
    }

    public string Latex { get; }
    public string Fingerprint { get; }
    public IReadOnlyList<string> SourceIds { get; }
    /// <summary>
    /// A false flag is left out of JSON, and the constructor's default restores it on reading.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsPending { get; }

    /// <summary>
    /// The list is compared element by element in order, because the record's default equality
    /// would compare the SourceIds reference.
    /// </summary>
    public bool Equals(MathInkEquationDependency? other) => ReferenceEquals(this, other) || other is not null
        && string.Equals(Latex, other.Latex, StringComparison.Ordinal)
        && string.Equals(Fingerprint, other.Fingerprint, StringComparison.Ordinal)
        && IsPending == other.IsPending && SourceIds.SequenceEqual(other.SourceIds, StringComparer.Ordinal);

    /// <summary>
    /// Hashes the same fields Equals compares, including each ID in order, keeping the hash
    /// consistent with equality.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode(); hash.Add(Latex, StringComparer.Ordinal);
        hash.Add(Fingerprint, StringComparer.Ordinal); hash.Add(IsPending);
        foreach (string id in SourceIds) hash.Add(id, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
