using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.UI.Serialization;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>
/// Applies AI-tool motion specs and patches to the active presentation as one undoable command, and
/// exports a scene as JSON. Every scene copy is capped by element count, animation count, memory
/// estimate and a 4 MiB serialized size.
/// </summary>
internal sealed class McpMotionDocumentService
{
    private readonly McpDocumentMutationService _mutations;
    /// <summary>
    /// NaN and Infinity are written as named string literals instead of making serialization throw.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotOptions = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
    /// <summary>
    /// 4 MiB is 4,194,304 bytes, shared by every snapshot and by GetScene output.
    /// </summary>
    private const int MaximumSnapshotBytes = 4 * 1024 * 1024;

    public McpMotionDocumentService(Func<PresentationDocumentSession?> getActiveDocument)
        : this(new McpDocumentMutationService(getActiveDocument))
    {
    }

    internal McpMotionDocumentService(McpDocumentMutationService mutations) => _mutations = mutations;

    internal McpDocumentMutationService Mutations => _mutations;
    public McpMotionContext GetContext() => _mutations.GetContext();

    public McpMotionApplyResult Apply(McpMotionApplyRequest request, MotionCompilation compilation, CancellationToken cancellationToken)
    {
        var preparation = Prepare(request, compilation, cancellationToken);
        // A non-null result means Prepare already rejected the request or returned a stored
        // outcome, so nothing is executed.
        if (preparation.Result is { } early) return early;
        return _mutations.Execute(MutationRequest(request), (document, validate) =>
        {
            var sourceScene = document.Project.CurrentScene;
            // Prepare compared the token earlier, but the document can change before Execute runs,
            // so it is compared again inside the mutation.
            ValidateComposition(document, sourceScene, request.CompositionToken);
            var resolved = McpMotionCameraPreservation.Prepare(
                document, compilation, request.Mode, cancellationToken);
            if (!resolved.Success)
                throw new McpDocumentMutationRejectedException(resolved.Findings);
            return CreateMotionPlan(document, resolved, request.Mode, "Motion deck", compositionValidation =>
            {
                // The composition token is checked again after the command's own validation, so a
                // camera or presenter change made between planning and publication still rejects
                // the commit.
                validate(compositionValidation);
                ValidateComposition(document, sourceScene, request.CompositionToken);
            }, cancellationToken);
        }, cancellationToken);
    }

    internal MotionPreparation Prepare(
        McpMotionApplyRequest request,
        MotionCompilation compilation,
        CancellationToken cancellationToken)
    {
        var prepared = _mutations.Prepare(MutationRequest(request), cancellationToken);
        // Prepare is relied on to supply a document even when it returns a result.
        var document = prepared.Document!;
        if (prepared.Result is not null) return new(document, prepared.Result);
        // Any mode other than these three is rejected here, so CreateMotionPlan treats everything
        // that is not replace or append as upsert.
        if (request.Mode is not ("append" or "upsert" or "replace"))
            return new(document, _mutations.Rejected(document, "APPLY_MODE", "$.mode", "append | upsert | replace", request.Mode));
        if (!compilation.Success)
            return new(document, new(false, false, _mutations.Token(document), document.Project.ContentVersion,
                System.Array.Empty<Guid>(), compilation.Findings));
        if (request.CompositionToken is not null)
        {
            var current = document.Project.CurrentScene;
            if (current is null || request.CompositionToken != McpCompositionContextService.Fingerprint(document, current))
                return new(document, _mutations.Rejected(document, "COMPOSITION_CONFLICT", "$.compositionToken",
                    "current active-slide composition token", "camera, presenter region or active slide changed"));
        }
        if (request.Mode == "append")
        {
            // Append refuses to duplicate an existing slide ID. Upsert is the mode that overwrites
            // a matching ID.
            var ids = compilation.Scenes.Select(scene => scene.Metadata.Id).ToHashSet();
            if (document.Project.Scenes.Any(scene => ids.Contains(scene.Metadata.Id)))
                return new(document, _mutations.Rejected(document, "SLIDE_ID_CONFLICT", "$.specJson",
                    "new slide IDs for append; use upsert to replace matching IDs", "existing slide ID"));
        }
        return new(document, null);
    }

