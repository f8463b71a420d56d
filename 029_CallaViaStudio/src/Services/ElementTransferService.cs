/*
 * Copies scene elements between documents through a versioned JSON package. Capture serializes the
 * chosen elements against the source canvas size, adds their canonicalized animation entries and
 * audio routing, and records that base size. Serialize and Deserialize validate the package and
 * convert it to and from JSON. Restore rebuilds live elements with fresh identifiers, scales
 * geometry and animations from the base size to the target canvas, and applies an optional offset.
 * RestoreStagedAsync first copies each element's resources through a resource batch, and
 * RestoreAsync commits and disposes that batch. Every public entry point runs the same
 * ValidatePackage checks, which include a simulated timing pass over the animations.
 */
using System.Text.Json;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.MathInk;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Serialization;
using CallaVia.Studio.UI.Serialization;
using CallaVia.Studio.Commands;

#pragma warning disable CS1591
namespace CallaVia.Studio.Services;

/// <summary>Serializes selected durable scene elements into an application clipboard package.</summary>
public sealed class ElementTransferService
{
    /// <summary>
    /// Deserialize and ValidatePackage reject any package whose Kind differs from this value by
    /// ordinal comparison.
    /// </summary>
    public const string PackageKind = "callavia/elements";
    /// <summary>
    /// Any other version is rejected, so a change to the package shape needs a new number and
    /// matching read logic.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// These two caps are checked in ValidatePackage before any per-item work, which bounds how
    /// much a pasted package can make the validator and Restore do.
    /// </summary>
    private const int MaximumElementCount = 10_000;
    private const int MaximumAnimationCount = 100_000;
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216, compared with string.Length, so it counts UTF-16 code units
    /// rather than bytes.
    /// </summary>
    internal const int MaximumJsonLength = 16 * 1024 * 1024;
    /// <summary>
    /// Shared across calls; Serialize and Deserialize must use the same options so that a written
    /// package reads back with the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = ProjectSerializer.CreateCompactJsonOptions();
    private readonly IElementSerializer _elementSerializer;
    private readonly IElementFactory _elementFactory;

    /// <summary>
    /// Both collaborators are required. The serializer is used only by Capture, through
    /// CreateSerializer, and the factory is used only by Restore.
    /// </summary>
    public ElementTransferService(IElementSerializer elementSerializer, IElementFactory elementFactory)
    {
        _elementSerializer =
            elementSerializer ?? throw new ArgumentNullException(nameof(elementSerializer));
        _elementFactory = elementFactory ?? throw new ArgumentNullException(nameof(elementFactory));
    }

    /// <summary>Application-default service using the concrete editor serializer and factory.</summary>
    public static ElementTransferService Default { get; } =
        new(new UIElementSerializer(), new UIElementFactory());

    /// <summary>
    /// Packs <paramref name="elements"/> of <paramref name="scene"/> with their animation entries
    /// and the audio buses they route to; an element without its own resource base path takes
    /// <paramref name="resourceBasePath"/>.
    /// </summary>
    public ElementTransferPackage Capture(
        AudioRoutingConfiguration routing,
        Scene scene,
        IReadOnlyCollection<SceneElement> elements,
        string? resourceBasePath)
    {
        ArgumentNullException.ThrowIfNull(routing);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(elements);
        // The source canvas size is stored in the package as BaseWidth and BaseHeight. Restore
        // divides the target size by it to get the scale factors.
        var size = scene.Metadata.Size;
        // Each element is serialized in the coordinate frame of this scene's canvas size.
        var serializer = CreateSerializer(size);
        // The resource base path falls back in order: the element's own path, then the caller's
        // path, then an empty string. SetResourceBasePath ignores the empty string when restoring.
        var items = elements
            .Select(element => new ElementTransferItem(
                serializer.SerializeElement(element),
                GetResourceBasePath(element) ?? resourceBasePath ?? string.Empty))
            .ToList();
        // The snapshot covers only animations of the selected element ids. Canonicalizing
        // renumbers them from 1, and it drops time references that the copy can no longer satisfy.
        var animations = CanonicalizeAnimations(
            AnimationUndoSnapshot.CaptureForElements(scene, elements.Select(element => element.Id)));
        return new ElementTransferPackage(
            PackageKind,
            CurrentVersion,
            size.Width,
            size.Height,
            items,
            animations,
            AudioRoutingTransfer.Capture(routing, elements));
    }

    public string Serialize(ElementTransferPackage package)
    {
        // Validating before writing makes an invalid package fail at copy time rather than when it
        // is pasted.
        ValidatePackage(package);
        return JsonSerializer.Serialize(package, JsonOptions);
    }

    public ElementTransferPackage Deserialize(string json)
    {
        // Blank or whitespace text is reported as an empty clipboard with the same exception type
        // as every other read failure.
        if (string.IsNullOrWhiteSpace(json))
            throw new JsonException("Буфер обмена пуст.");
        // The length limit is checked before parsing, so an oversized clipboard never reaches the
        // JSON reader.
        if (json.Length > MaximumJsonLength)
            throw new JsonException(
                $"Пакет элементов превышает {MaximumJsonLength} символов.");
        // The JSON literal null deserializes to a null package, which is turned into an exception
        // here.
        var package = JsonSerializer.Deserialize<ElementTransferPackage>(json, JsonOptions)
            ?? throw new JsonException("Пакет элементов не прочитан.");
        ValidatePackage(package);
        return package;
    }

