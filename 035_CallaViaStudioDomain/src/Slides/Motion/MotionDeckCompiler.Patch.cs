/*
 * Applies a JSON list of edit operations to a scene the caller has already detached. It returns
 * either that same mutated scene with findings, or no scene with one error finding. The patch is
 * checked before any edit: its size, JSON depth, Unicode and a declarative contract, then the
 * scene's canvas, element and track counts and unique ids. Operations then mutate the scene in
 * order, and every touched track id is recorded. Afterwards the schedule is compared with
 * snapshots taken before the edits, so the patch fails if it breaks untouched dependencies, adds
 * diagnostics or stretches timing; content evidence and presenter layout are then inspected.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Domain.Slides.Motion;

/// <summary>Compiles closed AI delta patches onto one detached copy of the source scene.</summary>
public static partial class MotionDeckCompiler
{
    /// <summary>Compiles a detached scene's patch; the caller receives at most one replacement and never owns persistence.</summary>
    public static MotionCompilation CompilePatch(
        Scene detachedScene,
        string patchJson,
        CancellationToken cancellationToken = default,
        IReadOnlyList<SceneElement>? additionalElements = null)
    {
        ArgumentNullException.ThrowIfNull(detachedScene);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // A null, empty or whitespace-only patch is rejected here together with oversized
            // input, and a null patch reports "null" as the actual length.
            if (string.IsNullOrWhiteSpace(patchJson) || patchJson.Length > MaximumJsonLength)
            {
                throw Invalid(
                    "SPEC_SIZE",
                    "$",
                    "Nonempty JSON within the input budget",
                    $"1..{MaximumJsonLength} characters",
                    patchJson?.Length.ToString(CultureInfo.InvariantCulture) ?? "null");
            }

            // The depth limit makes parsing throw JsonException on deeper nesting, and the catch
            // below turns that into an INVALID_JSON finding instead of letting it propagate.
            using var document = JsonDocument.Parse(
                patchJson,
                new JsonDocumentOptions { MaxDepth = MaximumDepth });
            // Unicode is checked over the whole tree before the contract runs, so contract and
            // operation code only ever see strings that passed this check.
            ValidateUnicode(document.RootElement, "$", cancellationToken);
            var specification = new Reader(document.RootElement, "$");
            // Contract validation covers the whole document before the scene is touched, so a
            // structurally invalid operation fails before any earlier operation mutates anything.
            PatchContract.Value.Validate(specification, cancellationToken);

            // The canvas is also the frame that setBounds and upsertTrack compile against, so a
            // non-finite, zero or oversized size is refused before it can reach those
            // calculations.
            var canvas = detachedScene.Metadata.Size;
            if (!double.IsFinite(canvas.Width) || !double.IsFinite(canvas.Height)
                || canvas.Width <= 0 || canvas.Height <= 0
                || canvas.Width > MaximumWidth || canvas.Height > MaximumHeight)
            {
                throw Invalid(
                    "CANVAS_RANGE",
                    "$",
                    "Scene canvas is outside the authoring budget",
                    $"positive size <= {MaximumWidth}x{MaximumHeight}",
                    "unsupported canvas");
            }
            if (detachedScene.Elements.Count > MaximumElements
                || detachedScene.AnimationStore.Entries.Count > 1_000)
            {
                throw Invalid("COMPLEXITY_LIMIT", "$", "Native scene exceeds the patch budget", "500 elements and 1000 tracks", "scene is too complex");
            }

            // Ordinal lookups by id drive every operation; a duplicate element or track id would
            // make targets ambiguous, so the first repeat aborts the patch.
            var elementsById = new Dictionary<string, SceneElement>(StringComparer.Ordinal);
            foreach (var element in detachedScene.Elements)
            {
                if (!elementsById.TryAdd(element.Id, element))
                {
                    throw Invalid("DUPLICATE_ID", "$", "Native scene contains ambiguous element identities", "unique native ids", element.Id);
                }
            }
            var entriesById = new Dictionary<string, AnimationEntry>(StringComparer.Ordinal);
            foreach (var entry in detachedScene.AnimationStore.Entries)
            {
                if (!entriesById.TryAdd(entry.Id, entry))
                {
                    throw Invalid("DUPLICATE_ID", "$", "Native scene contains ambiguous track identities", "unique native ids", entry.Id);
                }
            }

            var sourceSchedule = detachedScene.AnimationStore.Schedule;
            // Diagnostics and end times are captured before any edit, so later checks can tolerate
            // problems the scene already had and reject only those the patch adds or touches.
            var sourceDiagnostics = sourceSchedule.Diagnostics.ToHashSet();
            var sourceEndTimes = AllSchedules(sourceSchedule)
                .ToDictionary(
                    item => item.Entry.Id,
                    item => item.EndTime,
                    StringComparer.Ordinal);
            // Snapshot of which With/After track depends on which other track, taken before
            // editing and compared with a fresh read after all operations.
            var sourceReferences = ReadPatchReferences(entriesById);
            // Maps each touched track id to the path of the last operation that touched it, so
            // later schedule errors can point at the responsible operation.
            var touchedTracks = new Dictionary<string, string>(StringComparer.Ordinal);
            // Set only by setContentEvidence; it enables the cross-element source conflict check
            // after the loop.
            bool contentReplaced = false;
            // Schedule updates are deferred for the whole batch, and the schedule is read again
            // only after this scope is disposed.
            using (detachedScene.AnimationStore.DeferScheduleUpdates())
            {
            var operations = specification.Required("operations");
            foreach (var operation in operations.Items())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var opToken = operation.Required("op");
                var opName = opToken.String();
                // removeTrack names no element, so the owning element is looked up from the
                // existing track and still has to pass PatchTarget before the entry is removed.
                if (string.Equals(opName, "removeTrack", StringComparison.Ordinal))
                {
                    opToken = operation.Required("trackId");
                    var removeTrackId = opToken.String();
                    if (!entriesById.TryGetValue(removeTrackId, out var currentEntry))
                    {
                        throw Invalid("TRACK_MISSING", operation.Path + ".trackId", "Track does not exist", "existing native track id", removeTrackId);
                    }
                    PatchTarget(elementsById, currentEntry.ElementId, operation.Path);
                    detachedScene.AnimationStore.RemoveEntry(currentEntry);
                    // Removing the id from the local map keeps later operations and the reference
                    // re-read consistent with the store; a second removeTrack for the same id then
                    // fails with TRACK_MISSING.
                    entriesById.Remove(removeTrackId);
                    touchedTracks[removeTrackId] = operation.Path;
                    continue;
                }

                // Track upserts name their element as targetId; every other remaining operation
                // uses elementId.
                opToken = operation.Required(string.Equals(opName, "upsertTrack", StringComparison.Ordinal) ? "targetId" : "elementId");
                var elementId = opToken.String();
                var element = PatchTarget(elementsById, elementId, operation.Path);
                switch (opName)
                {
                    case "setText":
                        if (element.Properties is not TextProperties setTextProperties)
                        {
                            throw Invalid("PROPERTY_TARGET", operation.Path, "Text replacement requires a text element", "text element", element.Type.ToString());
                        }
                        RequireEditableText(setTextProperties, operation.Path);
                        opToken = operation.Required("text");
                        // Plain text replaces all rich content, so runs and paragraphs are cleared
                        // and cannot keep formatting for the old text.
                        setTextProperties.Text = opToken.String();
                        setTextProperties.SetRuns(null);
                        setTextProperties.SetParagraphs(null);
                        break;
                    case "setTextContent":
                        if (element.Properties is not TextProperties setTextContentProperties)
                        {
                            throw Invalid("PROPERTY_TARGET", operation.Path, "Rich content requires a text element", "text element", element.Type.ToString());
                        }
                        RequireEditableText(setTextContentProperties, operation.Path);
                        ApplyTextContent(setTextContentProperties, operation.Required("content"));
                        break;
                    case "setGroup":
                        // The scene id is passed as a string into the group compilation.
                        ApplyGroup(element, operation.Required("group"), detachedScene.Metadata.Id.ToString());
                        break;
                    case "setLine":
                        if (element.Type != ElementType.Line || element.Properties is not GeometricProperties lineProperties)
                        {
                            throw Invalid("PROPERTY_TARGET", operation.Path, "Line geometry requires a line element", "line element", element.Type.ToString());
                        }
                        // Bounds are captured before the endpoint and control edits and reassigned
                        // after them, so the element keeps the frame it had before the operation.
                        var currentLineBounds = element.Bounds;
                        var line = CompileGeometry("line", operation.Required("content"), currentLineBounds);
                        lineProperties.TransformEndpoints(line.StartX, line.StartY, line.EndX, line.EndY);
                        var lineContent = operation.Required("content");
                        var controlPointPresent = lineContent.Optional("controlPoint") is not null;
                        // A quadratic control point is rejected on elbow routing; without a
                        // controlPoint the operation is allowed whatever the routing.
                        if (controlPointPresent
                            && lineProperties.LineRouting == GeometricLineRouting.Elbow)
                        {
                            throw Invalid("LINE_CONTROL", operation.Path, "Elbow routing cannot use a quadratic control", "set lineRouting to curved first", "elbow");
                        }
                        ApplyLineControl(lineProperties, operation.Required("content"), currentLineBounds);
                        element.Bounds = currentLineBounds;
                        break;
                    case "setPivot":
                        var setPivot = operation.Required("pivot");
                        // Pivot coordinates are taken as given; their range is left to the
                        // contract.
                        element.Pivot = new Point2D(
                            setPivot.Required("x").Double(),
                            setPivot.Required("y").Double());
                        break;
                    case "setClips":
                        element.Clips = CompileClips(operation.Required("clips"));
                        break;
                    case "setPath":
                        // Only rectangle elements whose geometric shape kind is Path accept a
                        // vector path; the bounds are reassigned around the change as in setLine.
                        if (element.Type != ElementType.Rectangle
                            || element.Properties is not GeometricProperties pathProperties
                            || pathProperties.ShapeKind != GeometricShapeKind.Path)
                        {
                            throw Invalid("PROPERTY_TARGET", operation.Path, "Path replacement requires a path element", "native path element", element.Type.ToString());
                        }
                        var currentPathBounds = element.Bounds;
                        pathProperties.VectorPath = CompileVectorPath(operation.Required("path"));
                        element.Bounds = currentPathBounds;
                        break;
                    case "setBounds":
                        // Bounds are compiled against the scene canvas, and any error carries the
                        // operation's .bounds path.
                        SetPatchBounds(
                            element,
                            CompileBounds(operation.Required("bounds"), canvas),
                            operation.Path + ".bounds");
                        break;
                    case "setContentEvidence":
                        if (element.Properties is not TextProperties)
                        {
                            throw Invalid("PROPERTY_TARGET", operation.Path, "Content evidence requires native text", "text element", element.Type.ToString());
                        }
                        var evidence = operation.Required("evidence");
                        // An explicit JSON null clears the element's evidence; any other value
                        // replaces it. Both count as a content change for the source check below.
                        if (evidence.Value.ValueKind == JsonValueKind.Null)
                        {
                            MotionContentEvidence.Clear(element);
                        }
                        else
                        {
                            SetContentEvidence(element, evidence, null);
                        }
                        contentReplaced = true;
                        break;
                    case "setStyle":
                        ApplyPatchStyle(element, operation.Required("style"));
                        break;
                    case "upsertTrack":
                        opToken = operation.Required("trackId");
                        var trackId = opToken.String();
                        // A missing id means insert and a found id means replace, but a
                        // replacement must keep the same target element and may not overwrite an
                        // interactive branch entry.
                        entriesById.TryGetValue(trackId, out var current);
                        if (current is not null
                            && !string.Equals(current.ElementId, element.Id, StringComparison.Ordinal))
                        {
                            throw Invalid("TRACK_TARGET", operation.Path + ".targetId", "Upsert must preserve the existing track target", current.ElementId, element.Id);
                        }
                        if (current?.Interaction is not null)
                        {
                            throw Invalid("INTERACTIVE_BRANCH", operation.Path, "Interactive branches require their native editor", "ordinary sequence or lifecycle track", trackId);
                        }
                        if (element.Properties is TextProperties textProps)
                        {
                            opToken = operation.Required("property");
                            var propertyName = opToken.String();
                            // Only these three properties require the text to be editable; other
                            // text-element track properties skip that check.
                            if (propertyName is "fontSize" or "fontScale" or "color")
                            {
                                RequireEditableText(textProps, operation.Path);
                            }
                        }
                        opToken = operation.Required("playbackMode");
                        // References are passed through unchanged by the identity mapping, so
                        // track references are resolved against the ids already in the scene.
                        var track = CompileTrack(operation, element, trackId, opToken.String(), MaximumDuration, canvas, reference => reference);
                        if (current is null)
                        {
                            // The budget is checked only on insert: with 1000 tracks already
                            // present, a new id fails while replacing an existing one still
                            // succeeds.
                            if (entriesById.Count >= 1_000)
                            {
                                throw Invalid("COMPLEXITY_LIMIT", operation.Path, "Track budget exceeded", "at most 1000 tracks", "1001");
                            }
                            detachedScene.AnimationStore.AddEntry(track);
                        }
                        else
                        {
                            // A replacement keeps the folder placement of the track it replaces,
                            // whatever the patch says.
                            track.FolderId = current.FolderId;
                            track.FolderName = current.FolderName;
                            detachedScene.AnimationStore.ReplaceEntry(current, track);
                        }
                        entriesById[trackId] = track;
                        touchedTracks[trackId] = operation.Path;
                        break;
                }
            }
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Example: track B runs After A, and the patch removes A but leaves B alone. B's
            // current reference is null, not "A", so the patch fails. Upserting or removing B in
            // the same patch is accepted, because B is then in touchedTracks.
            var currentReferences = ReadPatchReferences(entriesById);
            foreach (var source in sourceReferences)
            {
                if (entriesById.ContainsKey(source.Key)
                    && !touchedTracks.ContainsKey(source.Key)
                    && !string.Equals(
                        currentReferences.GetValueOrDefault(source.Key),
                        source.Value,
                        StringComparison.Ordinal))
                {
                    throw Invalid(
                        "TRACK_REFERENCED",
                        "$.operations",
                        "Patch invalidates another track's native dependency",
                        "explicitly update or remove dependent track " + source.Key,
                        source.Value);
                }
            }

            var schedule = detachedScene.AnimationStore.Schedule;
            // A diagnostic fails the patch if it is new, compared by the diagnostic type's
            // equality against the snapshot, or if it belongs to a touched track even though it
            // existed before.
            foreach (var diagnostic in schedule.Diagnostics)
            {
                if (!sourceDiagnostics.Contains(diagnostic) || touchedTracks.ContainsKey(diagnostic.EntryId))
                {
                    throw Invalid(
                        diagnostic.Code,
                        touchedTracks.GetValueOrDefault(diagnostic.EntryId, "$.operations"),
                        "Patch introduces or retains an affected invalid schedule",
                        "valid native references and timing",
                        diagnostic.Code);
                }
            }
            // An end time past the limit is kept only for an untouched track that existed before
            // with the same end time. A track that shifted because something it depends on moved
            // still fails.
            foreach (var item in AllSchedules(schedule))
            {
                if (item.EndTime.TotalMilliseconds <= MaximumDuration)
                {
                    continue;
                }
                if (touchedTracks.ContainsKey(item.Entry.Id)
                    || !sourceEndTimes.TryGetValue(item.Entry.Id, out var sourceEnd)
                    || item.EndTime != sourceEnd)
                {
                    throw Invalid(
                        "SLIDE_DURATION",
                        touchedTracks.GetValueOrDefault(item.Entry.Id, "$.operations"),
                        "Patched schedule exceeds the timeline budget",
                        "end time <= 3600000 ms",
                        item.EndTime.TotalMilliseconds.ToString(CultureInfo.InvariantCulture));
                }
            }

            var findings = ImmutableArray.CreateBuilder<MotionFinding>();
            var contentSources = new Dictionary<string, MotionContentSource>(StringComparer.Ordinal);
            // Every text element is inspected, not only patched ones, and its findings are
            // collected whether or not evidence changed.
            foreach (var (elementId, element) in elementsById)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (element.Properties is TextProperties text)
                {
                    // The id is JSON-serialized to make a quoted path; id title gives
                    // $.elements["title"].contentEvidence.
                    var path = "$.elements[" + JsonSerializer.Serialize(elementId) + "].contentEvidence";
                    var inspection = MotionContentEvidence.Inspect(element, text.Text, path);
                    findings.AddRange(inspection.Findings);
                    // Once any evidence changed, the same source id on two text elements must
                    // carry an equal source definition, or the patch fails.
                    if (contentReplaced)
                    {
                        foreach (var source in inspection.Sources)
                        {
                            if (contentSources.TryGetValue(source.Id, out var existing)
                                && existing != source)
                            {
                                throw Invalid(
                                    "CONTENT_SOURCE_CONFLICT",
                                    path,
                                    "A source ID has contradictory locator or excerpt",
                                    "one source definition per id in this scene",
                                    source.Id);
                            }
                            contentSources[source.Id] = source;
                        }
                    }
                }
            }
            // Layout findings also consider elements supplied by the caller that are not in this
            // scene.
            findings.AddRange(PresenterLayoutValidator.Validate(detachedScene, cancellationToken, additionalElements));

            // The single replacement is the same detached instance that was mutated above, not a
            // copy.
            var replacement = ImmutableArray.Create(detachedScene);
            return new MotionCompilation(replacement, findings.ToImmutable(), null);
        }
        catch (SpecException exception)
        {
            return new MotionCompilation(
                ImmutableArray<Scene>.Empty,
                ImmutableArray.Create(exception.Finding),
                null);
        }
        catch (JsonException exception)
        {
            return new MotionCompilation(
                ImmutableArray<Scene>.Empty,
                ImmutableArray.Create(new MotionFinding(
                    "INVALID_JSON",
                    "error",
                    exception.Path ?? "$",
                    "The patch is not valid bounded JSON.",
                    "JSON object, maximum depth 32",
                    "parse failure",
                    "Correct JSON syntax and nesting.")),
                null);
        }
    }

    /// <summary>
    /// Flattens the entry, exit and emphasis lists and every interactive branch's entries into one
    /// sequence of scheduled entries.
    /// </summary>
    private static IEnumerable<EntrySchedule> AllSchedules(AnimationSchedule schedule) =>
        schedule.Entry.Concat(schedule.Exit).Concat(schedule.Emphasis)
            .Concat(schedule.InteractiveById.Values.SelectMany(branch => branch.Entries));

    /// <summary>
    /// Maps each With- or After-triggered entry to the id of the entry it follows, resolved by
    /// explicit id first and otherwise by trigger order. A link is kept only if both entries share
    /// an effective kind and the entry is a sequence or the referenced one has a lower order;
    /// unresolved references are left out. Duplicate Order values make ToDictionary throw
    /// ArgumentException, which the catch clauses above do not convert into a finding.
    /// </summary>
    private static Dictionary<string, string> ReadPatchReferences(Dictionary<string, AnimationEntry> entries)
    {
        var byOrder = entries.Values.ToDictionary(entry => entry.Order);
        var references = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in entries.Values)
        {
            if (entry.Trigger is not (AnimationTrigger.With or AnimationTrigger.After))
            {
                continue;
            }
            AnimationEntry? reference;
            if (entry.ReferenceEntryId is not null)
            {
                entries.TryGetValue(entry.ReferenceEntryId, out reference);
            }
            else if (entry.TriggerRefOrder is int order)
            {
                byOrder.TryGetValue(order, out reference);
            }
            else
            {
                continue;
            }
            if (reference is not null
                && reference.EffectiveKind == entry.EffectiveKind
                && (entry.IsSequence || reference.Order < entry.Order))
            {
                references.Add(entry.Id, reference.Id);
            }
        }
        return references;
    }

    private static ContractNode CreatePatchContract()
    {
        // One 512-character text node is shared by every element and track id field.
        var objectTrackRead = TextValue(512, false);
        // Keyed by op name, so Choice can select the shape of each operation object from its op
        // field.
        var trackOperations = new Dictionary<string, ContractNode>(StringComparer.Ordinal)
        {
            ["setText"] = Obj(
                ("op", EnumValue("setText")),
                ("elementId", objectTrackRead),
                ("text", TextValue(16_384, true))),
            ["setTextContent"] = Obj(
                ("op", EnumValue("setTextContent")),
                ("elementId", objectTrackRead),
                ("content", TextContentContract())),
            ["setGroup"] = Obj(
                ("op", EnumValue("setGroup")),
                ("elementId", objectTrackRead),
                ("group", new NullableContract(GroupContract()))),
            ["setLine"] = Obj(
                ("op", EnumValue("setLine")),
                ("elementId", objectTrackRead),
                ("content", LineContentContract())),
            ["setPath"] = Obj(
                ("op", EnumValue("setPath")),
                ("elementId", objectTrackRead),
                ("path", VectorPathContract())),
            ["setPivot"] = Obj(
                ("op", EnumValue("setPivot")),
                ("elementId", objectTrackRead),
                ("pivot", PivotContract())),
            ["setClips"] = Obj(
                ("op", EnumValue("setClips")),
                ("elementId", objectTrackRead),
                ("clips", ClipsContract())),
            ["setContentEvidence"] = Obj(
                ("op", EnumValue("setContentEvidence")),
                ("elementId", objectTrackRead),
                ("evidence", new NullableContract(ContentEvidenceValueContract()))),
            ["setBounds"] = Obj(
                ("op", EnumValue("setBounds")),
                ("elementId", objectTrackRead),
                ("bounds", BoundsContract())),
            ["setStyle"] = Obj(
                ("op", EnumValue("setStyle")),
                ("elementId", objectTrackRead),
                ("style", StyleContract(TypographyStyleNames
                    .Concat(ShapeStyleNames).Concat(LineStyleNames).Concat(ImageStyleNames)
                    .Concat(CommonStyleNames).Append("zIndex").Distinct(StringComparer.Ordinal).ToArray(), true, true))),
            ["upsertTrack"] = TrackContract(objectTrackRead, true),
            ["removeTrack"] = Obj(
                ("op", EnumValue("removeTrack")),
                ("trackId", objectTrackRead))
        };

        // The root object pins schemaVersion to "2.0" and requires an operations array bounded by
        // 1 and AssetReferenceLength.
        return Obj(
            ("schemaVersion", EnumValue("2.0")),
            ("operations", Arr(Choice("op", trackOperations), 1, AssetReferenceLength)));
    }
}