    /// <summary>
    /// A missing idempotency key is sent as an empty string. The payload serializes mode,
    /// composition token and spec together under the "motion_apply" operation.
    /// </summary>
    private static McpDocumentMutationRequest MutationRequest(McpMotionApplyRequest request)
        => new(request.DocumentToken, request.ExpectedRevision, request.IdempotencyKey ?? string.Empty,
            "motion_apply", JsonSerializer.Serialize(new
            {
                request.Mode,
                request.CompositionToken,
                request.SpecJson
            }));

    private static void ValidateComposition(
        PresentationDocumentSession document,
        Domain.Project.Scene? sourceScene,
        string? token)
    {
        if (token is null)
            return;
        if (sourceScene is null ||
            token != McpCompositionContextService.Fingerprint(document, sourceScene))
            throw new McpDocumentMutationRejectedException(
                "COMPOSITION_CONFLICT",
                "$.compositionToken",
                "unchanged inspected composition through publication",
                "camera or presenter region changed");
    }

    private static McpDocumentMutationPlan CreateMotionPlan(
        PresentationDocumentSession document, MotionCompilation compilation, string mode, string description,
        Action<bool> validate, CancellationToken cancellationToken, bool changed = true)
    {
        // This ordered copy of the old deck is what the command restores on undo.
        var before = document.Project.Scenes.ToArray();
        var replacements = compilation.Scenes.ToDictionary(scene => scene.Metadata.Id);
        // Upsert keeps the deck order and swaps matching IDs in place, then adds the new scenes at
        // the end. For example, deck [A,B,C] with compiled [B',D] becomes [A,B',C,D].
        var scenes = mode switch
        {
            "replace" => compilation.Scenes.ToArray(),
            "append" => before.Concat(compilation.Scenes).ToArray(),
            _ => before.Select(scene => replacements.GetValueOrDefault(scene.Metadata.Id, scene))
                .Concat(compilation.Scenes.Where(scene => before.All(old => old.Metadata.Id != scene.Metadata.Id))).ToArray()
        };
        // Presenter layout is checked only on compiled scenes. Transitions are checked over the
        // whole resulting deck, with the compiled IDs marked as changed.
        var presenterFindings = compilation.Scenes.SelectMany(scene =>
            PresenterLayoutValidator.Validate(scene, cancellationToken, document.Project.PinnedElements)).ToArray();
        if (presenterFindings.Any(finding => finding.Severity == "error"))
            throw new McpDocumentMutationRejectedException(presenterFindings);
        var settings = new SceneTransitionSettings(
            document.Project.TransitionType, document.Project.TransitionDurationMs,
            document.Project.TransitionEasing, document.Project.TransitionDirection);
        var transitionFindings = PresenterLayoutValidator.ValidateTransitions(
            scenes, settings, cancellationToken, compilation.Scenes.Select(scene => scene.Metadata.Id).ToHashSet());
        if (transitionFindings.Any(finding => finding.Severity == "error"))
            throw new McpDocumentMutationRejectedException(transitionFindings);
        // The current slide stays selected if it still exists. Otherwise the first scene is
        // selected, or null when the deck is empty.
        var first = scenes.FirstOrDefault(scene => scene.Metadata.Id == document.Project.CurrentScene?.Metadata.Id)
            ?? scenes.FirstOrDefault();
        var plan = new McpDocumentMutationPlan(new SlideCollectionChangeCommand(
            document.Project, before, scenes, document.Project.CurrentScene,
            document.Project.AudioRouting, description, first, document.SlideSelection,
            CompositionValidation: validate),
            compilation.Scenes.Select(scene => scene.Metadata.Id).ToArray(),
            changed);
        // The same finding can come from compilation and from validation, so duplicates are
        // removed.
        plan = plan with { Findings = compilation.Findings.AddRange(presenterFindings)
            .AddRange(transitionFindings).Distinct().ToImmutableArray() };
        return plan;
    }

    internal sealed record MotionPreparation(PresentationDocumentSession Document, McpMotionApplyResult? Result);

