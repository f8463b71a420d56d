/*
 * Manages the slides of a Project: it creates, deletes, reorders, duplicates, copies and pastes
 * scenes, and sets the horizontal alignment of image backgrounds. Duplicate and paste share one
 * pipeline. A scene is turned into a detached SceneDto, and each element's resources are copied
 * through one resource batch in ZIndex order. Every element gets a fresh id, and a source-to-new
 * id map is built so animations and scene-level data can be rebound. The batch is committed only
 * after a last cancellation and canCommit check, and it is disposed whether or not it was
 * committed. The clipboard is held in instance fields, so paste only sees what the last
 * CopyCurrentScene call stored on the same service instance.
 */
using System.Text.Json;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services;

/// <summary>
/// Pure-logic service for scene management: CRUD, copy/paste, move, background alignment.
/// Zero Avalonia references — safe for pure-logic unit tests.
/// </summary>
public sealed class SceneManagementService : ISceneManagementService, ISceneOperations, ISceneClipboard, ISceneBackgroundService
{
    /// <summary>
    /// Turns live elements into DTOs when a scene snapshot is built.
    /// </summary>
    private readonly IElementSerializer _elementSerializer;
    /// <summary>
    /// Rebuilds live elements from copied DTOs; it can return null, and callers treat null as a
    /// type it cannot build.
    /// </summary>
    private readonly IElementFactory _elementFactory;
    /// <summary>
    /// Shared by both halves of the snapshot's JSON round trip, so serialize and deserialize use
    /// the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions SceneClipboardJsonOptions = ProjectSerializer.CreateCompactJsonOptions();

    // Internal clipboard state — populated by CopyCurrentScene, consumed by PasteSceneAsync.
    private SceneDto? _copiedSceneDto;
    /// <summary>
    /// Base path of the project the scene was copied from. Paste passes it as the source base for
    /// resource copies, because the snapshot's paths were made relative to it.
    /// </summary>
    private string? _copiedSlideSourcePath;
    // Weak identity avoids retaining a closed project through the app-wide clipboard.
    private WeakReference<Project>? _copiedSourceProject;

    /// <summary>Whether a copied scene is available for paste.</summary>
    public bool HasCopiedScene => _copiedSceneDto is not null;

    /// <summary>
    /// Both dependencies are required; a null argument throws at construction rather than at first
    /// use.
    /// </summary>
    public SceneManagementService(IElementSerializer elementSerializer, IElementFactory elementFactory)
    {
        _elementSerializer = elementSerializer ?? throw new ArgumentNullException(nameof(elementSerializer));
        _elementFactory = elementFactory ?? throw new ArgumentNullException(nameof(elementFactory));
    }

    // ---- ISceneOperations -----------------------------------------------

    public Scene CreateScene(Project project)
    {
        var scene = new Scene(null);
        // Inserts just after the current slide, and Math.Min keeps the index within Count. With 3
        // scenes and current index 2, min(3, 3) = 3, so the slide is appended at the end.
        project.AddSlide(scene, Math.Min(project.CurrentSceneIndex + 1, project.Scenes.Count));
        return scene;
    }

    /// <summary>
    /// Convenience overload with no commit check and no cancellation.
    /// </summary>
    public Task<Scene?> DuplicateCurrentSceneAsync(Project project, IResourceCopyService resourceCopy)
        => DuplicateCurrentSceneAsync(project, resourceCopy, null, CancellationToken.None);

    /// <summary>
    /// Builds a copy of the current scene with new scene and element ids and a title suffixed "
    /// (копия)". It returns the copy without inserting it into the project. It returns null when
    /// there is no current scene or when canCommit says no.
    /// </summary>
    public async Task<Scene?> DuplicateCurrentSceneAsync(
        Project project,
        IResourceCopyService resourceCopy,
        Func<bool>? canCommit = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resourceCopy);
        cancellationToken.ThrowIfCancellationRequested();
        var source = project.CurrentScene;
        if (source is null) return null;

        var newTitle = string.IsNullOrWhiteSpace(source.Metadata.Title)
            ? "Слайд (копия)"
            : source.Metadata.Title + " (копия)";

