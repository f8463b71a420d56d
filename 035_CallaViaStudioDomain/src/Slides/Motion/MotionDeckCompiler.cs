/*
 * Compiles motion-deck JSON into scene data. This part supplies the contract nodes for asset
 * references, clips, content evidence, tracks and bounds, and exports the whole contract as a JSON
 * Schema. It also reads the asset manifest and binds image elements to it, maps stretch names, and
 * validates content evidence before attaching it to native text elements. ReadAssets must run
 * before BindImageAsset, which looks ids up in the map it returns. One knownSources dictionary can
 * be shared across evidence items so a source id keeps a single definition for the whole slide.
 * TryReadContentEvidenceMetadata runs a cheap size-bounded prescan and only then the full contract
 * check.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using Stretch = CallaVia.Studio.Domain.ImageStretch;

namespace CallaVia.Studio.Domain.Slides.Motion;

public static partial class MotionDeckCompiler
{
    /// <summary>
    /// Hard limits shared by the contracts: 128 * 1024 is 131072 characters. Width and height also
    /// scale pixel bounds and axis-relative track values.
    /// </summary>
    private const int MaximumJsonLength = 128 * 1024;
    private const int MaximumDepth = 32;
    /// <summary>
    /// Durations are milliseconds, so 3,600,000 allows timelines up to one hour.
    /// </summary>
    private const double MaximumDuration = 3_600_000.0;
    private const int MaximumWidth = 7680;
    private const int MaximumHeight = 4320;
    private const int IdentifierLength = 64;
    private const int MaximumElements = 500;
    private const int MaximumAssets = 64;
    private const int AssetReferenceLength = 128;

    /// <summary>
    /// The contract tree is exported first, and these top-level keys are then written over whatever
    /// the export produced for them.
    /// </summary>
    public static JsonObject GetSchema()
    {
        var schema = Contract.Value.Export();
        schema["$schema"] = "https://json-schema.org/draft/2020-12/schema";
        schema["title"] = "CallaVia Motion Deck 2.0";
        schema["description"] = "Editable native scenes. Additional semantic validation checks references, property targets, canvas-relative limits and scheduled duration. durationMs bounds the authored timeline; it does not automatically advance the presentation.";
        return schema;
    }

    /// <summary>
    /// Maps asset id to assetRef with ordinal, case-sensitive keys; an empty item list yields an
    /// empty map. When TryAdd fails, the error points at the second occurrence of the id.
    /// Cancellation is checked once per item.
    /// </summary>
    static Dictionary<string, string> ReadAssets(Reader source, CancellationToken cancellationToken)
    {
        var assets = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in source.Items())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = item.Required("id").String();
            if (!assets.TryAdd(id, item.Required("assetRef").String()))
            {
                throw Invalid("DUPLICATE_ID", item.Path + ".id", "Asset IDs must be unique", "unique id", id);
            }
        }
        return assets;
    }

    /// <summary>
    /// Looks up content.assetId in the manifest from ReadAssets and binds the element to the
    /// manifest's assetRef value, not to the asset id. An unknown id fails with ASSET_MISSING at
    /// the assetId path.
    /// </summary>
    static MotionAssetBinding BindImageAsset(Reader source, string elementId, Dictionary<string, string> assets)
    {
        var assetId = source.Required("content").Required("assetId");
        if (!assets.TryGetValue(assetId.String(), out var asset))
        {
            throw Invalid("ASSET_MISSING", assetId.Path, "Image asset is absent from the manifest", "asset id in assets", assetId.String());
        }
        return new(elementId, asset);
    }

    /// <summary>
    /// The stretch string should already be limited to these four names by the contract, so the
    /// default arm throws only if validation was skipped. The enum is stored as its int value.
    /// </summary>
    static ImageProperties CompileImageProperties(Reader source) => new()
    {
        Stretch = (int)(source.Required("style").Required("stretch").String() switch
        {
            "uniform" => Stretch.Uniform,
            "uniformToFill" => Stretch.UniformToFill,
            "fill" => Stretch.Fill,
            "none" => Stretch.None,
            _ => throw new InvalidOperationException("Unvalidated image stretch.")
        })
    };

    /// <summary>
    /// Pairs a runtime validator with a schema fragment. The runtime check allows only ASCII
    /// letters, digits, underscore and hyphen, as the pattern does. The pattern ends in a negative
    /// lookahead instead of $ so that a trailing newline cannot match.
    /// </summary>
    static ContractNode AssetReferenceContract() => new ScalarContract(value =>
    {
        var reference = value.Text(AssetReferenceLength, false);
        if (reference.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_' && character != '-'))
        {
            throw Invalid("INVALID_ASSET_REF", value.Path, "Invalid opaque asset reference", "ASCII letters, digits, underscore or hyphen", reference);
        }
    }, () => new()
    {
        ["type"] = "string",
        ["minLength"] = 1,
        ["maxLength"] = AssetReferenceLength,
        ["pattern"] = "^[a-zA-Z0-9_-]+(?![\\s\\S])"
    });

    /// <summary>
    /// Allows zero to eight clips, each with a transform of exactly six numbers in [-32, 32]. In
    /// the example, [0.5,0,0,1,0,0] gives x'=0.5x and y'=y, so the unit square shrinks to the left
    /// half of the element.
    /// </summary>
    static ContractNode ClipsContract() => new DescribedContract(Arr(Obj(("path", VectorPathContract()), ("transform?", Arr(Num(-32, 32, false), 6, 6))), 0, 8), "Native intersecting vector clips applied after the element's content and effects. Each path uses normalized 0..1 coordinates; optional transform [m11,m12,m21,m22,dx,dy] maps its points into the element's normalized box: x'=m11*x+m21*y+dx, y'=m12*x+m22*y+dy. Identity is [1,0,0,1,0,0]. The transform must be invertible with |determinant|>=0.000001. All clips intersect, holes use path fillRule evenOdd; [] removes clipping. Clips move, resize and rotate with their element. To clip flat group members to one authored region, supply its geometry to each member with the corresponding local transform; grouping does not create a hierarchical render container. Example left half: [{\"path\":{\"commands\":[{\"op\":\"move\",\"points\":[0,0]},{\"op\":\"line\",\"points\":[1,0]},{\"op\":\"line\",\"points\":[1,1]},{\"op\":\"line\",\"points\":[0,1]},{\"op\":\"close\",\"points\":[]}]},\"transform\":[0.5,0,0,1,0,0]}]. No raster mask, URL or markup input.");

    /// <summary>
    /// Parses the clips again from their raw JSON text. Only ArgumentException is turned into an
    /// ELEMENT_CLIPS error at the clips path; any other exception propagates unchanged.
    /// </summary>
    static ElementClipChain CompileClips(Reader clips)
    {
        try
        {
            return ElementClipChain.Parse(clips.Value.GetRawText());
        }
        catch (ArgumentException exception)
        {
            throw Invalid("ELEMENT_CLIPS", clips.Path, exception.Message, "at most eight bounded native paths with finite invertible transforms", "invalid clip chain");
        }
    }

    /// <summary>
    /// Each evidence item needs one to eight sources; locators are capped at 1024 characters and
    /// excerpts at 4096.
    /// </summary>
    static ContractNode ContentSourcesContract() => Arr(Obj(("id", Identifier()), ("locator", TextValue(1024, false)), ("excerpt", TextValue(4096, false))), 1, 8);

    static ContractNode ContentEvidenceValueContract() => Obj(("kind", EnumValue(["quotation", "paraphrase"])), ("sources", ContentSourcesContract()));

    /// <summary>
    /// A slide can declare zero evidence items, up to one per allowed element.
    /// </summary>
    static ContractNode SlideContentEvidenceContract() => Obj(("coverage", EnumValue(["allText", "declaredText"])), ("items", Arr(Obj(("elementId", Identifier()), ("kind", EnumValue(["quotation", "paraphrase"])), ("sources", ContentSourcesContract())), 0, MaximumElements)));

    /// <summary>
    /// Source ids must be unique within one evidence item. When knownSources is given, an id seen
    /// earlier in any item must compare equal under the type's != operator or the call fails with
    /// CONTENT_SOURCE_CONFLICT. The entry is then rewritten with the same value. Without
    /// knownSources, only per-item uniqueness is checked.
    /// </summary>
    static ImmutableArray<MotionContentSource> ReadContentSources(Reader evidence, Dictionary<string, MotionContentSource>? knownSources = null)
    {
        var builder = ImmutableArray.CreateBuilder<MotionContentSource>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var sources = evidence.Required("sources");
        foreach (var item in sources.Items())
        {
            var source = new MotionContentSource(item.Required("id").String(), item.Required("locator").String(), item.Required("excerpt").String());
            if (!ids.Add(source.Id))
            {
                throw Invalid("DUPLICATE_ID", item.Path + ".id", "Source IDs must be unique within one evidence item", "unique source id", source.Id);
            }
            if (knownSources != null && knownSources.TryGetValue(source.Id, out var existing) && existing != source)
            {
                throw Invalid("CONTENT_SOURCE_CONFLICT", item.Path + ".id", "A source ID has contradictory locator or excerpt", "one source definition per id", source.Id);
            }
            if (knownSources != null)
            {
                knownSources[source.Id] = source;
            }
            builder.Add(source);
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Reports failure as false instead of throwing. The out values are reset first, and kind and
    /// textHash are set only after every check passes, so a false result leaves them null and
    /// sources empty. Only three exception types are caught; any others propagate.
    /// </summary>
    internal static bool TryReadContentEvidenceMetadata(JsonElement metadata, out string? kind, out string? textHash, out ImmutableArray<MotionContentSource> sources)
    {
        kind = textHash = null;
        sources = ImmutableArray<MotionContentSource>.Empty;
        try
        {
            if (!BoundedEvidenceMetadata(metadata))
            {
                return false;
            }
            // The prescan has already bounded property counts and string lengths, so the Unicode
            // and contract passes work on small input.
            ValidateUnicode(metadata, "$", CancellationToken.None);
            var reader = new Reader(metadata, "$");
            ContentMetadataContract.Value.Validate(reader, CancellationToken.None);
            var hash = reader.Required("textHash").String();
            // The hash must be exactly 64 hexadecimal characters, which is a 256-bit digest in
            // hex; any other form returns false.
            if (hash.Length != 64 || hash.Any(character => !char.IsAsciiHexDigit(character)))
            {
                return false;
            }
            sources = ReadContentSources(reader);
            kind = reader.Required("kind").String();
            textHash = hash;
            return true;
        }
        catch (SpecException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Structural prescan run before full validation. It allows at most four properties, and
    /// version must be the number 1. kind and textHash must be strings of at most 64 characters.
    /// sources must be an array of one to eight objects, each with at most three fields drawn from
    /// id, locator and excerpt. Any other property name rejects the metadata. The prescan does not
    /// require fields to be present; the contract checks that later.
    /// </summary>
    static bool BoundedEvidenceMetadata(JsonElement metadata)
    {
        if (metadata.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var propertyCount = 0;
        foreach (var property in metadata.EnumerateObject())
        {
            // Counting every enumerated property also bounds repeated names, which EnumerateObject
            // yields one by one.
            if (++propertyCount > 4)
            {
                return false;
            }
            if (string.Equals(property.Name, "version", StringComparison.Ordinal))
            {
                if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetDouble(out var version) || version != 1)
                {
                    return false;
                }
            }
            else if (property.Name is "kind" or "textHash")
            {
                if (property.Value.ValueKind != JsonValueKind.String || property.Value.GetString()!.Length > 64)
                {
                    return false;
                }
            }
            else if (string.Equals(property.Name, "sources", StringComparison.Ordinal))
            {
                if (property.Value.ValueKind != JsonValueKind.Array || property.Value.GetArrayLength() is < 1 or > 8)
                {
                    return false;
                }
                foreach (var source in property.Value.EnumerateArray())
                {
                    if (source.ValueKind != JsonValueKind.Object)
                    {
                        return false;
                    }
                    var fieldCount = 0;
                    foreach (var field in source.EnumerateObject())
                    {
                        // These caps (2048 and 8192) are looser than the contract's 1024 and 4096,
                        // so the contract makes the precise check. A field name outside the three
                        // maps to 0 and rejects the source.
                        var limit = field.Name switch { "id" => 64, "locator" => 2048, "excerpt" => 8192, _ => 0 };
                        if (++fieldCount > 3 || limit == 0 || field.Value.ValueKind != JsonValueKind.String || field.Value.GetString()!.Length > limit)
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A null reader means the slide declares no evidence, and nothing is checked. The first pass
    /// requires each item's element to exist and to appear once. The second pass handles text
    /// elements without an item. Example: with text elements A and B and an item only for A,
    /// coverage allText throws for B, while declaredText adds one finding for B.
    /// </summary>
    static void ApplySlideContentEvidence(Reader? optional, Dictionary<string, SceneElement> elements, Dictionary<string, MotionContentSource> knownSources, ImmutableArray<MotionFinding>.Builder findings, CancellationToken cancellationToken)
    {
        if (optional is not { } evidence)
        {
            return;
        }
        var covered = new HashSet<string>(StringComparer.Ordinal);
        var items = evidence.Required("items");
        foreach (var item in items.Items())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var elementId = item.Required("elementId").String();
            if (!covered.Add(elementId))
            {
                throw Invalid("DUPLICATE_ID", item.Path + ".elementId", "Evidence target occurs twice", "one item per element", elementId);
            }
            if (!elements.TryGetValue(elementId, out var element))
            {
                throw Invalid("TARGET_MISSING", item.Path + ".elementId", "Content evidence target does not exist", "local element id or template slot name", elementId);
            }
            // SetContentEvidence throws for any element without TextProperties, so the cast on the
            // next line only runs on text elements.
            SetContentEvidence(element, item, knownSources);
            findings.AddRange(MotionContentEvidence.Inspect(element, ((TextProperties)element.Properties).Text, item.Path).Findings);
        }

        foreach (var (elementId, element) in elements)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (element.Properties is not TextProperties || covered.Contains(elementId))
            {
                continue;
            }
            // Coverage is read only when an uncovered text element exists. With allText, the first
            // such element aborts compilation.
            if (string.Equals(evidence.Required("coverage").String(), "allText", StringComparison.Ordinal))
            {
                throw Invalid("CONTENT_SOURCE_MISSING", evidence.Path, "All native text must have declared source evidence", "evidence for " + elementId, "missing item");
            }
            findings.Add(MotionContentEvidence.Finding("CONTENT_SOURCE_MISSING", evidence.Path, "A native text element is outside the declared source coverage.", "review source coverage for " + elementId, "no evidence for " + elementId, "Provide evidence or review this text manually; it is not classified as nonfactual."));
        }
    }

    /// <summary>
    /// Checks run in this order: native text, no PDF appearance, text that can be hashed, then the
    /// sources. Store is reached only after all of them pass, so a failure leaves the element
    /// unchanged.
    /// </summary>
    static void SetContentEvidence(SceneElement target, Reader evidence, Dictionary<string, MotionContentSource>? knownSources = null)
    {
        if (target.Properties is not TextProperties text)
        {
            throw Invalid("PROPERTY_TARGET", evidence.Path, "Content evidence requires native text", "text element", target.Type.ToString());
        }
        if (text.PdfAppearance != null)
        {
            throw Invalid("CONTENT_REPRESENTATION_UNASSESSED", evidence.Path, "Content evidence cannot assess the displayed PDF appearance", "native text without a PDF appearance", "PDF appearance");
        }
        if (!MotionContentEvidence.TryHashText(text.Text, out var textHash))
        {
            throw Invalid("CONTENT_TEXT_UNSUPPORTED", evidence.Path, "Current native text exceeds the evidence budget or contains malformed Unicode", "well-formed Unicode within 32768 UTF-16 code units", "unsupported current text");
        }
        var kind = evidence.Required("kind").String();
        var sources = ReadContentSources(evidence, knownSources);
        // A quotation needs non-blank text that occurs as an ordinal, case-sensitive substring of
        // at least one excerpt. Text "growth" matches the excerpt "steady growth" but "Growth"
        // does not. Paraphrase skips this check.
        if (string.Equals(kind, "quotation", StringComparison.Ordinal) &&
            (string.IsNullOrWhiteSpace(text.Text) || !sources.Any(source => source.Excerpt.Contains(text.Text, StringComparison.Ordinal))))
        {
            throw Invalid("CONTENT_QUOTATION_MISMATCH", evidence.Path, "The entire quotation must occur exactly in a supplied excerpt", "exact text substring of a supplied excerpt", "quotation mismatch");
        }
        MotionContentEvidence.Store(target, kind, textHash, sources);
    }

    /// <summary>
    /// Builds one object shape per animatable property, selected by the "property" value. The same
    /// id node validates the track id, targetId and the trackId inside withTrack and afterTrack
    /// triggers. In patch mode the id field is named trackId, and op and playbackMode are added.
    /// </summary>
    static ContractNode TrackContract(ContractNode id, bool patch = false)
    {
        var color = ColorContract();
        var values = new Dictionary<string, ContractNode>(StringComparer.Ordinal)
        {
            ["hold"] = Obj(("type", EnumValue(["hold"]))),
            ["cubicBezier"] = Obj(("type", EnumValue(["cubicBezier"])), ("x1", Num(0, 1, false)), ("y1", Num(-4, 4, false)), ("x2", Num(0, 1, false)), ("y2", Num(-4, 4, false)))
        };
        // Native easing names are sorted ordinally, so the exported schema lists them in a fixed
        // order.
        foreach (var easing in NativeEasings.Keys.Order(StringComparer.Ordinal))
        {
            values.Add(easing, Obj(("type", EnumValue([easing]))));
        }
        var easingNode = Choice("type", values);
        var triggers = new Dictionary<string, ContractNode>(StringComparer.Ordinal);
        foreach (var type in new[] { "withStart", "afterPrevious", "withPrevious", "onClick" })
        {
            triggers.Add(type, Obj(("type", EnumValue([type]))));
        }
        foreach (var type in new[] { "withTrack", "afterTrack" })
        {
            triggers.Add(type, Obj(("type", EnumValue([type])), ("trackId", id)));
        }
        var trigger = Choice("type", triggers);
        var nodeTiming = Obj(("repeatCount", Num(0.001, 1000, false)), ("autoReverse", Bool()), ("fill", EnumValue(["hold", "transient"])));
        var byProperty = new Dictionary<string, ContractNode>(StringComparer.Ordinal);
        foreach (var (name, definition) in Properties.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // X-axis values scale by 7680 and Y-axis values by 4320; other axes keep factor 1. A
            // minimum above zero is not scaled. A definition with range -1..2 on X becomes [-7680,
            // 15360], while a minimum of 0.5 stays 0.5 as the maximum scales.
            var viewport = definition.Axis switch { MotionAxis.X => MaximumWidth, MotionAxis.Y => MaximumHeight, _ => 1.0 };
            var valueNode = definition.Kind switch
            {
                MotionValueKind.Color => color,
                MotionValueKind.Boolean => Bool(),
                _ => Num(definition.Minimum > 0 ? definition.Minimum : definition.Minimum * viewport, definition.Maximum * viewport, false)
            };
            // Names ending in ? are optional fields, as with transform in the clip contract. Each
            // track needs between one and 256 keyframes, each timed within the one-hour limit.
            var propertyFields = new List<(string, ContractNode)> { (patch ? "trackId" : "id", id), ("targetId", id), ("property", EnumValue([name])), ("lifecycle", EnumValue(["entry", "exit", "emphasis"])), ("keyframes", Arr(Obj(("tMs", Num(0, MaximumDuration, false)), ("value", valueNode), ("easing?", easingNode)), 1, 256)), ("trigger?", trigger), ("delayMs?", Num(0, MaximumDuration, false)), ("timing?", nodeTiming) };
            if (patch)
            {
                propertyFields.Add(("op", EnumValue(["upsertTrack"])));
                propertyFields.Add(("playbackMode", EnumValue(["automatic", "interactive", "lifecycle"])));
            }
            byProperty.Add(name, Obj(propertyFields.ToArray()));
        }
        return Choice("property", byProperty);
    }

    /// <summary>
    /// Normalized boxes allow x and y in [-4, 4] and sizes up to 4. Pixel boxes allow four times
    /// the largest canvas: x within ±30720, y within ±17280. The 0.0001 minimum width and height
    /// rule out zero-sized elements.
    /// </summary>
    static ContractNode BoundsContract()
    {
        const string discriminator = "unit";
        var values = new Dictionary<string, ContractNode>(StringComparer.Ordinal)
        {
            ["normalized"] = Obj((discriminator, EnumValue(["normalized"])), ("x", Num(-4, 4, false)), ("y", Num(-4, 4, false)), ("w", Num(0.0001, 4, false)), ("h", Num(0.0001, 4, false))),
            ["px"] = Obj((discriminator, EnumValue(["px"])), ("x", Num(-(MaximumWidth * 4.0), MaximumWidth * 4.0, false)), ("y", Num(-(MaximumHeight * 4.0), MaximumHeight * 4.0, false)), ("w", Num(0.0001, MaximumWidth * 4.0, false)), ("h", Num(0.0001, MaximumHeight * 4.0, false)))
        };
        return Choice(discriminator, values);
    }
}