    public McpMotionApplyResult Patch(McpMotionPatchRequest request, CancellationToken cancellationToken)
    {
        var mutation = new McpDocumentMutationRequest(
            request.DocumentToken, request.ExpectedRevision, request.IdempotencyKey ?? string.Empty,
            "motion_patch", request.PatchJson, request.SlideId);
        return _mutations.Execute(mutation,
            (document, validate) => CreatePatchPlan(document, request, validate, cancellationToken),
            cancellationToken);
    }

    private static McpDocumentMutationPlan CreatePatchPlan(
        PresentationDocumentSession document, McpMotionPatchRequest request, Action<bool> validate,
        CancellationToken cancellationToken)
    {
        McpDocumentMutationRejectedException Reject(string code, string path, string message, string expected) =>
            new(new[]
            {
                new MotionFinding(
                    code,
                    "error",
                    path,
                    message,
                    expected,
                    "patch rejected",
                    "Read motion_get_scene and repair the patch; use the current document revision.")
            });
        try
        {
            var source = document.Project.Scenes.FirstOrDefault(scene => scene.Metadata.Id == request.SlideId)
                ?? throw Reject("SLIDE_MISSING", "$.slideId", "Native slide is absent", "existing native slide ID");
            ValidateSnapshotBudget(source);
            // The serializer needs this slide's own size, so element geometry round-trips at the
            // same scale.
            var serializer = new UIElementSerializer { SlideWidth = source.Metadata.Size.Width, SlideHeight = source.Metadata.Size.Height };
            var sourceDto = source.ToDtoWithCancellation(serializer, cancellationToken);
            // The bytes are thrown away. This call only makes an oversized scene throw
            // SnapshotBudgetException before deserialization starts.
            SnapshotBytes(sourceDto);
            // The patch runs against a deserialized copy, so a rejected or cancelled patch leaves
            // the live scene untouched.
            var snapshot = new Domain.Serialization.ProjectDeserializer(new Serialization.UIElementFactory())
                .CreateScene(sourceDto, new(source.Metadata.Size.Width, source.Metadata.Size.Height), cancellationToken);
            // Upsert matches by scene ID, so a copy with a different ID would be added as a new
            // slide instead of replacing the source.
            if (snapshot.Metadata.Id != source.Metadata.Id)
                throw Reject("SNAPSHOT_IDENTITY", "$.slideId", "Native snapshot changed the scene identity", "stable native scene identity");
            // Deserialized elements need the document's resource base path before they are
            // serialized or compared.
            foreach (var element in snapshot.Elements)
                Domain.Project.Project.ApplyResourceBasePath(element, document.StorageContext.ResourceBasePath);
            // The element hashes below are keyed by ID, and the restore step looks up source
            // elements by ID. Duplicate IDs would make both ambiguous.
            if (snapshot.Elements.Select(element => element.Id).Distinct(StringComparer.Ordinal).Count() != snapshot.Elements.Count)
                throw Reject("DUPLICATE_ID", "$.slideId", "Native scene has ambiguous element IDs", "unique native element IDs");
            var beforeSceneHash = System.Security.Cryptography.SHA256.HashData(SnapshotBytes(
                snapshot.ToDtoWithCancellation(serializer, cancellationToken)));
            var originalElements = snapshot.Elements.ToDictionary(
                element => element.Id,
                element => System.Security.Cryptography.SHA256.HashData(SnapshotBytes(
                    serializer.SerializeElement(element))),
                StringComparer.Ordinal);
            var compilation = MotionDeckCompiler.CompilePatch(snapshot, request.PatchJson, cancellationToken, document.Project.PinnedElements);
            if (!compilation.Success)
                throw new McpDocumentMutationRejectedException(compilation.Findings);
            var afterSceneHash = System.Security.Cryptography.SHA256.HashData(SnapshotBytes(
                snapshot.ToDtoWithCancellation(serializer, cancellationToken)));
            // Elements whose serialized hash did not change are swapped back to the live instances
            // from the source scene. Untouched elements therefore keep their identity in the
            // committed scene. Only elements the patch altered stay as snapshot copies.
            foreach (var element in snapshot.Elements.ToArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (originalElements[element.Id].SequenceEqual(
                    System.Security.Cryptography.SHA256.HashData(SnapshotBytes(
                        serializer.SerializeElement(element)))))
                    snapshot.ReplaceElement(element, source.Elements.Single(item => item.Id == element.Id));
            }
            // The command counts as a change only when the whole-scene hash differs before and
            // after the patch. The patch is still always committed as an upsert of this one scene.
            return CreateMotionPlan(document, compilation, "upsert", "Motion patch", validate, cancellationToken, !beforeSceneHash.SequenceEqual(afterSceneHash));
        }
        catch (Exception exception) when (exception is SnapshotBudgetException or JsonException or NotSupportedException)
        {
            Trace.TraceError("[McpMotionDocumentService] Native snapshot rejected: {0}", exception);
            throw Reject("PATCH_SNAPSHOT", "$", "Native scene cannot be copied within the patch snapshot contract",
                "supported serialization within 4 MiB");
        }
    }