    public ElementTransferResult Restore(
        ElementTransferPackage package,
        Size2D targetSize,
        Vector2D? offset)
    {
        ArgumentNullException.ThrowIfNull(package);
        // The target size must be finite and positive because it feeds the scale factors below.
        ValidatePackage(package);
        ValidateSize(targetSize.Width, targetSize.Height, "целевой");

        var items = package.Items;
        // Maps each source element id to its new id. MathInk remapping and animation remapping
        // both read it after the loop.
        var idMap = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keeps copied groups together: every item that shares a source group id gets the same new
        // group id. The id is formatted with "N" (32 hex digits, no hyphens), while element ids
        // use the default hyphenated format.
        var groupIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var restored = new List<SceneElement>(items.Count);
        // For example, a base of 1920x1080 pasted onto 960x540 gives scaleX = scaleY = 0.5.
        // Validation guarantees that both divisors are positive.
        var scaleX = targetSize.Width / package.BaseWidth;
        var scaleY = targetSize.Height / package.BaseHeight;

        foreach (var sourceItem in items)
        {
            // A fresh id is assigned to every item, so pasting the same package twice never
            // collides with the existing elements.
            var newId = Guid.NewGuid().ToString();
            var dto = sourceItem.Element with { Id = newId };
            // A null result means the factory does not recognize the element type, and the whole
            // restore fails instead of skipping that element.
            var element = _elementFactory.CreateElement(dto, targetSize)
                ?? throw new JsonException($"Неизвестный или неподдерживаемый тип элемента '{dto.Type}'.");
            // The key is the id stored in the package, not the renamed DTO id, because animations
            // and dependencies refer to the old id.
            idMap[sourceItem.Element.Id] = newId;
            if (element.GroupId is { } sourceGroupId)
            {
                if (!groupIdMap.TryGetValue(sourceGroupId, out var newGroupId))
                {
                    newGroupId = Guid.NewGuid().ToString("N");
                    groupIdMap[sourceGroupId] = newGroupId;
                }

                element.GroupId = newGroupId;
            }

            // Scaling runs before the offset is applied, so the offset is expressed in
            // target-canvas units and is not scaled.
            ScaleElementForTargetCanvas(element, sourceItem.Element, scaleX, scaleY);
            SetResourceBasePath(element, sourceItem.ResourceBasePath);

            if (offset is { } value)
                element.Move(value);

            restored.Add(element);
        }

        // Math-ink dependencies are rewritten to the new ids first. Reconcile then runs over the
        // restored set only.
        MathInkAnswerBinding.RemapCopiedDependencies(restored, idMap);
        MathInkAnswerBinding.Reconcile(restored);
        // Animations get the same id map, scale and offset as the elements, so spatial keyframes
        // stay aligned with the moved bounds.
        var animations = RemapAnimations(package.Animations, idMap, scaleX, scaleY, offset);
        return new ElementTransferResult(restored, animations);
    }

    /// <summary>Copies resources into the target document and restores live elements atomically.</summary>
    public async Task<ElementTransferResult> RestoreAsync(
        ElementTransferPackage package,
        Size2D targetSize,
        ProjectStorageContext sourceContext,
        ProjectStorageContext targetContext,
        IProjectResourceTransfer resourceTransfer,
        Vector2D? offset)
    {
        // These checks repeat in the token overload, but they let this overload fail before it
        // awaits anything.
        ArgumentNullException.ThrowIfNull(sourceContext);
        ArgumentNullException.ThrowIfNull(targetContext);
        ArgumentNullException.ThrowIfNull(resourceTransfer);
        return await RestoreAsync(
            package,
            targetSize,
            sourceContext,
            targetContext,
            resourceTransfer,
            offset,
            CancellationToken.None);
    }