        // The snapshot comes from the JSON round trip, so the copy shares no mutable objects with
        // the source scene.
        var sceneDto = CreateDetachedSceneSnapshot(source, project.ResourceBasePath);
        var duplicatedMetadata = new SceneMetadata
        {
            Id = Guid.NewGuid(),
            Title = newTitle,
            Size = source.Metadata.Size,
            BackgroundResource = sceneDto.BackgroundResource,
            BackgroundColor = source.Metadata.BackgroundColor,
            TeleprompterText = source.Metadata.TeleprompterText,
            Transition = source.Metadata.Transition,
        };
        var duplicatedScene = new Scene(duplicatedMetadata);
        // Every resource copy below goes through this batch. Commit is reached only on the
        // successful path, and the finally block disposes the batch in every case, including
        // exceptions and cancellation.
        var resourceBatch = resourceCopy.BeginCopyBatch();
        try
        {
            // Preserve copied placeholders/audio/animations/rotation and sidecar tables.
            var targetBasePath = project.ResourceBasePath;

            // Maps each source element id to its new id. When two source elements share an id, the
            // id is added to ambiguousSourceIds and the map keeps the later one. For example, two
            // elements with id "a" give a→(second new id) and ambiguous {"a"}.
            var elementIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
            var ambiguousSourceIds = new HashSet<string>(StringComparer.Ordinal);
            // OrderBy is stable, so elements are added in stacking order, and elements with equal
            // ZIndex keep their list order.
            foreach (var elementDto in sceneDto.Elements.OrderBy(e => e.ZIndex))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The source base path is null here, while paste passes the copied project's base
                // path.
                var copied = await resourceBatch.CopyElementResourcesAsync(
                    elementDto,
                    sourceBasePath: null,
                    targetBasePath: targetBasePath,
                    cancellationToken);
                // A record with-expression, so only the id differs from the copied DTO.
                var copyDto = copied with { Id = Guid.NewGuid().ToString() };
                var element = _elementFactory.CreateElement(copyDto, duplicatedMetadata.Size);
                if (element is null)
                {
                    // A registered type that the factory cannot build is an error. An unregistered
                    // type is kept as an opaque DTO so its data is not dropped, and it still gets
                    // an id-map entry.
                    if (ElementTypeRegistry.Instance.IsRegistered(copyDto.Type))
                        throw new InvalidOperationException(
                            $"Не удалось восстановить элемент типа '{copyDto.Type}' при дублировании слайда.");

                    duplicatedScene.AddPreservedOpaqueElement(copyDto);
                    if (elementIdMap.ContainsKey(elementDto.Id))
                        ambiguousSourceIds.Add(elementDto.Id);
                    elementIdMap[elementDto.Id] = copyDto.Id;
                    continue;
                }

                element.RestoreCopiedSerializationData(copyDto);

                // Preserve the same effective static-resource base as the live copy.
                SetElementResourceBasePath(element, targetBasePath);

                duplicatedScene.AddElement(element);

                if (elementIdMap.ContainsKey(elementDto.Id))
                    ambiguousSourceIds.Add(elementDto.Id);
                elementIdMap[elementDto.Id] = element.Id;
            }

            // Runs after the loop so the id map is complete before animation targets are
            // rewritten.
            ImportRemappedAnimations(
                duplicatedScene,
                sceneDto.Animations ?? [],
                elementIdMap,
                ambiguousSourceIds);

            // Background: copy the resource REFERENCE and its asset file when one exists.
            duplicatedMetadata.Speaker = sceneDto.Speaker;
            // Scene-level data that refers to elements is restored through the same id map.
            duplicatedScene.RestoreCopiedSerializationData(sceneDto, elementIdMap);

            // The metadata already holds the snapshot's reference; it is replaced only when the
            // batch returns a copied reference.
            if (sceneDto.BackgroundResource is { IsEmpty: false })
            {
                var bgCopy = await resourceBatch.CopyBackgroundResourceAsync(
                    sceneDto.BackgroundResource,
                    sourceResourceBasePath: null,
                    targetBasePath: targetBasePath,
                    cancellationToken);
                if (bgCopy is not null)
                    duplicatedScene.Metadata.BackgroundResource = bgCopy;
            }

