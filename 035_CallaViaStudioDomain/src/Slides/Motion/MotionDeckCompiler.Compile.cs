/*
 * Turns a JSON motion deck spec into compiled scenes, image asset bindings, findings and deck
 * info. Compile checks the input size, JSON depth, string encoding and contract first. It then
 * builds one scene per slide from an optional template plus overlay elements and compiles each
 * slide's tracks against a per-slide map of element slot IDs. Element, track and scene identities
 * all come from a "deck/slide" prefix, so compiling the same spec again gives the same IDs and
 * GUIDs. Spec and JSON errors come back as a compilation with no scenes and a single finding;
 * cancellation is not caught and reaches the caller.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Domain.Slides.Motion;

public static partial class MotionDeckCompiler
{
    public static MotionCompilation Compile(string json, CancellationToken cancellationToken = default)
    {
        // Checked before parsing, so a request that is already cancelled does no work;
        // OperationCanceledException is not caught below.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Blank, whitespace-only and oversized input all fail here, before parsing; for null
            // input the finding reports "null" as the actual value.
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumJsonLength)
                throw Invalid("SPEC_SIZE", "$", "Nonempty JSON within the input budget",
                    $"1..{MaximumJsonLength} characters", json?.Length.ToString(CultureInfo.InvariantCulture) ?? "null");
            // Nesting deeper than MaximumDepth makes Parse throw JsonException, which the handler
            // below turns into an INVALID_JSON finding.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = MaximumDepth });
            // Runs before contract validation, so a string with a broken surrogate escape is
            // reported as INVALID_UNICODE with its path, not as some later failure.
            ValidateUnicode(document.RootElement, "$", cancellationToken);
            Contract.Value.Validate(new(document.RootElement, "$"), cancellationToken);
            var root = new Reader(document.RootElement, "$");
            var assets = ReadAssets(root.Required("assets"), cancellationToken);
            var bindings = ImmutableArray.CreateBuilder<MotionAssetBinding>();
            var findings = ImmutableArray.CreateBuilder<MotionFinding>();
            // Shared by every slide, unlike the per-slide maps created inside the loop.
            var contentSources = new Dictionary<string, MotionContentSource>(StringComparer.Ordinal);
            var deck = root.Required("deck");
            var deckId = deck.Required("id").String();
            var canvas = deck.Required("canvas");
            var size = new Size2D(canvas.Required("width").Double(), canvas.Required("height").Double());
            var slideReaders = root.Required("slides").Items();
            var scenes = ImmutableArray.CreateBuilder<Scene>(slideReaders.Length);
            var slides = ImmutableArray.CreateBuilder<MotionSlideInfo>(slideReaders.Length);
            // Slide IDs are compared ordinally, so "Intro" and "intro" count as different slides.
            var slideIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var source in slideReaders)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var slideId = source.Required("id").String();
                if (!slideIds.Add(slideId))
                    throw Invalid("DUPLICATE_ID", source.Path + ".id", "Slide IDs must be unique", "unique id", slideId);
                // For deck "d1" and slide "s2" the prefix is "d1/s2", which gives element IDs such
                // as "d1/s2/element/title" and track IDs such as "d1/s2/track/t1".
                var prefix = deckId + "/" + slideId;
                var duration = source.Required("durationMs").Double();
                var composition = source.Required("composition");
                var scene = composition.Optional("template") is { } templateReader
                    ? CompileTemplate(templateReader, source.Required("title").String(), prefix, size)
                    : new Scene();
                // Derived only from the deck and slide IDs, so the scene GUID stays the same
                // across compilations of the same spec.
                scene.Metadata.Id = StableGuid(prefix);
                scene.Metadata.Title = source.Required("title").String();
                scene.Metadata.Size = size;
                scene.Metadata.BackgroundColor = source.Required("background").Color();
                // Template elements are keyed by their Name (their slot), while overlay elements
                // are keyed by their spec id, so a track's targetId can point at either. A
                // template element without a name throws InvalidOperationException, which no
                // handler here catches.
                var sceneElementIdsBySlot = new Dictionary<string, SceneElement>(StringComparer.Ordinal);
                foreach (var element in scene.Elements)
                    sceneElementIdsBySlot.Add(element.Name
                        ?? throw new InvalidOperationException("Template element has no slot identity."), element);
                foreach (var elementReader in composition.Optional("elements")?.Items() ?? [])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var element = CompileElement(elementReader, prefix, size);
                    var specId = elementReader.Required("id").String();
                    // Fails when an overlay id repeats an earlier overlay id or matches a template
                    // slot name.
                    if (!sceneElementIdsBySlot.TryAdd(specId, element))
                        throw Invalid("DUPLICATE_ID", elementReader.Path + ".id", "Element IDs must be unique within the slide", "unique id", specId);
                    // The binding uses the prefixed element ID, not the spec id.
                    if (element.Type == ElementType.Image)
                        bindings.Add(BindImageAsset(elementReader, element.Id, assets));
                    scene.AddElement(element);
                }
                // Checked after template and overlay elements are merged, so the budget covers
                // their combined total.
                if (sceneElementIdsBySlot.Count > MaximumElements)
                    throw Invalid("COMPLEXITY_LIMIT", composition.Path, "Combined template and overlay exceeds element budget",
                        $"0..{MaximumElements} elements", sceneElementIdsBySlot.Count.ToString(CultureInfo.InvariantCulture));
                ApplySlideContentEvidence(source.Optional("contentEvidence"),
                    sceneElementIdsBySlot, contentSources, findings, cancellationToken);
                var timeline = source.Required("timeline");
                var playbackMode = timeline.Required("playbackMode").String();
                var trackIds = new HashSet<string>(StringComparer.Ordinal);
                var trackReaderPathsByEntryId = new Dictionary<string, string>(StringComparer.Ordinal);
                // ValidateSchedule reads the schedule only after this scope has been disposed,
                // once the deferral is over.
                using (scene.AnimationStore.DeferScheduleUpdates())
                    foreach (var trackReader in timeline.Required("tracks").Items())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var trackId = trackReader.Required("id").String();
                        // Track IDs only need to be unique within one slide, because the set is
                        // rebuilt for each slide.
                        if (!trackIds.Add(trackId))
                            throw Invalid("DUPLICATE_ID", trackReader.Path + ".id", "Track IDs must be unique", "unique id", trackId);
                        var targetId = trackReader.Required("targetId").String();
                        if (!sceneElementIdsBySlot.TryGetValue(targetId, out var target))
                            throw Invalid("TARGET_MISSING", trackReader.Path + ".targetId",
                                "Animation target does not exist", "element id in this slide", targetId);
                        // The callback maps a track reference into the same prefixed form as this
                        // track's own ID.
                        var track = CompileTrack(trackReader, target, prefix + "/track/" + trackId, playbackMode, duration, size,
                            reference => prefix + "/track/" + reference);
                        // Lets schedule validation report an error at the spec path of the track
                        // that caused it.
                        trackReaderPathsByEntryId.Add(track.Id, trackReader.Path);
                        scene.AnimationStore.AddEntry(track);
                    }
                ValidateSchedule(scene.AnimationStore.Schedule, trackReaderPathsByEntryId, duration);
                scene.Metadata.Transition = CompileTransition(source.Required("transition"), duration);
                CompilePresenter(source.Optional("presenter"), scene, sceneElementIdsBySlot);
                // Layout problems are added as findings rather than thrown, so compilation goes
                // on.
                findings.AddRange(PresenterLayoutValidator.Validate(scene, cancellationToken));
                scenes.Add(scene);
                slides.Add(new MotionSlideInfo(slideId, scene.Metadata.Id, duration, playbackMode));
            }
            // Transitions are checked once across the whole scene list, after all slides are
            // built.
            findings.AddRange(PresenterLayoutValidator.ValidateTransitions(
                scenes.ToImmutable(), SceneTransitionSettings.Cut, cancellationToken));
            return new MotionCompilation(scenes.ToImmutable(), findings.ToImmutable(), new MotionDeckInfo(deckId,
                deck.Required("title").String(), deck.Required("locale").String(),
                new MotionCanvasInfo(size.Width, size.Height), canvas.Required("fps").Double(), slides.ToImmutable()))
            {
                Assets = bindings.ToImmutable()
            };
        }
        catch (SpecException error)
        {
            // Only the first spec error is reported, and deck info is null.
            return new MotionCompilation(ImmutableArray<Scene>.Empty,
                ImmutableArray.Create(error.Finding), null);
        }
        catch (JsonException error)
        {
            // JsonException may have no path, in which case the finding points at the root "$".
            return new MotionCompilation(ImmutableArray<Scene>.Empty,
                ImmutableArray.Create(new MotionFinding("INVALID_JSON", "error", error.Path ?? "$",
                    "The spec is not valid bounded JSON.", "JSON object, maximum depth 32",
                    "parse failure", "Correct JSON syntax and nesting.")), null);
        }
    }
    /// <summary>
    /// Builds one element with ID prefix + "/element/" + id and Name set to the semantic role.
    /// "text" and "image" get their own properties, "line" and "ellipse" map to Line and Circle,
    /// and any other type becomes a Rectangle with geometry properties.
    /// </summary>
    static SceneElement CompileElement(Reader source, string prefix, Size2D size)
    {
        var id = source.Required("id").String();
        var type = source.Required("type").String();
        var role = source.Required("semanticRole").String();
        var bounds = CompileBounds(source.Required("bounds"), size);
        IElementProperties properties;
        ElementType elementType;
        if (string.Equals(type, "text", StringComparison.Ordinal))
        {
            properties = new TextProperties { WrapEnabled = true };
            elementType = ElementType.Text;
        }
        else if (string.Equals(type, "image", StringComparison.Ordinal))
        {
            properties = CompileImageProperties(source);
            elementType = ElementType.Image;
        }
        else
        {
            properties = CompileGeometry(type, source.Required("content"), bounds);
            elementType = type switch { "line" => ElementType.Line, "ellipse" => ElementType.Circle, _ => ElementType.Rectangle };
        }
        // The cast truncates fractional values, so a zIndex of 2.9 becomes 2.
        var zIndex = source.Required("zIndex").Double();
        var element = new SceneElement(prefix + "/element/" + id, elementType, bounds, properties)
        {
            ZIndex = (int)zIndex,
            Name = role
        };
        ApplyPatchStyle(element, source.Required("style"));
        if (string.Equals(type, "line", StringComparison.Ordinal)
            && properties is GeometricProperties line)
        {
            var content = source.Required("content");
            // A control point is rejected only when lineRouting is present and not "curved";
            // leaving the routing out is allowed.
            if (content.Optional("controlPoint") is not null
                && source.Required("style").Optional("lineRouting") is { } routing
                && !string.Equals(routing.String(), "curved", StringComparison.Ordinal))
                throw Invalid("LINE_CONTROL", routing.Path,
                    "An explicit quadratic control conflicts with this routing",
                    "curved or omitted lineRouting", routing.String());
            ApplyLineControl(line, content, bounds);
        }
        // Assigned after the style and line steps, so the element always ends up with the bounds
        // compiled from the spec.
        element.Bounds = bounds;
        if (source.Optional("pivot") is { } pivot)
            element.Pivot = new Point2D(pivot.Required("x").Double(), pivot.Required("y").Double());
        if (source.Optional("clips") is { } clips)
            element.Clips = CompileClips(clips);
        if (properties is TextProperties textPatch)
            ApplyTextContent(textPatch, source.Required("content"));
        if (source.Optional("group") is { } group)
            ApplyGroup(element, group, StableGuid(prefix).ToString());
        return element;
    }
    /// <summary>
    /// With "normalized" units, values are scaled by the canvas size; any other unit uses a factor
    /// of 1. On a 1920×1080 canvas, normalized x must lie in [-4, 4] and x = 0.5 becomes 960. With
    /// unscaled units the limits are ±7680 and ±4320. Width and height must be at least 0.0001 in
    /// spec units.
    /// </summary>
    static Rect2D CompileBounds(Reader bounds, Size2D size)
    {
        var unit = bounds.Required("unit").String();
        var unitWidth = string.Equals(unit, "normalized", StringComparison.Ordinal) ? size.Width : 1;
        var unitHeight = string.Equals(unit, "normalized", StringComparison.Ordinal) ? size.Height : 1;
        // Reveal animations and storyboards may deliberately move an object a
        // few canvas lengths beyond the frame.  Keeping coordinates finite
        // avoids double overflow without rejecting that authoring intent.
        var maximumDisplacementWidth = size.Width * 4 / unitWidth;
        var maximumDisplacementHeight = size.Height * 4 / unitHeight;
        return new Rect2D(
            bounds.Required("x").Number(-maximumDisplacementWidth, maximumDisplacementWidth) * unitWidth,
            bounds.Required("y").Number(-maximumDisplacementHeight, maximumDisplacementHeight) * unitHeight,
            bounds.Required("w").Number(0.0001, maximumDisplacementWidth) * unitWidth,
            bounds.Required("h").Number(0.0001, maximumDisplacementHeight) * unitHeight);
    }
    /// <summary>
    /// Deterministic: a fixed namespace string plus the identity is hashed with SHA-256, and the
    /// first 16 of the 32 hash bytes become the GUID.
    /// </summary>
    static Guid StableGuid(string identity)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("callavia-motion/2.0/" + identity));
        return new Guid(hash.AsSpan(0, 16));
    }
    /// <summary>
    /// Walks the whole JSON tree and decodes every string, building paths such as
    /// "$.slides[0].title". Numbers, booleans and nulls are skipped. The innermost failing string
    /// is reported, because the SpecException thrown there is not an InvalidOperationException and
    /// so passes through the outer catch blocks.
    /// </summary>
    static void ValidateUnicode(JsonElement value, string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    _ = value.GetString();
                    break;
                case JsonValueKind.Object:
                    foreach (var property in value.EnumerateObject())
                        ValidateUnicode(property.Value, path + "." + property.Name, cancellationToken);
                    break;
                case JsonValueKind.Array:
                    var index = 0;
                    foreach (var item in value.EnumerateArray())
                        ValidateUnicode(item, $"{path}[{index++}]", cancellationToken);
                    break;
            }
        }
        catch (InvalidOperationException)
        {
            throw Invalid("INVALID_UNICODE", path, "Malformed Unicode escape", "paired Unicode surrogates", "invalid string encoding");
        }
    }
    /// <summary>
    /// A missing easing means linear. "cubicBezier" uses the four control values narrowed to float,
    /// "hold" uses the shared hold instance, and any other type is looked up in NativeEasings.
    /// </summary>
    static IEasing CompileEasing(Reader? optional)
    {
        if (optional is not { } easing) return BuiltInEasing.Linear;
        var type = easing.Required("type").String();
        if (string.Equals(type, "cubicBezier", StringComparison.Ordinal))
            return new SplineEasing(
                (float)easing.Required("x1").Double(),
                (float)easing.Required("y1").Double(),
                (float)easing.Required("x2").Double(),
                (float)easing.Required("y2").Double());
        return string.Equals(type, "hold", StringComparison.Ordinal)
            ? HoldEasing.Instance
            : BuiltInEasing.For(NativeEasings[type]);
    }
    /// <summary>
    /// Every finding built here has severity "error" and a remedy made from its path and the
    /// expected value, such as "Set $.slides[1].id to unique id."
    /// </summary>
    static SpecException Invalid(string code, string path, string message, string expected, string actual)
        => new(new MotionFinding(code, "error", path, message, expected, actual, $"Set {path} to {expected}."));
    /// <summary>
    /// Returns the bounded, ID-only patch contract for a model tool.
    /// </summary>
    public static JsonObject GetPatchSchema()
    {
        // The exported contract gets schema metadata added here, including a description of each
        // patch operation's effects for the consuming tool.
        var schema = PatchContract.Value.Export();
        schema["$schema"] = "https://json-schema.org/draft/2020-12/schema";
        schema["title"] = "CallaVia native Motion patch 2.0";
        schema["description"] = "Typed operations on exact native IDs. setText clears rich runs/paragraphs; setTextContent replaces text and all rich ranges. Existing source evidence becomes stale. setStyle uses native typography, shape and image framing properties; changing horizontalAlignment also updates existing paragraph alignment. setGroup changes a flat selection group; setLine replaces normalized endpoints within current bounds; setPath replaces native vector commands; setPivot changes the normalized rotation anchor; setClips replaces the intersecting native vector clip chain ([] clears it). setContentEvidence replaces or clears source bindings without proving factual truth. Track upsert preserves target, order and folder; interactive branches are unsupported. No resource paths or JSON pointers. Host must clone the scene before compilation and discard the detached copy on failure.";
        return schema;
    }
}