    /// <summary>
    /// Cancellation is observed only while staging. Once resources are committed, the result is
    /// returned whatever the token says.
    /// </summary>
    public async Task<ElementTransferResult> RestoreAsync(
        ElementTransferPackage package,
        Size2D targetSize,
        ProjectStorageContext sourceContext,
        ProjectStorageContext targetContext,
        IProjectResourceTransfer resourceTransfer,
        Vector2D? offset,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourceContext);
        ArgumentNullException.ThrowIfNull(targetContext);
        ArgumentNullException.ThrowIfNull(resourceTransfer);
        // Any exception while staging means the batch has already been disposed by
        // RestoreStagedAsync, so nothing is left to clean up here.
        var staged = await RestoreStagedAsync(
            package, targetSize, sourceContext, targetContext, resourceTransfer, offset, cancellationToken);
        try
        {
            // Commit happens before the result is returned. If commit throws, the finally block
            // still disposes the batch and no result escapes.
            staged.CommitResources();
            return staged.Result;
        }
        finally
        {
            await staged.DisposeAsync();
        }
    }

    /// <summary>
    /// On success the caller owns the returned staged result: it must commit the resources if it
    /// keeps the elements, and dispose the result in every case.
    /// </summary>
    public async Task<StagedElementTransferResult> RestoreStagedAsync(
        ElementTransferPackage package,
        Size2D targetSize,
        ProjectStorageContext sourceContext,
        ProjectStorageContext targetContext,
        IProjectResourceTransfer resourceTransfer,
        Vector2D? offset,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(sourceContext);
        ArgumentNullException.ThrowIfNull(targetContext);
        ArgumentNullException.ThrowIfNull(resourceTransfer);
        ValidatePackage(package);
        // Cancellation and closed contexts are checked before BeginBatch, so no batch exists yet
        // if either check throws.
        cancellationToken.ThrowIfCancellationRequested();
        sourceContext.ThrowIfClosed();
        targetContext.ThrowIfClosed();
        var resourceBatch = resourceTransfer.BeginBatch(sourceContext, targetContext);
        var copiedItems = new List<ElementTransferItem>(package.Items.Count);
        try
        {
            // Resources are copied one item at a time, and the token is checked between items.
            foreach (var item in package.Items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var copied = await resourceBatch
                    .CopyElementAsync(item.Element, item.ResourceBasePath, cancellationToken);
                // Each copied DTO now points at resources in the target document, so its base path
                // is replaced by the target context's path.
                copiedItems.Add(item with { Element = copied, ResourceBasePath = targetContext.ResourceBasePath });
            }

            // Restore runs on a copy of the package whose items hold the copied DTOs. The original
            // package is left unchanged.
            return new StagedElementTransferResult(Restore(package with { Items = copiedItems }, targetSize, offset), resourceBatch);
        }
        catch
        {
            // On any failure, including cancellation or a Restore exception, the batch is disposed
            // here and then the exception is rethrown.
            await resourceBatch.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// When the injected serializer is a UIElementSerializer, a new one sized to the scene is
    /// created for each call, so the shared instance's slide size is never changed. Any other
    /// serializer is used as it is.
    /// </summary>
    private IElementSerializer CreateSerializer(Size2D size)
    {
        return _elementSerializer is UIElementSerializer
            ? new UIElementSerializer
            {
                SlideWidth = size.Width,
                SlideHeight = size.Height
            }
            : _elementSerializer;
    }

    private static List<AnimationEntryDto> RemapAnimations(
        IReadOnlyList<AnimationEntryDto> animations,
        IReadOnlyDictionary<string, string> elementIdMap,
        double scaleX,
        double scaleY,
        Vector2D? offset)
    {
        // With no animations, RemapEntryIdentities and the rest of the remapping are skipped.
        if (animations.Count == 0)
            return [];
        // Entry identities are rewritten through the element id map and then sorted by Order
        // before renumbering.
        var canonical = AnimationSerialization.RemapEntryIdentities(animations, elementIdMap)
            .OrderBy(entry => entry.Order)
            .ToList();
        // Maps each old Order to its 1-based position. For example, orders 3, 7 and 9 become 1, 2
        // and 3.
        var oldToNewOrder = canonical
            .Select((entry, index) => (entry.Order, Value: index + 1))
            .ToDictionary(pair => pair.Order, pair => pair.Value);
        var result = new List<AnimationEntryDto>(canonical.Count);
        for (var i = 0; i < canonical.Count; i++)
        {
            var entry = canonical[i];
            var transformed = TransformSpatialAnimation(entry, scaleX, scaleY, offset);
            // A TriggerRefOrder whose old order is not among the remapped entries is set to null
            // rather than left pointing at a stale position.
            result.Add(transformed with
            {
                Order = i + 1,
                TriggerRefOrder = entry.TriggerRefOrder is { } oldRef && oldToNewOrder.TryGetValue(oldRef, out var newRef)
                    ? newRef
                    : null
            });
        }

        return result;
    }

    private static AnimationEntryDto TransformSpatialAnimation(
        AnimationEntryDto entry,
        double scaleX,
        double scaleY,
        Vector2D? offset)
    {
        var dx = offset?.X ?? 0;
        var dy = offset?.Y ?? 0;
        // AnchorBounds is treated as [x, y, width, height]. The position is scaled and offset,
        // while the size is only scaled. For example, with a scale of 0.5 and an offset of (20,
        // 0), [100, 40, 200, 80] becomes [70, 20, 100, 40]. Arrays of any other length pass
        // through unchanged.
        double[]? anchor = entry.AnchorBounds is { Length: 4 } bounds
            ? [bounds[0] * scaleX + dx, bounds[1] * scaleY + dy, bounds[2] * scaleX, bounds[3] * scaleY]
            : entry.AnchorBounds;
        var timelines = entry.Timelines.Select(timeline => TransformSpatialTimeline(timeline, scaleX, scaleY, dx, dy)).ToList();
        return entry with { AnchorBounds = anchor, Timelines = timelines };
    }

    private static AnimationTimelineDto TransformSpatialTimeline(
        AnimationTimelineDto timeline,
        double scaleX,
        double scaleY,
        double dx,
        double dy)
    {
        // Only the four Bounds property paths are spatial. Width and Height get no translation,
        // and every other path gets the identity (scale 1, translation 0).
        var (scale, translation) = timeline.PropertyPath switch
        {
            "Bounds.X" => (scaleX, dx),
            "Bounds.Y" => (scaleY, dy),
            "Bounds.Width" => (scaleX, 0d),
            "Bounds.Height" => (scaleY, 0d),
            _ => (1d, 0d)
        };
        // When the transform is the identity within 1e-12, the original timeline object is
        // returned without copying its keyframes.
        if (Math.Abs(scale - 1d) < 1e-12 && Math.Abs(translation) < 1e-12)
            return timeline;

        var frames = timeline.KeyFrames
            .Select(keyFrame => keyFrame with { Value = TransformNumericValue(keyFrame.Value, scale, translation) })
            .ToList();
        return timeline with { KeyFrames = frames };
    }

    /// <summary>
    /// Each numeric result is a double whatever type came in, so an int or JSON-number keyframe
    /// comes back as a boxed double. Non-numeric values are returned unchanged.
    /// </summary>
    private static object? TransformNumericValue(object? value, double scale, double translation)
    {
        // Keyframes read from JSON arrive as JsonElement, so numbers in that form have to be
        // unpacked before scaling.
        if (value is JsonElement { ValueKind: JsonValueKind.Number } element
            && element.TryGetDouble(out var parsed))
            return parsed * scale + translation;
        return value switch
        {
            double number => number * scale + translation,
            float number => number * scale + translation,
            byte number => number * scale + translation,
            sbyte number => number * scale + translation,
            short number => number * scale + translation,
            ushort number => number * scale + translation,
            int number => number * scale + translation,
            long number => number * scale + translation,
            uint number => number * scale + translation,
            ulong number => number * scale + translation,
            decimal number => (double)number * scale + translation,
            _ => value
        };
    }

    /// <summary>
    /// Renumbers entries to 1..n in Order sequence. A WithPrevious or AfterPrevious trigger is kept
    /// only when it refers to an earlier entry that is present and of the same EffectiveKind;
    /// otherwise it becomes OnClick with no reference. Duplicate Order values make ToDictionary
    /// throw.
    /// </summary>
    internal static List<AnimationEntryDto> CanonicalizeAnimations(IReadOnlyList<AnimationEntryDto> animations)
    {
        var canonical = animations.OrderBy(static entry => entry.Order).ToList();
        var byOldOrder = canonical.ToDictionary(static entry => entry.Order);
        var oldToNew = canonical
            .Select(static (entry, index) => (entry.Order, Value: index + 1))
            .ToDictionary(static pair => pair.Order, static pair => pair.Value);
        var result = new List<AnimationEntryDto>(canonical.Count);
        for (var index = 0; index < canonical.Count; index++)
        {
            var entry = canonical[index];
            // Property-sequence entries are only renumbered. Their trigger and reference are kept
            // exactly as they are.
            if (entry.IsPropertySequence)
            {
                result.Add(entry with { Order = index + 1 });
                continue;
            }

            var isTimeGrouped = (AnimationTrigger)entry.Trigger is
                AnimationTrigger.WithPrevious or AnimationTrigger.AfterPrevious;
            // For example, an entry at old order 5 with AfterPrevious referring to order 2 of the
            // same kind keeps its trigger, and its reference is renumbered through oldToNew. A
            // reference to order 4 that was not captured turns the entry into OnClick.
            var hasAmbiguousTimeReference =
                isTimeGrouped
                && entry.TriggerRefOrder is { } refOrder
                && refOrder < entry.Order
                && byOldOrder.TryGetValue(refOrder, out var referenced)
                && referenced.EffectiveKind == entry.EffectiveKind
                && oldToNew.ContainsKey(refOrder);

            // A trigger that is neither time-grouped nor resolvable keeps its value, but
            // TriggerRefOrder is always cleared unless the reference was kept.
            result.Add(entry with
            {
                Order = index + 1,
                Trigger = hasAmbiguousTimeReference
                    ? entry.Trigger
                    : isTimeGrouped
                        ? (int)AnimationTrigger.OnClick
                        : entry.Trigger,
                TriggerRefOrder = hasAmbiguousTimeReference ? oldToNew[entry.TriggerRefOrder!.Value] : null
            });
        }

        return result;
    }

    /// <summary>
    /// Geometric elements have their endpoints, callout and curve control point scaled, and the
    /// bounds are then replaced with the scaled DTO rectangle. The only exception is the callout or
    /// arrowhead case below, which keeps the recomputed bounds and returns early.
    /// </summary>
    private static void ScaleElementForTargetCanvas(
        SceneElement element,
        SceneElementDto sourceDto,
        double scaleX,
        double scaleY)
    {
        if (element.Properties is GeometricProperties geometric)
        {
            // The bounds computed from the geometry are compared with the DTO's stored rectangle
            // within 1e-6. Only geometry that still agrees with its stored bounds takes the
            // recentring path below.
            var originalBounds = geometric.ComputeBounds(element.Type);
            var unchanged =
                Math.Abs(originalBounds.X - sourceDto.X) < 0.000001
                && Math.Abs(originalBounds.Y - sourceDto.Y) < 0.000001
                && Math.Abs(originalBounds.Width - sourceDto.Width) < 0.000001
                && Math.Abs(originalBounds.Height - sourceDto.Height) < 0.000001;

            // Callout width and height are scaled by the absolute scale factors so that a negative
            // scale cannot produce a negative size. Offsets and points keep the sign of the scale.
            geometric.TransformGeometry(
                geometric.StartX * scaleX,
                geometric.StartY * scaleY,
                geometric.EndX * scaleX,
                geometric.EndY * scaleY,
                geometric.CalloutWidth * Math.Abs(scaleX),
                geometric.CalloutHeight * Math.Abs(scaleY),
                geometric.CalloutOffsetX * scaleX,
                geometric.CalloutOffsetY * scaleY,
                geometric.HasCurve ? geometric.CurveControlPoint.X * scaleX : null,
                geometric.HasCurve ? geometric.CurveControlPoint.Y * scaleY : null);

            // Callouts and arrowheads can make the computed bounds differ from a plain scaled
            // rectangle, so the new bounds are taken from the geometry. The element is then
            // shifted to keep its rotated center where the scaled DTO center would be.
            if (unchanged
                && (geometric.HasCallout && geometric.CalloutWidth > 0 && geometric.CalloutHeight > 0
                    || geometric.StartArrowheadLength is not null || geometric.EndArrowheadLength is not null))
            {
                var transformedBounds = geometric.ComputeBounds(element.Type);
                // The center difference is the recomputed bounds center minus the scaled DTO
                // center, for example 2 units in x when a callout widens the right side.
                var centerDx = transformedBounds.X + transformedBounds.Width / 2
                    - (sourceDto.X + sourceDto.Width / 2) * scaleX;
                var centerDy = transformedBounds.Y + transformedBounds.Height / 2
                    - (sourceDto.Y + sourceDto.Height / 2) * scaleY;
                var rotation = element.Rotation * Math.PI / 180;
                // The correction is R(rotation)·c − c, where c is the center difference. For
                // example, with a rotation of 90 degrees and c = (2, 0), the element moves by (−2,
                // 2). With no rotation, the correction is (0, 0).
                var correctionX = centerDx * (Math.Cos(rotation) - 1) - centerDy * Math.Sin(rotation);
                var correctionY = centerDx * Math.Sin(rotation) + centerDy * (Math.Cos(rotation) - 1);
                element.Bounds = transformedBounds;
                element.Move(new Vector2D(correctionX, correctionY));
                return;
            }
        }

        // The non-geometric path, and the geometric path that falls through, both scale the DTO
        // rectangle component-wise. For example, (100, 50, 200, 80) at a scale of 0.5 becomes (50,
        // 25, 100, 40).
        element.Bounds = new Rect2D(
            sourceDto.X * scaleX,
            sourceDto.Y * scaleY,
            sourceDto.Width * scaleX,
            sourceDto.Height * scaleY);
        // Strokes with erase contours recompute their visible bounds after a real rescale. At a
        // scale of 1 on both axes this step is skipped.
        if (element.Properties is StrokeProperties stroke && stroke.EraseContourCount > 0
            && (scaleX != 1 || scaleY != 1))
            StrokeVisibleBounds.Update(element);
    }

    /// <summary>
    /// Only these property types carry a resource base path. Every other element yields null, and
    /// Capture then falls back to the caller's path.
    /// </summary>
    private static string? GetResourceBasePath(SceneElement element)
    {
        return element.Properties switch
        {
            ImageProperties image => image.ResourceBasePath,
            TextProperties text => text.ResourceBasePath,
            MediaProperties media => media.ResourceBasePath,
            CameraProperties camera => camera.ResourceBasePath,
            Model3DProperties model => model.ResourceBasePath,
            NativeModel3DProperties model => model.ResourceBasePath,
            _ => null
        };
    }

    private static void SetResourceBasePath(SceneElement element, string? resourceBasePath)
    {
        // Null or empty paths, including the empty-string fallback written by Capture, leave the
        // element's own path untouched.
        if (string.IsNullOrEmpty(resourceBasePath))
            return;
        Project.ApplyResourceBasePath(element, resourceBasePath);
    }

    /// <summary>
    /// Throws JsonException on the first rule a package breaks. The rules cover kind, version, base
    /// size, collection presence and size caps, unique non-blank element ids with finite
    /// non-negative geometry, and animation fields, values and references. A simulated schedule
    /// must also fit in TimeSpan.
    /// </summary>
    private static void ValidatePackage(ElementTransferPackage? package)
    {
        // The package's audio buses are merged into a throwaway default configuration, so any
        // error Merge raises on the bus list comes out during validation. The merged result is not
        // kept.
        if (package is not null)
            AudioRoutingTransfer.Merge(AudioRoutingConfiguration.CreateDefault(), package.AudioBuses);
        if (package is null)
            throw new JsonException("Пакет элементов отсутствует.");
        if (!string.Equals(package.Kind, PackageKind, StringComparison.Ordinal))
            throw new JsonException($"Неизвестный формат буфера обмена '{package.Kind}'.");
        if (package.Version != CurrentVersion)
            throw new JsonException($"Версия пакета элементов {package.Version} не поддерживается.");
        ValidateSize(package.BaseWidth, package.BaseHeight, "исходный");
        if (package.Items is null)
            throw new JsonException("В пакете отсутствует список элементов.");
        if (package.Animations is null)
            throw new JsonException("В пакете отсутствует список анимаций.");
        if (package.Items.Count > MaximumElementCount)
            throw new JsonException($"Пакет содержит больше {MaximumElementCount} элементов.");
        if (package.Animations.Count > MaximumAnimationCount)
            throw new JsonException($"Пакет содержит больше {MaximumAnimationCount} анимаций.");

        // Element ids are collected so that every animation can be checked against an element in
        // the same package.
        var elementIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in package.Items)
        {
            if (item?.Element is null)
                throw new JsonException("Пакет содержит пустой элемент.");
            if (string.IsNullOrWhiteSpace(item.Element.Id))
                throw new JsonException("Элемент без идентификатора.");
            if (!elementIds.Add(item.Element.Id))
                throw new JsonException($"Пакет содержит повторяющийся идентификатор элемента '{item.Element.Id}'.");
            if (string.IsNullOrWhiteSpace(item.Element.Type))
                throw new JsonException($"Элемент '{item.Element.Id}' не содержит тип.");
            ValidateFinite(item.Element.X, "x");
            ValidateFinite(item.Element.Y, "y");
            ValidateFinite(item.Element.Width, "width");
            ValidateFinite(item.Element.Height, "height");
            if (item.Element.Width < 0 || item.Element.Height < 0)
                throw new JsonException($"Элемент '{item.Element.Id}' содержит отрицательный размер.");
        }

        var animationIds = new HashSet<string>(StringComparer.Ordinal);
        var animationOrders = new HashSet<int>();
        for (var index = 0; index < package.Animations.Count; index++)
        {
            var animation = package.Animations[index];
            if (animation is null)
                throw new JsonException("Пакет содержит пустую анимацию.");
            if (string.IsNullOrWhiteSpace(animation.Id) || !animationIds.Add(animation.Id))
                throw new JsonException($"Анимация содержит пустой или повторяющийся идентификатор '{animation.Id}'.");
            if (!elementIds.Contains(animation.ElementId))
                throw new JsonException($"Анимация '{animation.Id}' ссылается на отсутствующий элемент.");
            if (string.IsNullOrWhiteSpace(animation.PresetId))
                throw new JsonException($"Анимация '{animation.Id}' не содержит presetId.");
            if (!Enum.IsDefined((AnimationPresetKind)animation.Kind)
                || !AnimationSerialization.IsKnownPlaybackMode(animation.PlaybackMode)
                || !Enum.IsDefined((AnimationTrigger)animation.Trigger))
                throw new JsonException($"Анимация '{animation.Id}' содержит неизвестный kind или trigger.");
            // Orders must equal list position plus one, so a valid package always has orders 1..n
            // with no gaps. RemapAnimations and the schedule pass rely on this.
            if (animation.Order != index + 1 || !animationOrders.Add(animation.Order))
                throw new JsonException($"Анимация '{animation.Id}' нарушает канонический порядок.");
            ValidateFinite(animation.DurationMs, "durationMs");
            ValidateFinite(animation.DelayMs, "delayMs");
            // Times must be non-negative and no larger than TimeSpan.MaxValue in milliseconds, so
            // the schedule pass can convert them.
            if (animation.DurationMs < 0 || animation.DelayMs < 0
                || animation.DurationMs > TimeSpan.MaxValue.TotalMilliseconds
                || animation.DelayMs > TimeSpan.MaxValue.TotalMilliseconds)
                throw new JsonException($"Анимация '{animation.Id}' содержит недопустимое время.");
            var anchorBounds = animation.AnchorBounds;
            if (anchorBounds is not null)
            {
                // Anchor bounds use the same [x, y, width, height] layout that
                // TransformSpatialAnimation scales. Only the last two values must be non-negative,
                // because the position may be negative.
                if (anchorBounds.Length != 4)
                    throw new JsonException($"Анимация '{animation.Id}' содержит некорректный anchorBounds.");
                foreach (var value in anchorBounds)
                    ValidateFinite(value, "anchorBounds");
                if (anchorBounds[2] < 0 || anchorBounds[3] < 0)
                    throw new JsonException($"Анимация '{animation.Id}' содержит отрицательный anchor size.");
            }

            if (animation.Timelines is null)
                throw new JsonException($"Анимация '{animation.Id}' не содержит timelines.");
            foreach (var timeline in animation.Timelines)
            {
                if (timeline is null || string.IsNullOrWhiteSpace(timeline.PropertyPath) || timeline.KeyFrames is null)
                    throw new JsonException($"Анимация '{animation.Id}' содержит некорректный timeline.");
                if (timeline.ValueType is not ("float" or "double" or "string"
                    or "int" or "byte" or "bool" or "color-rgba"))
                    throw new JsonException($"Анимация '{animation.Id}' содержит неизвестный valueType '{timeline.ValueType}'.");
                // A font scale timeline must be of type float, and each keyframe value below must
                // lie between 0.01 and 100 after conversion to float.
                if (timeline.PropertyPath == "Properties.FontScale" && timeline.ValueType != "float")
                    throw new JsonException("Animation font scale requires a float timeline.");
                foreach (var keyFrame in timeline.KeyFrames)
                {
                    if (keyFrame is null)
                        throw new JsonException($"Анимация '{animation.Id}' содержит пустой keyframe.");
                    ValidateFinite(keyFrame.TimeMs, "timeMs");
                    if (keyFrame.TimeMs < 0 || keyFrame.TimeMs > TimeSpan.MaxValue.TotalMilliseconds)
                        throw new JsonException($"Анимация '{animation.Id}' содержит недопустимое время keyframe.");
                    ValidateAnimationValue(timeline.ValueType, keyFrame.Value, animation.Id);
                    if (timeline.PropertyPath == "Properties.FontScale"
                        && (!TryGetFiniteNumber(keyFrame.Value, out var fontScale)
                            || (float)fontScale < 0.01f || (float)fontScale > 100f))
                        throw new JsonException("Animation font scale must be between 1% and 10000%.");
                    // Bezier handles must be four finite values within float range, so they can be
                    // narrowed to float without becoming infinite.
                    if (keyFrame.BezierHandles is { } handles)
                    {
                        if (handles.Length != 4)
                            throw new JsonException($"Анимация '{animation.Id}' содержит некорректные bezier handles.");
                        foreach (var value in handles)
                        {
                            ValidateFinite(value, "bezier");
                            if (Math.Abs(value) > float.MaxValue)
                                throw new JsonException($"Анимация '{animation.Id}' содержит слишком большой bezier handle.");
                        }
                    }
                    // Enable flags are only meaningful together with a full set of handles: two
                    // sides need four handle components.
                    if (keyFrame.BezierEnabled is { } sides
                        && (sides.Length != 2 || keyFrame.BezierHandles is not { Length: 4 }))
                        throw new JsonException(
                            "Bezier enable flags require two sides and four handle components.");
                }
            }
        }
        // Safe to build because order uniqueness was checked above. References are resolved by
        // order value, not by list index.
        var animationByOrder = package.Animations.ToDictionary(entry => entry.Order);
        foreach (var animation in package.Animations)
        {
            // Property sequences must not use positional TriggerRefOrder, and the other entries
            // must not use ReferenceEntryId. The two reference styles are never mixed within one
            // entry.
            if (animation.IsPropertySequence)
            {
                if (animation.TriggerRefOrder is not null)
                    throw new JsonException("V2 animations require stable references, not positional references.");
                continue;
            }

            if (animation.ReferenceEntryId is not null)
                throw new JsonException("Stable animation references require V2 playback.");

            var trigger = (AnimationTrigger)animation.Trigger;
            var requiresReference =
                trigger is AnimationTrigger.WithPrevious or AnimationTrigger.AfterPrevious;
            if (!requiresReference && animation.TriggerRefOrder is not null)
                throw new JsonException(
                    $"Анимация '{animation.Id}' содержит ссылку для trigger без explicit reference.");
            if (requiresReference)
            {
                // A WithPrevious or AfterPrevious reference must point to a strictly earlier order
                // that exists. For example, order 4 may refer to order 2, but not to order 4 or
                // order 6.
                if (animation.TriggerRefOrder is not { } reference
                    || reference >= animation.Order
                    || !animationByOrder.TryGetValue(reference, out var referenced))
                    throw new JsonException(
                        $"Анимация '{animation.Id}' содержит отсутствующую или forward trigger-ссылку.");
                // A reference must stay within the same EffectiveKind, because the schedule pass
                // keeps a separate timeline for each kind.
                if (referenced.EffectiveKind != animation.EffectiveKind)
                    throw new JsonException(
                        $"Анимация '{animation.Id}' содержит cross-phase trigger-ссылку.");
                if (animation.TriggerRefOrder == animation.Order)
                    throw new JsonException($"Анимация '{animation.Id}' не может ссылаться сама на себя.");
            }
        }
        ValidateAnimationSchedule(package.Animations);
    }

    /// <summary>
    /// Property-sequence packages are checked through a real store's schedule diagnostics.
    /// Otherwise each entry's start and finish are simulated in order, and an entry that would end
    /// past TimeSpan.MaxValue makes validation fail.
    /// </summary>
    private static void ValidateAnimationSchedule(IReadOnlyList<AnimationEntryDto> animations)
    {
        AnimationSerialization.ValidateCompatibility(animations);
        if (animations.Any(static entry => entry.IsPropertySequence))
        {
            var store = new SceneAnimationStore();
            AnimationSerialization.ImportEntries(store, animations);
            if (store.Schedule.Diagnostics.Any(item => item.Code == "ANIM_TIMING_OVERFLOW"))
                throw new JsonException("Animation schedule exceeds supported timing.");
            return;
        }

        // Start and finish are tracked for each order, the latest entry for each kind, and the
        // furthest finish for each kind. A kind with no earlier entry reads the default of (zero,
        // zero).
        var entryByOrder = new Dictionary<int, (TimeSpan Start, TimeSpan Finish)>();
        var previousByKind = new Dictionary<int, (TimeSpan Start, TimeSpan Finish)>();
        var maximumByKind = new Dictionary<int, TimeSpan>();
        foreach (var entry in animations)
        {
            // The effective duration is the larger of the declared duration and the latest
            // keyframe time. For example, a 300 ms entry with a keyframe at 450 ms counts as 450
            // ms.
            var declaredDuration = CreateValidatedTimeSpan(entry.DurationMs, "durationMs");
            var delay = CreateValidatedTimeSpan(entry.DelayMs, "delayMs");
            var resultantDuration = declaredDuration;
            foreach (var timeline in entry.Timelines)
            {
                foreach (var keyFrame in timeline.KeyFrames)
                {
                    var keyFrameDuration = CreateValidatedTimeSpan(keyFrame.TimeMs, "timeMs");
                    if (keyFrameDuration > resultantDuration)
                        resultantDuration = keyFrameDuration;
                }
            }

            previousByKind.TryGetValue(entry.EffectiveKind, out var previous);
            // For example, if the previous entry of the same kind ran from 0 to 500 ms, an
            // AfterLastEntry entry with a delay of 100 and a duration of 300 starts at 500 and
            // finishes at 900. The recorded start excludes the delay.
            var triggerBase = (AnimationTrigger)entry.Trigger switch
            {
                AnimationTrigger.WithLastEntry => previous.Start,
                AnimationTrigger.AfterAllEntries when entry.PlaybackMode == 1
                    => maximumByKind.GetValueOrDefault(entry.EffectiveKind),
                AnimationTrigger.AfterAllEntries or AnimationTrigger.AfterLastEntry => previous.Finish,
                AnimationTrigger.WithPrevious when entry.TriggerRefOrder is { } previousOrder => entryByOrder[previousOrder].Start,
                AnimationTrigger.AfterPrevious when entry.TriggerRefOrder is { } previousOrder => entryByOrder[previousOrder].Finish,
                _ => TimeSpan.Zero
            };
            // Finish is base plus delay plus duration, checked for overflow before any ticks are
            // added.
            var finish = AddTimeSpansChecked(triggerBase, delay, resultantDuration, entry.Id);
            var current = (Start: triggerBase, Finish: finish);
            entryByOrder[entry.Order] = current;
            previousByKind[entry.EffectiveKind] = current;
            if (finish > maximumByKind.GetValueOrDefault(entry.EffectiveKind))
                maximumByKind[entry.EffectiveKind] = finish;
        }
    }

    /// <summary>
    /// TimeSpan.FromMilliseconds throws OverflowException for out-of-range values. The exception is
    /// rewrapped so that callers see only JsonException.
    /// </summary>
    private static TimeSpan CreateValidatedTimeSpan(double milliseconds, string name)
    {
        try
        {
            return TimeSpan.FromMilliseconds(milliseconds);
        }
        catch (OverflowException exception)
        {
            throw new JsonException($"Значение '{name}' выходит за диапазон TimeSpan.", exception);
        }
    }

    /// <summary>
    /// Subtracting each addend from the remaining headroom before adding keeps the tick sum from
    /// wrapping past long.MaxValue. The inputs here are non-negative because earlier validation
    /// rejects negative times.
    /// </summary>
    private static TimeSpan AddTimeSpansChecked(
        TimeSpan start,
        TimeSpan delay,
        TimeSpan span,
        string animationId)
    {
        var maximumOffset = TimeSpan.MaxValue.Ticks - start.Ticks;
        if (delay.Ticks > maximumOffset)
            throw new JsonException($"Анимация '{animationId}' переполняет временную шкалу.");
        maximumOffset -= delay.Ticks;
        if (span.Ticks > maximumOffset)
            throw new JsonException($"Анимация '{animationId}' переполняет временную шкалу.");
        return new TimeSpan(start.Ticks + delay.Ticks + span.Ticks);
    }

    private static void ValidateAnimationValue(string valueType, object? value, string animationId)
    {
        // Integer types require a whole value within range. For example, 3.5 fails for int, and
        // 300 fails for byte because it exceeds 255.
        var valid = valueType switch
        {
            "float" => TryGetFiniteNumber(value, out var number)
                && Math.Abs(number) <= float.MaxValue,
            "double" => TryGetFiniteNumber(value, out _),
            "int" => TryGetFiniteNumber(value, out var number)
                && number is >= int.MinValue and <= int.MaxValue
                && Math.Truncate(number) == number,
            "byte" => TryGetFiniteNumber(value, out var number)
                && number is >= byte.MinValue and <= byte.MaxValue
                && Math.Truncate(number) == number,
            "color-rgba" => IsAnimationColor(value),
            "bool" => value is bool || value is JsonElement
            {
                ValueKind: JsonValueKind.True or JsonValueKind.False
            },
            "string" => value is string or JsonElement { ValueKind: JsonValueKind.String },
            _ => false
        };
        if (!valid)
            throw new JsonException(
                $"Анимация '{animationId}' содержит значение, несовместимое с '{valueType}'.");
    }

    /// <summary>
    /// Accepts a ColorRgba value, or a string (plain or JSON) that ColorRgba.FromHex parses. Only
    /// ArgumentException and FormatException count as an invalid color; any other exception
    /// propagates.
    /// </summary>
    private static bool IsAnimationColor(object? value)
    {
        if (value is ColorRgba)
            return true;
        var hex = value switch
        {
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            string text => text,
            _ => null
        };
        if (hex is null)
            return false;
        try
        {
            _ = ColorRgba.FromHex(hex);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false, with number set to 0, for non-numeric values. It also returns false for NaN
    /// and infinities, even though they are numeric, because of the finiteness check.
    /// </summary>
    private static bool TryGetFiniteNumber(object? value, out double number)
    {
        double? converted = value switch
        {
            byte item => item,
            sbyte item => item,
            short item => item,
            ushort item => item,
            int item => item,
            uint item => item,
            long item => item,
            ulong item => item,
            float item => item,
            double item => item,
            decimal item => (double)item,
            JsonElement { ValueKind: JsonValueKind.Number } item when item.TryGetDouble(out var parsed) => parsed,
            _ => null
        };
        number = converted ?? 0;
        return converted.HasValue && double.IsFinite(number);
    }

    /// <summary>
    /// The name is only a label used in messages, distinguishing the source canvas from the target
    /// canvas. Zero, negative and non-finite sizes are rejected because they would be scale-factor
    /// divisors.
    /// </summary>
    private static void ValidateSize(double width, double height, string name)
    {
        ValidateFinite(width, name + " width");
        ValidateFinite(height, name + " height");
        if (width <= 0 || height <= 0)
            throw new JsonException(name + " размер канваса должен быть положительным.");
    }

    /// <summary>
    /// double.IsFinite rejects NaN and both infinities. Every coordinate and time check in this
    /// class goes through here.
    /// </summary>
    private static void ValidateFinite(double value, string name)
    {
        if (!double.IsFinite(value))
            throw new JsonException($"Поле '{name}' должно быть конечным числом.");
    }
}