    public JsonElement GetScene(Guid slideId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var document = _mutations.RequireDocument();
        var scene = document.Project.Scenes.FirstOrDefault(item => item.Metadata.Id == slideId)
            ?? throw new ArgumentException("Native slide ID is absent.", nameof(slideId));
        // An oversized scene throws SnapshotBudgetException out of GetScene, because nothing here
        // catches it.
        ValidateSnapshotBudget(scene);
        // The response is built under the same 4 MiB cap by going through SnapshotBytes.
        using var json = JsonDocument.Parse(SnapshotBytes(new
        {
            token = _mutations.Token(document),
            contentVersion = document.Project.ContentVersion,
            slideId,
            title = scene.Metadata.Title,
            size = new { width = scene.Metadata.Size.Width, height = scene.Metadata.Size.Height },
            elements = scene.Elements.Select((element, index) =>
            {
                object? properties = InspectProperties(element.Properties);
                return new
                {
                    id = element.Id,
                    type = element.Type.ToString(),
                    name = element.Name,
                    locked = element.IsLocked,
                    bounds = new { unit = "px", element.Bounds.X, element.Bounds.Y, element.Bounds.Width, element.Bounds.Height },
                    opacity = element.Opacity,
                    rotation = element.Rotation,
                    visible = element.IsVisible,
                    zIndex = element.ZIndex,
                    pivot = new { x = element.Pivot.X, y = element.Pivot.Y },
                    clipGeometry = InspectGeometryJson(element.Clips.CanonicalJson),
                    group = element.GroupId is { } groupId ? new { id = groupId, element.GroupName } : null,
                    properties,
                    contentEvidence = element.Properties is Domain.Elements.TextProperties evidenceText
                        ? MotionContentEvidence.Inspect(
                            element,
                            evidenceText.Text,
                            $"$.elements[{index}].contentEvidence")
                        : null
                };
            }),
            animations = AnimationSerialization.ExportEntries(scene.AnimationStore)
        }));
        // The JsonDocument is disposed on return, so the root must be cloned to stay usable.
        return json.RootElement.Clone();
    }

