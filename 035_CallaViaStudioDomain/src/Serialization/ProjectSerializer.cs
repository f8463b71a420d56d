/*
 * Rebuilds domain projects and scenes from deserialized DTOs, and deep-copies the data that must
 * survive a load/save round trip unchanged. CreatePresentation checks every slide's animations,
 * applies the speaker and teleprompter conversions, then builds each slide through CreateScene.
 * CreateScene works out the slide size, background and identity, and turns each element DTO into a
 * domain element through the element factory. When the factory returns null, the raw DTO is kept
 * as an opaque record instead. Repeated slide ids are replaced with derived ids so that both
 * slides are kept, and Math Ink answer bindings are reconciled only after every element exists.
 * The OpaqueSerializationData helpers copy dictionaries, lists, arrays and JsonElement values, and
 * leave any other value shared with the source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.MathInk;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Domain.Services;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Helpers for restoring and cloning serialized data that is preserved across round trips.
/// </summary>
internal static class OpaqueSerializationData
{
    /// <summary>
    /// Reorders elements to follow sourceIds. Repeated ids are matched in the order they occur, and
    /// elements not matched go at the end in their current order. Example: element ids [b, a, c]
    /// and sourceIds [a, b] give queues b:[0], a:[1], c:[2], so the result is [a, b, c].
    /// </summary>
    public static List<SceneElementDto> RestoreSerializedElementOrder(
        IReadOnlyList<SceneElementDto> elements,
        IReadOnlyList<string> sourceIds)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // With no source order to follow, this returns a copy of the list in its current order.
        if (elements.Count == 0 || sourceIds is null || sourceIds.Count == 0)
            return elements.ToList();

        // Each id maps to a queue of its positions in element order, so the n-th occurrence of an
        // id in sourceIds takes the n-th element with that id.
        var queues = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
        for (var index = 0; index < elements.Count; index++)
        {
            var id = elements[index].Id;
            if (!queues.TryGetValue(id, out var queue))
            {
                queue = new Queue<int>();
                queues.Add(id, queue);
            }
            queue.Enqueue(index);
        }

        var consumed = new bool[elements.Count];
        var result = new List<SceneElementDto>(elements.Count);
        foreach (var id in sourceIds)
        {
            // A source id with no matching element, or with more occurrences than there are
            // elements, is skipped.
            if (!queues.TryGetValue(id, out var queue) || queue.Count == 0)
                continue;
            var index = queue.Dequeue();
            consumed[index] = true;
            result.Add(elements[index]);
        }

        // Keep unknown/conflicting records at their previous relative positions.
        for (var index = 0; index < elements.Count; index++)
        {
            if (!consumed[index])
                result.Add(elements[index]);
        }

        return result;
    }

    /// <summary>
    /// A record `with` expression copies only the top level, so each reference-typed member is
    /// replaced with its own copy. Because ClonePropertyBag turns null into an empty dictionary, a
    /// clone's Properties is never null.
    /// </summary>
    public static SceneElementDto CloneSceneElement(SceneElementDto source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var clone = source with { Resource = CloneResourceReference(source.Resource) };
        clone.ResourceKeys = source.ResourceKeys?.ToArray();
        clone.Properties = ClonePropertyBag(source.Properties);
        clone.ExtensionData = CloneExtensionData(source.ExtensionData);
        return clone;
    }

    /// <summary>
    /// A null source gives an empty list.
    /// </summary>
    public static List<AnimationEntryDto> CloneAnimationEntries(
        IReadOnlyList<AnimationEntryDto>? source) =>
        source?.Select(CloneAnimationEntry).ToList() ?? [];

    public static AnimationEntryDto CloneAnimationEntry(AnimationEntryDto source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Each timeline is cloned, and through it each key frame, so the clone shares no timeline
        // or key frame lists with the source.
        var clone = source with
        {
            Timelines = source.Timelines.Select(CloneAnimationTimeline).ToList()
        };
        clone.AnchorBounds = source.AnchorBounds?.ToArray();
        clone.ExtensionData = CloneExtensionData(source.ExtensionData);
        return clone;
    }

    public static AnimationTimelineDto CloneAnimationTimeline(AnimationTimelineDto source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return source with
        {
            KeyFrames = source.KeyFrames.Select(CloneAnimationKeyFrame).ToList(),
            ExtensionData = CloneExtensionData(source.ExtensionData)
        };
    }

    public static AnimationKeyFrameDto CloneAnimationKeyFrame(AnimationKeyFrameDto source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var clone = source with { Value = CloneObjectValue(source.Value) };
        clone.BezierHandles = source.BezierHandles?.ToArray();
        clone.BezierEnabled = source.BezierEnabled?.ToArray();
        clone.EasingSpline = source.EasingSpline?.ToArray();
        clone.ExtensionData = CloneExtensionData(source.ExtensionData);
        return clone;
    }

    /// <summary>
    /// JsonElement.Clone gives a value that stays usable after the source JsonDocument is disposed.
    /// Keys are compared ordinally, and null stays null.
    /// </summary>
    public static Dictionary<string, System.Text.Json.JsonElement>? CloneExtensionData(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? source) =>
        source?.ToDictionary(item => item.Key, item => item.Value.Clone(), StringComparer.Ordinal);

    /// <summary>
    /// Values are copied recursively through CloneObjectValue. A null source gives an empty ordinal
    /// dictionary rather than null.
    /// </summary>
    public static Dictionary<string, object> ClonePropertyBag(
        IReadOnlyDictionary<string, object>? source) =>
        (source?.ToDictionary(
            item => item.Key,
            item => CloneObjectValue(item.Value),
            StringComparer.Ordinal))
        ?? new Dictionary<string, object>(StringComparer.Ordinal);

    /// <summary>
    /// Unlike ClonePropertyBag used on its own, a null Metadata stays null here, so an absent
    /// metadata entry is not turned into an empty one.
    /// </summary>
    private static Resources.ResourceReference? CloneResourceReference(Resources.ResourceReference? source) =>
        source is null
            ? null
            : source with
            {
                Metadata = source.Metadata is null ? null : ClonePropertyBag(source.Metadata),
                ExtensionData = CloneExtensionData(source.ExtensionData)
            };

    /// <summary>
    /// Nested dictionaries and lists are copied recursively, and any list becomes a List of object.
    /// Strings, numbers and any other objects are returned as the same reference.
    /// </summary>
    private static object? CloneObjectValue(object? value) =>
        value switch
        {
            null => null,
            System.Text.Json.JsonElement item => item.Clone(),
            IReadOnlyDictionary<string, object> dictionary => ClonePropertyBag(dictionary),
            IReadOnlyList<object> list => list.Select(CloneObjectValue).ToList(),
            _ => value
        };
}

/// <summary>
/// Handles deserialization of project DTOs into domain models.
/// </summary>
public class ProjectDeserializer
{
    /// <summary>
    /// Used for both slide elements and pinned elements: each DTO is first prepared and then
    /// created.
    /// </summary>
    private readonly IElementFactory _elementFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectDeserializer"/> class.
    /// </summary>
    public ProjectDeserializer(IElementFactory elementFactory)
    {
        _elementFactory = elementFactory ?? throw new ArgumentNullException(nameof(elementFactory));
    }

    /// <summary>
    /// Creates a Project from a DTO.
    /// </summary>
    public Project.Project CreatePresentation(ProjectDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);

        // The compatibility check runs over the animations of all slides before any domain object
        // is built.
        AnimationSerialization.ValidateCompatibility(dto.Scenes.SelectMany(slide =>
            slide.Animations ?? new())
            .ToArray());
        // From here on, every step reads the converted DTO, including the preserved data and the
        // teleprompter conversion.
        dto = ProjectSpeakerConverter.Convert(dto);
        var project = new Project.Project
        {
            Title = dto.Title,
            TeleprompterText = ProjectTeleprompterConverter.Convert(dto)
        };
        project.SetPreservedSerializationData(dto);

        var transitionDto = dto.Settings?.Transition;
        if (transitionDto is not null)
        {
            // Only durations below 100 ms are rejected here. For example, 50 throws
            // InvalidDataException and 100 is accepted.
            if (transitionDto.DurationMs < 100)
                throw new InvalidDataException("Глобальный переход проекта должен иметь длительность от 100 до 2000 мс.");
            project.TransitionType = transitionDto.Type;
            project.TransitionDurationMs = transitionDto.DurationMs;
            project.TransitionEasing = transitionDto.Easing;
            project.TransitionDirection = transitionDto.Direction;
        }

        // Duplicate counts are keyed by the id the slide originally had, not by any id derived
        // from it.
        var seenSlideIds = new HashSet<Guid>();
        var duplicateSlideOccurrences = new Dictionary<Guid, int>();

        foreach (var slideDto in dto.Scenes)
        {
            var slide = CreateScene(slideDto, dto.BaseSize);
            var originalId = slide.Metadata.Id;

            // Guids are presentation-internal references. When a foreign package repeats one,
            // preserve both slides instead of rejecting the project or overwriting a slide.
            while (!seenSlideIds.Add(slide.Metadata.Id))
            {
                // The first repeat of id G gets occurrence 1, and its new id is derived from
                // "duplicate-slide:G:1"; a third G gets occurrence 2. If a derived id also
                // collides, the loop runs again with the next occurrence. The warning prints
                // occurrence + 1 because the first slide counts as occurrence 1.
                var occurrence = duplicateSlideOccurrences.TryGetValue(originalId, out var previous)
                    ? previous + 1
                    : 1;
                duplicateSlideOccurrences[originalId] = occurrence;
                slide.ReassignDuplicateIdentity(
                    StableSerializedIdentity.ToInternalGuid($"duplicate-slide:{originalId:N}:{occurrence}"));
                Trace.TraceWarning(
                    $"[ProjectDeserializer] Repeated slide id {originalId} " +
                    $"(occurrence {occurrence + 1}) replaced with {slide.Metadata.Id}");
            }

            project.AddSlide(slide);
        }

        // Pinned elements are sized against the project base size, not against any slide size.
        if (dto.PinnedElements is { Count: > 0 })
        {
            var projectSize = new Size2D(dto.BaseSize.Width, dto.BaseSize.Height);
            foreach (var elemDto in dto.PinnedElements)
            {
                // A pinned teleprompter element is not created as an element. Its non-empty text
                // goes to the first scene whose teleprompter text is empty; if every scene already
                // has text, the text is dropped.
                if (string.Equals(elemDto.Type, "teleprompter", StringComparison.Ordinal))
                {
                    if (elemDto.Properties?.TryGetValue("text", out var v) == true)
                    {
                        var txt = v?.ToString();
                        if (txt is { Length: > 0 })
                        {
                            var on = project.Scenes.FirstOrDefault(sc => string.IsNullOrEmpty(sc.Metadata.TeleprompterText));
                            if (on != null) on.Metadata.TeleprompterText = txt;
                        }
                    }
                    continue;
                }

                // When the factory cannot create the element, the original unprepared DTO is kept
                // as an opaque pinned record.
                var preparedPinned = _elementFactory.PrepareForDeserialization(elemDto, projectSize);
                var pinned = _elementFactory.CreateElement(preparedPinned, projectSize);
                if (pinned is not null)
                {
                    PreserveSerializationData(pinned, preparedPinned);
                    project.PinnedElements.Add(pinned);
                }
                else
                {
                    project.AddPreservedOpaquePinnedElement(elemDto);
                }
            }
        }

        if (dto.OutputGraph is not null)
            project.OutputGraph = OutputGraph.FromDto(dto.OutputGraph);

        // A project without audio routing gets the default configuration instead of null.
        project.AudioRouting = dto.AudioRouting ?? AudioRoutingConfiguration.CreateDefault();

        // Rebuild transient answer bindings after decoding persisted Math Ink answer geometry.
        foreach (var slide in project.Scenes)
            MathInkAnswerBinding.Reconcile(slide.Elements);
        // Pinned elements are reconciled as a group of their own, separately from each slide's
        // elements.
        MathInkAnswerBinding.Reconcile(project.PinnedElements);

        return project;
    }

    /// <summary>
    /// Creates a Scene from a DTO.
    /// </summary>
    public Project.Scene CreateScene(
        SceneDto dto,
        SizeDto baseSize,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dto);
        cancellationToken.ThrowIfCancellationRequested();

        // Null animations are validated as an empty list.
        AnimationSerialization.ValidateCompatibility(dto.Animations ?? new());

        // Slide size comes from YAML: width/height in slide.properties become SceneMetadata.Size
        double width = baseSize.Width;
        double height = baseSize.Height;

        if (dto.Properties is not null)
        {
            // Width and height are each parsed with the invariant culture. A value that is
            // non-finite, zero, negative or not convertible leaves the base size in place. For
            // example, "1280" gives 1280, while "-5" or "abc" keep baseSize.Width.
            if (dto.Properties.TryGetValue("width", out var wObj))
            {
                try
                {
                    var v = Convert.ToDouble(wObj, System.Globalization.CultureInfo.InvariantCulture);
                    if (double.IsFinite(v) && v > 0) width = v;
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { }
            }
            if (dto.Properties.TryGetValue("height", out var hObj))
            {
                try
                {
                    var v = Convert.ToDouble(hObj, System.Globalization.CultureInfo.InvariantCulture);
                    if (double.IsFinite(v) && v > 0) height = v;
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { }
            }
        }

        var sceneSize = new Size2D(width, height);

        ColorRgba? backgroundColor = null;
        // A background color that is not valid hex throws ArgumentException inside FromHex, which
        // is caught here and leaves the scene without a background color.
        if (!string.IsNullOrWhiteSpace(dto.BackgroundColor))
        {
            try
            {
                backgroundColor = ColorRgba.FromHex(dto.BackgroundColor);
            }
            catch (ArgumentException) { }
        }

        // A missing id is mapped from the empty string. The id as written is kept separately so it
        // can be written back later.
        var originalId = dto.Id ?? string.Empty;
        var metadata = new SceneMetadata
        {
            Id = StableSerializedIdentity.ToInternalGuid(originalId),
            Title = dto.Title,
            Size = sceneSize,
            BackgroundResource = dto.BackgroundResource,
            BackgroundColor = backgroundColor,
            Transition = dto.Transition,
            Speaker = dto.Speaker,
            TeleprompterText = ProjectTeleprompterConverter.ReadLegacySceneText(dto) ?? string.Empty
        };

        var project = new Project.Scene(metadata);
        // This keeps the element ids in their serialized order, taken before the ZIndex sort
        // below. It also records whether the animations key and the speaker were present at all.
        project.SetPreservedSerializationData(
            originalId,
            dto.Properties,
            dto.ExtensionData,
            (dto.Elements ?? []).Select(element => element.Id).ToArray(),
            dto.Animations is not null,
            dto.SpeakerSpecified);

        var elements = dto.Elements ?? new List<SceneElementDto>();
        // Elements are built in ascending ZIndex. OrderBy is stable, so elements with equal ZIndex
        // stay in file order.
        foreach (var elemDto in elements.OrderBy(e => e.ZIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.Equals(elemDto.Type, "teleprompter", StringComparison.Ordinal))
            {
                // Legacy scene teleprompter text takes priority. The element's text is used only
                // when that text is empty, and a null value becomes an empty string.
                if (string.IsNullOrEmpty(metadata.TeleprompterText) &&
                    elemDto.Properties?.TryGetValue("text", out var v) == true)
                    metadata.TeleprompterText = v?.ToString() ?? string.Empty;
                continue;
            }

            var preparedElement = _elementFactory.PrepareForDeserialization(elemDto, sceneSize);
            var element = _elementFactory.CreateElement(preparedElement, sceneSize);
            if (element is not null)
            {
                PreserveSerializationData(element, preparedElement);
                project.AddElement(element);
            }
            else
            {
                project.AddPreservedOpaqueElement(elemDto);
            }
        }

        // Animations are imported only after every element has been added to the scene.
        if (dto.Animations is { Count: > 0 })
        {
            cancellationToken.ThrowIfCancellationRequested();
            project.ImportAnimations(dto.Animations);
        }

        return project;
    }

    private static void PreserveSerializationData(
        Elements.SceneElement element,
        SceneElementDto dto)
    {
        // When the created element has a different type than the serialized one,
        // only the extension data is kept.
        if (Enum.TryParse<ElementType>(dto.Type, true, out var sourceType) &&
            sourceType != element.Type)
        {
            element.SetPreservedSerializationData(null, dto.ExtensionData, null, null);
            return;
        }

        // When the types match, or the type name is unknown, properties, extension data, the
        // resource and its keys are all kept.
        element.SetPreservedSerializationData(
            dto.Properties,
            dto.ExtensionData,
            dto.Resource,
            dto.ResourceKeys);
    }
}
