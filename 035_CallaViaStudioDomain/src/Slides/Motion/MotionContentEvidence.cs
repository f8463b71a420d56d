/*
 * Reads, checks, writes and removes content evidence, which is kept in a scene element's preserved
 * extension data under one metadata key. Inspect looks up the key and leaves parsing to
 * MotionDeckCompiler. It then runs its checks in a fixed order, and the first one that fails sets
 * the status and the single finding. Store and Clear copy the extension data, change the copy and
 * hand it back, so other keys are kept. The stored text hash comes from TryHashText, and Inspect
 * compares it against a fresh hash of the current text.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Slides.Motion;

public sealed record MotionContentSource(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("locator")] string Locator,
    [property: JsonPropertyName("excerpt")] string Excerpt);

public sealed record MotionContentEvidenceInspection(
    string Status,
    string? Kind,
    string? TextHash,
    ImmutableArray<MotionContentSource> Sources,
    ImmutableArray<MotionFinding> Findings);

/// <summary>Bounded, round-trippable human evidence for visible scene text.</summary>
public static class MotionContentEvidence
{
    public const string MetadataKey = "motionContentEvidence";
    /// <summary>
    /// Throwing on invalid input makes text with unpaired surrogates fail hashing instead of being
    /// hashed with silent replacement characters; no byte-order mark is emitted.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Findings are empty only for "absent" and "quotationMatched"; every other status carries
    /// exactly one warning finding.
    /// </summary>
    public static MotionContentEvidenceInspection Inspect(SceneElement element, string currentText, string path)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(currentText);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (element.PreservedExtensionData is null ||
            !element.PreservedExtensionData.TryGetValue(MetadataKey, out var evidence))
            return new("absent", null, null, [], []);
        // On a failed read the result carries no kind, hash or sources, so nothing from the bad
        // metadata reaches callers.
        if (!MotionDeckCompiler.TryReadContentEvidenceMetadata(
                evidence,
                out var kind,
                out var hash,
                out var sources))
        {
            return new("invalid", null, null, [], [Finding(
                "CONTENT_EVIDENCE_INVALID",
                path,
                "Stored content evidence is malformed or exceeds its budget.",
                "bounded version 1 evidence",
                "invalid metadata",
                "Replace evidence explicitly from supplied sources; do not trust loaded metadata.")]);
        }
        // This comes before the hash check, so a displayed PDF appearance is reported as
        // unassessed even when the editable text still matches the stored hash.
        if (element.Properties is TextProperties { PdfAppearance: not null })
        {
            return new(
                "unsupported",
                kind,
                hash,
                sources,
                [Finding(
                    "CONTENT_REPRESENTATION_UNASSESSED",
                    path,
                    "The PDF appearance is displayed instead of the editable text; its source relationship is unassessed.",
                    "source review of the displayed PDF appearance",
                    "PDF appearance text unassessed",
                    "Review the displayed PDF content manually or replace it with native text before attaching evidence.")]);
        }
        // A missing stored hash or text that cannot be hashed (too long, invalid UTF-16) also
        // counts as stale.
        if (!MatchesTextHash(currentText, hash))
        {
            return new(
                "stale",
                kind,
                hash,
                sources,
                [Finding(
                    "CONTENT_EVIDENCE_STALE",
                    path,
                    "Text no longer matches the text associated with these sources.",
                    "evidence for the current displayed text",
                    "text hash differs",
                    "Review the changed text and explicitly replace or clear its evidence.")]);
        }
        // A quotation passes only if all of the non-blank text occurs, case-sensitively, in one
        // excerpt; "cat sat" matches the excerpt "the cat sat down", but "Cat sat" does not.
        if (string.Equals(kind, "quotation", StringComparison.Ordinal) &&
            (string.IsNullOrWhiteSpace(currentText) ||
             !sources.Any(source => source.Excerpt.Contains(currentText, StringComparison.Ordinal))))
        {
            return new("invalid", kind, hash, sources, [Finding(
                "CONTENT_QUOTATION_MISMATCH",
                path,
                "The entire quoted text does not occur in a supplied excerpt.",
                "an exact excerpt substring",
                "quotation mismatch",
                "Correct the quotation or provide the actual supplied source excerpt.")]);
        }
        // Any kind other than "quotation" is treated as a paraphrase that needs human review.
        if (!string.Equals(kind, "quotation", StringComparison.Ordinal))
        {
            return new(
                "reviewRequired",
                kind,
                hash,
                sources,
                [Finding(
                    "CONTENT_REVIEW_REQUIRED",
                    path,
                    "A paraphrase has source references but its meaning has not been verified.",
                    "human review against the supplied source",
                    "semantic support unassessed",
                    "Check that the sources support the complete claim; source references and hashes do not prove factual truth.")]);
        }
        return new("quotationMatched", kind, hash, sources, []);
    }

    internal static bool TryHashText(string text, out string? hash)
    {
        hash = null;
        // The limit counts UTF-16 characters, not encoded bytes.
        if (text.Length > 32768)
            return false;
        try
        {
            // Produces 64 uppercase hex characters for the SHA-256 digest of the UTF-8 bytes.
            hash = Convert.ToHexString(SHA256.HashData(StrictUtf8.GetBytes(text)));
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Case is ignored, so stored lowercase hex still matches.
    /// </summary>
    private static bool MatchesTextHash(string text, string? hash) =>
        TryHashText(text, out var currentHash) &&
        string.Equals(hash, currentHash, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every finding built here is a warning, so none of them can make MotionCompilation.Success
    /// false.
    /// </summary>
    internal static MotionFinding Finding(string code, string path, string message, string expected, string actual, string repair) =>
        new(code, "warning", path, message, expected, actual, repair);

    internal static void Store(SceneElement element, string kind, string textHash, ImmutableArray<MotionContentSource> sources)
    {
        // An ordinal copy keeps all other extension keys and leaves the element's current
        // dictionary unchanged.
        var data = element.PreservedExtensionData?.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // This replaces any earlier evidence; sources serialize with their "id", "locator" and
        // "excerpt" names inside a version 1 object.
        data[MetadataKey] = JsonSerializer.SerializeToElement(
            new { version = 1, kind, textHash, sources });
        element.SetPreservedExtensionData(data);
    }

    internal static void Clear(SceneElement element)
    {
        if (element.PreservedExtensionData is null) return;
        var data = element.PreservedExtensionData.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
        data.Remove(MetadataKey);
        // When the evidence key was the only entry, null is stored instead of an empty dictionary.
        element.SetPreservedExtensionData(data.Count == 0 ? null : data);
    }
}