            // The last checks before Commit. Returning null here leaves the batch uncommitted, and
            // it is then disposed in the finally block.
            cancellationToken.ThrowIfCancellationRequested();
            if (canCommit is not null && !canCommit())
                return null;
            resourceBatch.Commit();
            return duplicatedScene;
        }
        finally
        {
            if (resourceBatch is not null)
                await resourceBatch.DisposeAsync();
        }
    }

    /// <summary>
    /// Refuses to delete the only remaining slide, so a project keeps at least one scene.
    /// </summary>
    public bool DeleteCurrentScene(Project project)
    {
        if (project.Scenes.Count <= 1) return false;
        var index = project.CurrentSceneIndex;
        return project.RemoveSlide(index);
    }

    /// <summary>
    /// Overwrites any earlier clipboard contents. When there is no current scene, the clipboard is
    /// left unchanged.
    /// </summary>
    public void CopyCurrentScene(Project project)
    {
        var scene = project.CurrentScene;
        if (scene is null) return;

        // Snapshot the SceneDto so later element edits don't mutate the clipboard.
        _copiedSceneDto = CreateDetachedSceneSnapshot(scene, project.ResourceBasePath);
        _copiedSlideSourcePath = project.ResourceBasePath;
        // Records which project instance the copy came from, so paste can tell a same-document
        // paste from a cross-document one.
        _copiedSourceProject = new WeakReference<Project>(project);
    }

    /// <summary>
    /// ToDto gives a DTO that may share objects with the live scene. Paths are made relative to the
    /// given base, and the serialize/deserialize pair yields an independent deep copy. A null
    /// result is turned into a JsonException.
    /// </summary>
    private SceneDto CreateDetachedSceneSnapshot(Scene scene, string? resourceBasePath)
    {
        var payload = scene.ToDto(_elementSerializer);
        payload = ResourcePath.RelativizeLiveScene(payload, resourceBasePath);
        var json = JsonSerializer.Serialize(payload, SceneClipboardJsonOptions);
        return JsonSerializer.Deserialize<SceneDto>(json, SceneClipboardJsonOptions)
            ?? throw new JsonException("Scene snapshot deserialized to null.");
    }

    /// <summary>
    /// Convenience overload with no commit check and no cancellation.
    /// </summary>
    public Task<Scene?> PasteSceneAsync(Project project, IResourceCopyService resourceCopy)
        => PasteSceneAsync(project, resourceCopy, null, CancellationToken.None);

    /// <summary>
    /// Rebuilds the clipboard scene inside the target project and returns it without inserting it;
    /// the clipboard itself is left intact, so repeated pastes work. It returns null when the
    /// clipboard is empty or canCommit says no.
    /// </summary>
    public async Task<Scene?> PasteSceneAsync(
        Project project,
        IResourceCopyService resourceCopy,
        Func<bool>? canCommit = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resourceCopy);
        cancellationToken.ThrowIfCancellationRequested();
        if (_copiedSceneDto is null) return null;

        var copiedSceneDto = _copiedSceneDto;
        var copiedSlideSourcePath = _copiedSlideSourcePath;
        // True only while the weak reference is alive and points to this very project instance. If
        // the source project has been collected, the paste counts as cross-document.
        var sameOriginalDocument = _copiedSourceProject is { } sourceProject
                                   && sourceProject.TryGetTarget(out var originalProject)
                                   && ReferenceEquals(originalProject, project);
        // Runs before any resource is copied, so a rejected camera binding throws without creating
        // a batch.
        ValidatePresenterCopyOrigin(copiedSceneDto, sameOriginalDocument);

        var resourceBatch = resourceCopy.BeginCopyBatch();
        try
        {
            // 1. Create new metadata with fresh ID and title
            var title = string.IsNullOrWhiteSpace(copiedSceneDto.Title)
                ? "Слайд (копия)"
                : copiedSceneDto.Title + " (копия)";

            // 2. Copy background resource from the copied slide into the CURRENT project.
            var targetBasePath = project.ResourceBasePath;
            ResourceReference? backgroundCopy = null;
            if (copiedSceneDto.BackgroundResource is { IsEmpty: false })
            {
                // Copies from the source project's base into the target project. If this returns
                // null, the original reference is kept by the fallback below.
                backgroundCopy = await resourceBatch.CopyBackgroundResourceAsync(
                    copiedSceneDto.BackgroundResource,
                    copiedSlideSourcePath,
                    targetBasePath,
                    cancellationToken);
            }

            // 3. Build fresh scene metadata from copied SceneDto
            var pastedMetadata = new SceneMetadata
            {
                Id = Guid.NewGuid(),
                Title = title,
                BackgroundResource = backgroundCopy ?? copiedSceneDto.BackgroundResource,
                BackgroundColor = !string.IsNullOrWhiteSpace(copiedSceneDto.BackgroundColor)
                    ? ColorRgba.FromHex(copiedSceneDto.BackgroundColor!)
                    : (ColorRgba?)null,
                TeleprompterText = copiedSceneDto.TeleprompterText ?? string.Empty,
                Transition = copiedSceneDto.Transition,
            };

            // Size is set only when both "width" and "height" are present; otherwise the metadata
            // keeps its default Size, which the element factory then receives.
            if (copiedSceneDto.Properties.TryGetValue("width", out var width)
                && copiedSceneDto.Properties.TryGetValue("height", out var height))
            {
                var w = Convert.ToDouble(width);
                var h = Convert.ToDouble(height);
                pastedMetadata.Size = new Size2D(w, h);
            }

            var pastedScene = new Scene(pastedMetadata);

            // 4. Copy elements via the IElementFactory
            var elementIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
            var ambiguousSourceIds = new HashSet<string>(StringComparer.Ordinal);
            // Same element pipeline as duplication, but resources are read from the copied
            // project's base path.
            foreach (var elementDto in copiedSceneDto.Elements.OrderBy(e => e.ZIndex))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var copied = await resourceBatch.CopyElementResourcesAsync(
                    elementDto,
                    copiedSlideSourcePath,
                    targetBasePath,
                    cancellationToken);
                var copyDto = copied with { Id = Guid.NewGuid().ToString() };
                var element = _elementFactory.CreateElement(copyDto, pastedMetadata.Size);
                if (element is null)
                {
                    if (ElementTypeRegistry.Instance.IsRegistered(copyDto.Type))
                        throw new InvalidOperationException(
                            $"Не удалось восстановить элемент типа '{copyDto.Type}' при вставке слайда.");

                    pastedScene.AddPreservedOpaqueElement(copyDto);
                    if (elementIdMap.ContainsKey(elementDto.Id))
                        ambiguousSourceIds.Add(elementDto.Id);
                    elementIdMap[elementDto.Id] = copyDto.Id;
                    continue;
                }

                element.RestoreCopiedSerializationData(copyDto);

                // The staged resources now live in the target project.
                SetElementResourceBasePath(element, targetBasePath);

                pastedScene.AddElement(element);

                if (elementIdMap.ContainsKey(elementDto.Id))
                    ambiguousSourceIds.Add(elementDto.Id);
                elementIdMap[elementDto.Id] = element.Id;
            }

            // 5. Animations (element animation map)
            ImportRemappedAnimations(
                pastedScene,
                copiedSceneDto.Animations ?? [],
                elementIdMap,
                ambiguousSourceIds);

            // Speaker data is set before RestoreCopiedSerializationData, which receives the id map
            // so element references can follow the new ids.
            pastedMetadata.Speaker = copiedSceneDto.Speaker;
            pastedScene.RestoreCopiedSerializationData(copiedSceneDto, elementIdMap);
            cancellationToken.ThrowIfCancellationRequested();
            if (canCommit is not null && !canCommit())
                return null;
            resourceBatch.Commit();
            return pastedScene;
        }
        finally
        {
            if (resourceBatch is not null)
                await resourceBatch.DisposeAsync();
        }
    }

    public void ClearCurrentScene(Project project)
    {
        var scene = project.CurrentScene;
        if (scene is null) return;
        // Only elements are removed; background and other metadata stay as they are.
        if (scene.Elements.Count > 0)
        {
            // Keep scene background — only remove elements.
            scene.ClearElements();
        }
    }

    public bool MoveSceneUp(Project project)
    {
        var index = project.CurrentSceneIndex;
        // Index 0, or a negative index, cannot move up. For example, index 2 moves via
        // MoveSlide(2, 1).
        if (index <= 0) return false;
        return project.MoveSlide(index, index - 1);
    }

    public bool MoveSceneDown(Project project)
    {
        var index = project.CurrentSceneIndex;
        // The last index cannot move down. With 4 scenes, index 3 returns false.
        if (index >= project.Scenes.Count - 1) return false;
        return project.MoveSlide(index, index + 1);
    }

    /// <summary>
    /// No bounds check here; range handling is left to Project.MoveSlide.
    /// </summary>
    public bool MoveSceneToIndex(Project project, int from, int to)
    {
        return project.MoveSlide(from, to);
    }

    public bool CanCreateScene(Project? project) => project is not null;

    public bool CanDuplicateScene(Scene? currentScene) => currentScene is not null;

    /// <summary>
    /// For a null project the lifted comparison null &gt; 1 is false.
    /// </summary>
    public bool CanDeleteScene(Project? project) => project?.Scenes.Count > 1;

    public bool CanCopyScene(Scene? currentScene) => currentScene is not null;

    /// <summary>
    /// Needs both a clipboard entry and a target project.
    /// </summary>
    public bool CanPasteScene(Project? project) => _copiedSceneDto is not null && project is not null;

    public bool CanMoveUp(Project? project) => project is not null && project.CurrentSceneIndex > 0;

    public bool CanMoveDown(Project? project) => project is not null && project.CurrentSceneIndex < project.Scenes.Count - 1;

    /// <summary>
    /// Fail closed when a copied slide/scene still names an external camera in its opaque
    /// presenter DTO. Matching camera IDs are not enough: a pasted/another document may
    /// have the same Guid or name. A slide-local camera is the same slide, not external state.
    /// </summary>
    internal static void ValidatePresenterCopyOrigin(SceneDto source, bool sameOriginalDocument)
    {
        // Passes when there is no camera binding, when the paste is into the same document, or
        // when the bound camera is one of the copied elements. For example, a CameraElementId of
        // "c1" with no element "c1" in the snapshot, pasted into another project, throws.
        ArgumentNullException.ThrowIfNull(source);
        var cameraId = source.Speaker?.Composition?.CameraElementId;
        if (cameraId is null || sameOriginalDocument
            || (source.Elements?.Any(
                element => string.Equals(element.Id, cameraId, StringComparison.Ordinal)) ?? false))
        {
            return;
        }

        throw new InvalidDataException(
            "Cannot paste a presenter camera binding from another or unknown document: the camera is outside the copied slide. Use a slide-local camera, or remove the external camera binding before copying and configure the destination camera explicitly. Matching element IDs do not identify the same source.");
    }

    private static void SetElementResourceBasePath(SceneElement element, string resourceBasePath)
    {
        // Applied after RestoreCopiedSerializationData, so the element resolves its resources
        // against the target project's base.
        Project.ApplyResourceBasePath(element, resourceBasePath);
    }

    private static void ImportRemappedAnimations(
        Scene targetScene,
        IReadOnlyList<AnimationEntryDto> animations,
        IReadOnlyDictionary<string, string> elementIdMap,
        IReadOnlySet<string> ambiguousSourceIds)
    {
        // A null or empty list imports nothing.
        if (animations is not { Count: > 0 }) return;
        // Rewrites element ids through the map, passing the ambiguous ids along. The result is
        // canonicalized before it is imported.
        var remapped = AnimationSerialization.RemapEntryIdentities(
            animations,
            elementIdMap,
            ambiguousSourceIds);
        targetScene.ImportAnimations(ElementTransferService.CanonicalizeAnimations(remapped));
    }

    // ---- ISceneBackgroundService ----------------------------------------

    public void SetBackgroundAlignment(Scene scene, string align)
    {
        var metadata = scene.Metadata;
        var bg = metadata.BackgroundResource;
        // Only non-empty image backgrounds carry an alignment; anything else is left unchanged.
        if (bg is null || bg.IsEmpty || bg.Type != ResourceType.Image) return;

        // ResourceReference.Metadata is IReadOnlyDictionary — clone to mutable dict.
        var newMeta = (bg.Metadata != null
            ? new Dictionary<string, object>(bg.Metadata)
            : new Dictionary<string, object>())!;
        // The previous alignX, if any, is overwritten; the other metadata keys are kept from the
        // clone.
        newMeta["alignX"] = align;
        // The resource reference is replaced, not mutated, because its Metadata is read-only.
        var newBg = bg with { Metadata = newMeta };

        // Rebuild the metadata and swap it in.
        scene.Metadata = new SceneMetadata
        {
            Id = metadata.Id,
            Title = metadata.Title,
            Size = metadata.Size,
            BackgroundResource = newBg,
            BackgroundColor = metadata.BackgroundColor,
            TeleprompterText = metadata.TeleprompterText,
            Transition = metadata.Transition,
            Speaker = metadata.Speaker,
        };
    }

    /// <summary>
    /// Same transformation as SetBackgroundAlignment, applied to each scene; scenes without an
    /// image background are skipped.
    /// </summary>
    public void ApplyBackgroundAlignmentToAll(Project project, string align)
    {
        foreach (var scene in project.Scenes)
        {
            var metadata = scene.Metadata;
            var bg = metadata.BackgroundResource;
            if (bg is null || bg.IsEmpty || bg.Type != ResourceType.Image) continue;

            var newMeta = (bg.Metadata != null
                ? new Dictionary<string, object>(bg.Metadata)
                : new Dictionary<string, object>())!;
            newMeta["alignX"] = align;
            var newBg = bg with { Metadata = newMeta };

            scene.Metadata = new SceneMetadata
            {
                Id = metadata.Id,
                Title = metadata.Title,
                Size = metadata.Size,
                BackgroundResource = newBg,
                BackgroundColor = metadata.BackgroundColor,
                TeleprompterText = metadata.TeleprompterText,
                Transition = metadata.Transition,
                Speaker = metadata.Speaker,
            };
        }
    }

    /// <summary>
    /// Uses the same condition that the two alignment methods use to skip scenes, so true means an
    /// alignment call will change this scene.
    /// </summary>
    public bool CanAlignBackground(Scene? scene)
    {
        var bg = scene?.Metadata.BackgroundResource;
        return bg is not null && !bg.IsEmpty && bg.Type == ResourceType.Image;
    }
}