    private static object? InspectProperties(Domain.Elements.IElementProperties? properties)
    {
        object? result = properties switch
        {
            Domain.Elements.TextProperties text => new
            {
                text = text.Text,
                fontFamily = text.FontFamily,
                fontSize = text.FontSize,
                fontWeight = text.FontWeight,
                fontSlant = text.FontSlant.ToString().ToLowerInvariant(),
                underline = text.IsUnderline,
                strikethrough = text.IsStrikethrough,
                horizontalAlign = text.HAlign switch
                {
                    0 => "left",
                    1 => "center",
                    _ => "right"
                },
                verticalAlign = text.VAlign switch
                {
                    0 => "top",
                    1 => "middle",
                    _ => "bottom"
                },
                letterSpacing = text.LetterSpacing,
                lineSpacing = text.LineSpacing,
                lineHeightFactor = text.LineHeightFactor,
                insetX = text.InsetX,
                insetY = text.InsetY,
                insetOffsetX = text.InsetOffsetX,
                insetOffsetY = text.InsetOffsetY,
                wrapEnabled = text.WrapEnabled,
                clipOverflow = text.ClipOverflow,
                autoFit = text.AutoFit.ToString(),
                kerningMinimumSize = text.KerningMinimumSize,
                runs = text.Runs,
                paragraphs = text.Paragraphs,
                color = $"#{text.ColorR:X2}{text.ColorG:X2}{text.ColorB:X2}{text.ColorA:X2}"
            },
            Domain.Elements.GeometricProperties shape => new
            {
                fill = shape.HasFill
                    ? $"#{shape.FillR ?? 0:X2}{shape.FillG ?? 0:X2}{shape.FillB ?? 0:X2}{shape.FillA ?? 255:X2}"
                    : null,
                stroke = $"#{shape.ColorR:X2}{shape.ColorG:X2}{shape.ColorB:X2}{shape.ColorA:X2}",
                thickness = shape.Thickness,
                shapeKind = shape.ShapeKind.ToString(),
                lineStyle = shape.LineStyle.ToString(),
                vectorPath = shape.VectorPath is { } path ? InspectGeometryJson(path.CanonicalJson) : (System.Text.Json.JsonElement?)null,
                lineRouting = shape.LineRouting.ToString(),
                cornerRadius = shape.CornerRadius,
                start = new { x = shape.StartX, y = shape.StartY },
                end = new { x = shape.EndX, y = shape.EndY },
                startEnding = shape.StartEnding.ToString(),
                endEnding = shape.EndEnding.ToString(),
                hasCurve = shape.HasCurve,
                curveControlPoint = shape.CurveControlPoint
            },
            Domain.Elements.ImageProperties image => new
            {
                stretch = image.Stretch switch
                {
                    2 => "uniform",
                    3 => "uniformToFill",
                    1 => "fill",
                    _ => "none"
                },
                imageMap = new
                {
                    enabled = image.EnableImageMap,
                    currentZoom = image.CurrentZoom,
                    offsetX = image.OffsetX,
                    offsetY = image.OffsetY,
                    minZoom = image.MinZoom,
                    maxZoom = image.MaxZoom
                }
            },
            _ => null
        };
        return result;
    }

    private static JsonElement InspectGeometryJson(string json)
    {
        using var document = JsonDocument.Parse(json);
        // The element is cloned because the parsed document is disposed when this method returns.
        return document.RootElement.Clone();
    }

    private static void ValidateSnapshotBudget(Domain.Project.Scene scene)
    {
        // These limits are checked before any serialization, so very large scenes are refused
        // cheaply.
        if (scene.Elements.Count > 500 ||
            scene.AnimationStore.Entries.Count > 1_000 ||
            Domain.Snapshots.ElementMemoryEstimate.Of(scene.Elements) > 16L * 1024 * 1024)
            throw new SnapshotBudgetException();
    }

    private static byte[] SnapshotBytes<T>(T value)
    {
        using var stream = new SnapshotStream();
        JsonSerializer.Serialize(stream, value, SnapshotOptions);
        return stream.ToArray();
    }

    private sealed class SnapshotBudgetException : InvalidOperationException
    {
        public SnapshotBudgetException()
            : base("Native scene exceeds the bounded snapshot contract.")
        {
        }
    }

    private sealed class SnapshotStream : MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Subtracting Position from the limit, rather than adding count to Position, keeps the
            // comparison from overflowing. At Position = 4,194,294, a 20-byte write is rejected
            // because only 10 bytes are left.
            if (count > MaximumSnapshotBytes - Position)
                throw new SnapshotBudgetException();
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (buffer.Length > MaximumSnapshotBytes - Position)
                throw new SnapshotBudgetException();
            base.Write(buffer);
        }

        public override void WriteByte(byte value)
        {
            // The single-byte path also honours the cap once Position reaches 4 MiB.
            if (Position >= MaximumSnapshotBytes)
                throw new SnapshotBudgetException();
            base.WriteByte(value);
        }
    }
}
