/*
 * Carries the project's native camera elements into each compiled motion scene before the compiled
 * deck is applied, and checks that their animations can be merged without changing timing. Prepare
 * gathers pinned cameras and the cameras of every project scene. For each compiled scene it
 * decides which cameras to keep and which one a presenter composition binds, then reuses or clones
 * them with rescaled frames and fresh IDs. It also builds a merged animation list for the scene.
 * No compiled scene is modified until every scene's plan has been built. Hard failures are thrown
 * as rejection exceptions carrying one error finding, and soft problems are added as warnings to
 * the returned findings.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Serialization;
using CallaVia.Studio.UI.Serialization;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Mcp;

internal static class McpMotionCameraPreservation
{
    /// <summary>
    /// A captured camera and the project scene it was found in; Scene is null for pinned elements,
    /// and IsPinned separates them from scene cameras.
    /// </summary>
    private sealed record CameraSource(SceneElement Element, Scene? Scene, bool IsPinned);

    /// <summary>
    /// Everything that will be written into one compiled scene in the final apply loop; a null
    /// Motion leaves that scene's animation store as it is.
    /// </summary>
    private sealed record ScenePlan(
        Scene Scene,
        SceneElement[] Elements,
        SceneSpeakerSettings? Guide,
        List<AnimationEntryDto>? Motion);

    /// <summary>
    /// Raised only by CameraSnapshotStream when a write would pass the size cap; Fingerprint
    /// catches it and turns it into a CAMERA_CONFIGURATION rejection.
    /// </summary>
    private sealed class CameraSnapshotBudgetException : InvalidOperationException;

    /// <summary>
    /// Memory stream with a hard size cap, used to measure and hash JSON snapshots without
    /// buffering an unbounded amount of data.
    /// </summary>
    private sealed class CameraSnapshotStream : MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Comparing the count with the room left, rather than adding it to Position, keeps the
            // test free of overflow. For example, at Position 4,194,300 a 100-byte write fails
            // because only 4 bytes remain.
            if (count > MaximumCameraSnapshotBytes - Position)
            {
                throw new CameraSnapshotBudgetException();
            }

            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (buffer.Length > MaximumCameraSnapshotBytes - Position)
            {
                throw new CameraSnapshotBudgetException();
            }

            base.Write(buffer);
        }
    }

    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes, the "4 MiB" named in the snapshot rejection message.
    /// </summary>
    private const int MaximumCameraSnapshotBytes = 4 * 1024 * 1024;

    /// <summary>
    /// One shared options instance, because fingerprints are compared as strings and are only
    /// comparable when every snapshot is serialized the same way.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions SnapshotOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns the compilation with any extra warning findings, and rewrites the elements,
    /// presenter guide and possibly the animations of each compiled scene in place. Every compiled
    /// scene must be a detached object that is not in the project. The mode "append" treats every
    /// scene as new, and "replace" treats every existing scene as discarded; any other value keeps
    /// the existing scenes whose IDs are not recompiled.
    /// </summary>
    public static MotionCompilation Prepare(
        PresentationDocumentSession document,
        MotionCompilation compilation,
        string mode,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A failed compilation passes through untouched, and no camera work is done for it.
        if (!compilation.Success)
        {
            return compilation;
        }

        var project = document.Project;
        // Pinned cameras come first, so DistinctBy keeps the pinned entry when the same element is
        // also listed in a scene.
        var captured = project.PinnedElements
            .Where(IsCamera)
            .Select(element => new CameraSource(element, Scene: null, IsPinned: true))
            .Concat(project.Scenes.SelectMany(scene => scene
                .Elements
                .Where(IsCamera)
                .Select(element => new CameraSource(element, scene, IsPinned: false))))
            .DistinctBy(source => source.Element)
            .ToArray();

        // IDs of the compiled scenes, used to work out which existing scenes survive in modes
        // other than append and replace.
        var replacementIds = compilation.Scenes
            .Select(scene => scene.Metadata.Id)
            .ToHashSet();
        // IDs that a new clone ID must avoid: pinned element IDs, every generated element ID, and
        // the element IDs of existing scenes that remain after the apply. That is every scene in
        // append mode, none in replace mode, and otherwise only scenes whose ID is not being
        // recompiled.
        var reservedIds = project.PinnedElements
            .Select(element => element.Id)
            .Concat(compilation.Scenes.SelectMany(scene => scene.Elements.Select(element => element.Id)))
            .Concat(project.Scenes
                .Where(scene => mode == "append" || (mode != "replace" && !replacementIds.Contains(scene.Metadata.Id)))
                .SelectMany(scene => scene.Elements.Select(element => element.Id)))
            .ToHashSet(StringComparer.Ordinal);

        // Starts from the compilation's own findings, so the warnings added here are appended
        // after them.
        var findings = compilation.Findings.ToBuilder();
        var plans = new List<ScenePlan>();
        // Shared across all scenes and compared case-insensitively, so each resolved resource file
        // is checked and warned about at most once per call.
        var checkedResources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Phase one: build a plan for every compiled scene, only reading project state and
        // throwing on any problem.
        for (var compiledIndex = 0; compiledIndex < compilation.Scenes.Length; compiledIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = compilation.Scenes[compiledIndex];
            // Finding path for this slide's presenter settings; sub-paths such as .cameraElementId
            // and .region are appended to it.
            var path = $"$.slides[{compiledIndex}].presenter";
            // A compiled scene that is the same object as a live project scene would be modified
            // outside the detached apply, so it is rejected.
            if (project.Scenes.Any(scene => ReferenceEquals(scene, target)))
            {
                throw Reject("CAMERA_MUTATION_SCOPE", path, "Camera preparation requires a detached generated scene.", "Detached scenes before the undo command", "live native scene", "Compile a detached scene before applying it.");
            }

            // The scene being replaced is the project scene with the same ID; in append mode there
            // is none, so every compiled scene counts as new.
            var original = mode == "append"
                ? null
                : project.Scenes.FirstOrDefault(scene => scene.Metadata.Id == target.Metadata.Id);
            // Cameras of the scene being replaced. When original is null, the pinned entries also
            // have a null Scene, but !IsPinned excludes them, so the list is empty.
            var ownCameras = captured
                .Where(source => ReferenceEquals(source.Scene, original) && !source.IsPinned)
                .ToList();
            // Selection order: an explicit cameraElementId must resolve to exactly one captured
            // camera. Without one, a camera is picked automatically when the composition mode is
            // CssBackground or WindowSquare, or when the scene is new and has no camera of its
            // own. In every other case no camera is selected.
            var composition = target.Metadata.Speaker?.Composition;
            var explicitRole = composition is { Mode: ScenePresenterMode.CssBackground or ScenePresenterMode.WindowSquare };
            var selected = composition?.CameraElementId is { } selectedId
                ? ResolveBinding(captured, selectedId, path)
                : explicitRole || (original is null && !target.Elements.Any(IsCamera))
                    ? SelectSource(captured, ownCameras, project.CurrentScene, explicitRole, path, cancellationToken)
                    : null;
            // A scene camera chosen from another scene joins the cameras to carry over, so it is
            // cloned into this scene.
            if (selected is not null && !selected.IsPinned && ownCameras.All(source => !ReferenceEquals(source.Element, selected.Element)))
            {
                ownCameras.Add(selected);
            }

            // The guide comes from the first presenter settings found: the compiled scene, the
            // replaced scene, the selected camera's scene, then the current scene.
            var sourceGuide = target.Metadata.Speaker
                ?? original?.Metadata.Speaker
                ?? selected?.Scene?.Metadata.Speaker
                ?? project.CurrentScene?.Metadata.Speaker;
            // The copy is edited below, so the source scene's settings are never changed by
            // rebinding.
            var guide = CopyGuide(sourceGuide);
            // The presenter role was requested but no camera could be bound, so the scene keeps
            // the reservation as a guide only.
            if (explicitRole && selected is null)
            {
                findings.Add(new MotionFinding(
                    "PRESENTER_CAMERA_UNAVAILABLE",
                    "warning",
                    path,
                    "The presenter reservation is ready, but no native camera is available to bind.",
                    "Existing native camera or a guide-only authoring workflow",
                    "guide only",
                    "Add a camera in CallaVia and read motion_get_context before binding cameraElementId."));
            }

            // The camera is bound, but its capture is switched off; the camera is not enabled
            // here.
            if (explicitRole && selected is not null && !selected.Element.GetProperties<CameraProperties>().IsEnabled)
            {
                findings.Add(new MotionFinding(
                    "PRESENTER_CAMERA_DISABLED",
                    "warning",
                    path + ".cameraElementId",
                    "The presenter camera configuration is bound, but capture is disabled.",
                    "Enabled native camera when ready for live output",
                    "camera capture disabled",
                    "Enable the camera in CallaVia before checking live presenter output; authoring does not enable devices automatically."));
            }

            // Pinned cameras are shared by every slide and are not cloned. Their layer and window
            // frame must already match the request, no generated element may reuse their ID, and
            // the guide binds their ID directly.
            if (selected is not null && selected.IsPinned)
            {
                ValidatePinnedRole(selected.Element, target, explicitRole ? composition : null, path);
                if (target.Elements.Any(element => element.Id == selected.Element.Id))
                {
                    throw IdConflict(path);
                }

                if (explicitRole && guide is not null)
                {
                    guide = WithBinding(guide, selected.Element.Id);
                }
            }

            // Working copy of the generated elements. A camera whose ID is already present
            // replaces that entry in place, while the others are collected in appended.
            var elements = target.Elements.ToList();
            var appended = new List<SceneElement>();
            var sourceIds = new HashSet<string>(StringComparer.Ordinal);
            // Maps each source scene to the pairs of source camera ID and target ID, so its
            // animation entries can be selected and remapped in PrepareMotion.
            var motionScopes = new Dictionary<Scene, Dictionary<string, string>>();
            // Source camera IDs whose frame changed while being carried over; geometric motion on
            // these cameras is later rejected.
            var changedFrames = new HashSet<string>(StringComparer.Ordinal);
            // Scene whose animation store holds the motion of the pinned cameras; pinned cameras
            // keep their own ID, so they map to themselves.
            var originalForConfiguration = original ?? selected?.Scene ?? project.CurrentScene;
            if (originalForConfiguration is not null)
            {
                foreach (var pinned in captured.Where(source => source.IsPinned))
                {
                    RecordScope(motionScopes, originalForConfiguration, pinned.Element.Id, pinned.Element.Id);
                }
            }

            foreach (var source in ownCameras)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Two carried cameras with one ID would make both element replacement and the
                // motion mapping ambiguous.
                if (!sourceIds.Add(source.Element.Id))
                {
                    throw Reject("CAMERA_SOURCE_AMBIGUOUS", path, "Native camera IDs are ambiguous within the source scene.", "Unique native camera IDs", "duplicate camera ID", "Give the source cameras unique IDs before authoring.");
                }

                // A generated element with the camera's ID is allowed only if it is itself a
                // camera; that camera is then updated in place instead of being cloned.
                var existing = elements.FindIndex(element => element.Id == source.Element.Id);
                if (existing >= 0 && !IsCamera(elements[existing]))
                {
                    throw IdConflict(path);
                }

                // An existing target camera becomes the source, with the target as its scene, so
                // ScaleFrame maps it onto the same canvas without change.
                var currentSource = existing >= 0
                    ? new CameraSource(elements[existing], target, IsPinned: false)
                    : source;
                var isSelected = explicitRole && ReferenceEquals(source.Element, selected?.Element);
                // A selected WindowSquare camera takes the guide's region. Any other camera keeps
                // its frame scaled to the target canvas, for example (100,50,400,300) on 1920x1080
                // becomes (66.67,33.33,266.67,200) on 1280x720.
                var bounds = isSelected && composition!.Mode == ScenePresenterMode.WindowSquare
                    ? guide!.ToBounds(target.Metadata.Size)
                    : ScaleFrame(currentSource, target.Metadata.Size, path);
                // A selected camera goes to layer 0 as a CSS background or layer 2 as a window,
                // the same values ValidatePinnedRole expects; other cameras keep their layer.
                var layer = isSelected
                    ? composition!.Mode == ScenePresenterMode.CssBackground ? 0 : 2
                    : currentSource.Element.LayerHint;
                // Cameras from the replaced scene, or already in the target, keep their ID. Only
                // cameras coming from another scene get a derived clone ID.
                var sameScene = ReferenceEquals(source.Scene, original) && original is not null;
                var alreadyEquivalent = (sameScene || existing >= 0)
                    && bounds == currentSource.Element.Bounds
                    && layer == currentSource.Element.LayerHint;
                var id = sameScene || existing >= 0
                    ? currentSource.Element.Id
                    : ReserveCloneId(target.Metadata.Id, currentSource.Element.Id, reservedIds);
                // Guard against a new camera landing on an ID that a generated element already
                // uses.
                if (existing < 0 && elements.Any(element => element.Id == id))
                {
                    throw IdConflict(path);
                }

                // An unchanged camera from the same scene is reused as the same object; any other
                // camera is rebuilt through a serialized snapshot.
                var element = alreadyEquivalent
                    ? currentSource.Element
                    : CloneCamera(currentSource, target.Metadata.Size, bounds, layer, id,
                        document.StorageContext.ResourceBasePath, path, findings, checkedResources, cancellationToken);
                // Reserving the final ID stops a later clone in this or another compiled scene
                // from deriving the same one.
                reservedIds.Add(element.Id);
                if (existing >= 0)
                {
                    elements[existing] = element;
                }
                else
                {
                    appended.Add(element);
                }

                // Only scene cameras are recorded here, because pinned cameras were already mapped
                // to themselves above. A frame counts as changed when the result's bounds differ
                // from the source camera's bounds.
                if (source.Scene is not null)
                {
                    RecordScope(motionScopes, source.Scene, source.Element.Id, element.Id);
                    if (source.Element.Bounds != element.Bounds)
                    {
                        changedFrames.Add(source.Element.Id);
                    }
                }

                // The guide follows the camera it refers to, so it is rebound to the new ID when
                // that camera was cloned under a derived ID.
                if (guide?.Composition is { Mode: not ScenePresenterMode.Off } && (isSelected || guide.Composition.CameraElementId == source.Element.Id))
                {
                    guide = WithBinding(guide, element.Id);
                }
            }

            // Carried-over clones come before the generated elements in the final element array.
            var orderedElements = appended.Concat(elements).ToArray();
            // The authored slide duration caps preserved camera timing; it is null when the deck
            // or the matching slide is absent, and then no cap applies.
            var sourceDuration = compilation.Deck?.Slides
                .FirstOrDefault(slide => slide.SceneId == target.Metadata.Id)
                ?.DurationMs;
            // With a presenter reservation active, camera entries that move geometry are rejected
            // in ValidateCameraGraph whether or not the frame changed.
            var protectedPresenter = guide?.Composition?.Mode is ScenePresenterMode.CssBackground or ScenePresenterMode.WindowSquare;
            var motion = PrepareMotion(
                target, orderedElements, motionScopes, changedFrames, protectedPresenter, sourceDuration, path,
                cancellationToken);
            plans.Add(new ScenePlan(target, orderedElements, guide, motion));
        }

        // Phase two: every plan passed, so the compiled scenes are now written. Cancellation is
        // still checked between scenes.
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var plan in plans)
        {
            cancellationToken.ThrowIfCancellationRequested();
            plan.Scene.SetElements(plan.Elements);
            plan.Scene.Metadata.Speaker = plan.Guide;
            // The merged list already contains the scene's generated animations, so the store is
            // cleared and then refilled from that list.
            if (plan.Motion is not null)
            {
                plan.Scene.AnimationStore.Clear();
                plan.Scene.ImportAnimations(plan.Motion);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        return compilation with { Findings = findings.ToImmutable() };
    }

    /// <summary>
    /// A camera needs both the camera type and camera properties, because
    /// GetProperties&lt;CameraProperties&gt;() is called on every element that passes this test.
    /// </summary>
    private static bool IsCamera(SceneElement element)
        => element.Type == ElementType.Camera && element.Properties is CameraProperties;

    /// <summary>
    /// Binds an explicit cameraElementId. Because the same ID can exist in several scenes, exactly
    /// one captured camera must match. For example, no match gives PRESENTER_CAMERA_MISSING and two
    /// matches give PRESENTER_CAMERA_AMBIGUOUS.
    /// </summary>
    private static CameraSource ResolveBinding(CameraSource[] captured, string binding, string path)
    {
        var matches = captured.Where(source => source.Element.Id == binding).ToArray();
        if (matches.Length is not 1)
        {
            throw Reject(matches.Length == 0 ? "PRESENTER_CAMERA_MISSING" : "PRESENTER_CAMERA_AMBIGUOUS", path + ".cameraElementId", "Presenter camera binding does not identify one captured native camera.", "One native camera ID from motion_get_context", matches.Length == 0 ? "camera absent" : "ambiguous camera ID", "Read motion_get_context and use an unambiguous existing cameraElementId.");
        }

        return matches[0];
    }

    /// <summary>
    /// Picks a camera automatically. Candidates are the replaced scene's cameras, else the active
    /// scene's cameras, else every scene camera. If any pinned camera is visible, each candidate's
    /// configuration must match one of the visible pinned cameras. After that, a pinned camera is
    /// returned only for an explicit presenter role, and null otherwise, because the pinned camera
    /// already shows on every slide.
    /// </summary>
    private static CameraSource? SelectSource(
        CameraSource[] captured,
        List<CameraSource> own,
        Scene? active,
        bool explicitRole,
        string path,
        CancellationToken cancellationToken)
    {
        var localCandidates = captured.Where(source => !source.IsPinned && ReferenceEquals(source.Scene, active)).ToArray();
        IReadOnlyList<CameraSource> candidates = own.Count > 0
            ? own
            : localCandidates.Length > 0
                ? localCandidates
                : captured.Where(source => !source.IsPinned).ToArray();
        var pinnedVisible = captured.Where(source => source.IsPinned && source.Element.IsVisible).ToArray();
        if (pinnedVisible.Length > 0)
        {
            var pinnedFingerprints = pinnedVisible
                .Select(source => ConfigurationFingerprint(source, path, active?.Metadata.Size))
                .ToHashSet(StringComparer.Ordinal);
            foreach (var candidate in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A candidate whose configuration differs from every visible pinned camera would
                // be dropped silently by choosing the pinned one, so the choice is rejected as
                // ambiguous.
                if (!pinnedFingerprints.Contains(ConfigurationFingerprint(candidate, path, active?.Metadata.Size)))
                {
                    throw Ambiguous(path);
                }
            }

            return explicitRole ? UniqueSource(pinnedVisible, path, cancellationToken, active?.Metadata.Size) : null;
        }

        return UniqueSource(candidates, path, cancellationToken);
    }

    /// <summary>
    /// Returns null for no sources and the only source for one. Several sources are allowed only if
    /// every one names a device and all share one configuration fingerprint, and then the first is
    /// returned.
    /// </summary>
    private static CameraSource? UniqueSource(
        IReadOnlyList<CameraSource> sources,
        string path,
        CancellationToken cancellationToken,
        Size2D? pinnedCanvas = null)
    {
        if (sources.Count == 0)
        {
            return null;
        }

        if (sources.Count == 1)
        {
            return sources[0];
        }

        string? fingerprint = null;
        foreach (var candidate in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A camera without a device ID cannot be told apart from the others, so several such
            // sources are ambiguous.
            if (string.IsNullOrWhiteSpace(candidate.Element.GetProperties<CameraProperties>().DeviceId))
            {
                throw Ambiguous(path);
            }

            var candidateFingerprint = ConfigurationFingerprint(candidate, path, pinnedCanvas);
            if (fingerprint is not null && fingerprint != candidateFingerprint)
            {
                throw Ambiguous(path);
            }

            fingerprint = candidateFingerprint;
        }

        return sources[0];
    }

    /// <summary>
    /// Hashes a camera configuration with its ID blanked and its bounds stored as fractions of the
    /// canvas, so the same camera in the same relative place matches across canvas sizes. For
    /// example, X=960 on a width of 1920 and X=640 on a width of 1280 both become 0.5. The canvas
    /// is the camera's scene, else pinnedCanvas, else 1920x1080.
    /// </summary>
    private static string ConfigurationFingerprint(CameraSource source, string path, Size2D? pinnedCanvas)
    {
        var dto = Snapshot(source, path);
        var canvas = source.Scene?.Metadata.Size ?? pinnedCanvas ?? new Size2D(1920, 1080);
        ValidateSize(canvas, path);
        // The property dictionary gets the same blank ID and fractional bounds, overwriting any
        // entries with these keys, so neither copy of the geometry makes the hashes differ.
        var normalized = new Dictionary<string, object>(dto.Properties, StringComparer.Ordinal)
        {
            ["id"] = string.Empty,
            ["bounds_x"] = dto.X / canvas.Width,
            ["bounds_y"] = dto.Y / canvas.Height,
            ["bounds_width"] = dto.Width / canvas.Width,
            ["bounds_height"] = dto.Height / canvas.Height,
        };
        var normalizedDto = dto with
        {
            Id = string.Empty,
            X = dto.X / canvas.Width,
            Y = dto.Y / canvas.Height,
            Width = dto.Width / canvas.Width,
            Height = dto.Height / canvas.Height,
            Properties = normalized
        };
        return Fingerprint(normalizedDto, path);
    }

    /// <summary>
    /// Rebuilds a camera from its serialized snapshot with the given ID, bounds and layer, then
    /// copies its effects separately. It also applies the document's resource base path to the
    /// clone and reports any missing effect resources as warnings.
    /// </summary>
    private static SceneElement CloneCamera(
        CameraSource source,
        Size2D size,
        Rect2D bounds,
        int layer,
        string id,
        string resourceBasePath,
        string path,
        ImmutableArray<MotionFinding>.Builder findings,
        HashSet<string> checkedResources,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var dto = Snapshot(source, path) with { Id = id, X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height };
        var clone = new UIElementFactory().CreateElement(dto, size);
        // The factory may return null or a non-camera element, and either one fails the whole
        // apply.
        if (clone is null || !IsCamera(clone))
        {
            throw Reject("CAMERA_CONFIGURATION", path, "Native camera configuration could not be reconstructed.", "Serializable native camera configuration", "camera reconstruction failed", "Repair the native camera configuration before applying the deck.");
        }

        // Snapshot copies must not share mutable containers with the live source
        // (coexisting or multiple generated scenes would alias each other's DTOs).
        var effects = source.Element.GetProperties<CameraProperties>().Effects.Clone();
        effects.ExtensionData = CopyExtensionData(effects.ExtensionData);
        clone.GetProperties<CameraProperties>().Effects = effects;
        clone.RestoreCopiedSerializationData(dto);
        clone.LayerHint = layer;
        // The resource base path is applied to the clone, and the resources named in the snapshot
        // are checked against the same base path.
        Project.ApplyResourceBasePath(clone, resourceBasePath);
        ValidateResources(dto, resourceBasePath, path, findings, checkedResources);
        cancellationToken.ThrowIfCancellationRequested();
        return clone;
    }

    /// <summary>
    /// Serializes a camera at its own scene's canvas size, or 1920x1080 for pinned cameras. Effect
    /// extension data is merged into the effects entry without overwriting keys the serializer
    /// already wrote. The final Fingerprint call only enforces the size cap and serializability,
    /// and its hash is discarded.
    /// </summary>
    private static SceneElementDto Snapshot(CameraSource source, string path)
    {
        var dto = new UIElementSerializer
        {
            SlideWidth = source.Scene?.Metadata.Size.Width ?? 1920,
            SlideHeight = source.Scene?.Metadata.Size.Height ?? 1080
        }.SerializeElement(source.Element);
        var extensionData = source.Element.GetProperties<CameraProperties>().Effects.ExtensionData;
        if (extensionData is { Count: > 0 } && dto.Properties.GetValueOrDefault("effects") is IReadOnlyDictionary<string, object> effects)
        {
            var properties = new Dictionary<string, object>(dto.Properties, StringComparer.Ordinal);
            var copiedEffects = new Dictionary<string, object>(effects, StringComparer.Ordinal);
            foreach (var entry in extensionData)
            {
                copiedEffects.TryAdd(entry.Key, entry.Value.Clone());
            }

            properties["effects"] = copiedEffects;
            dto = dto with { Properties = properties };
        }

        Fingerprint(dto, path);
        return dto;
    }

    /// <summary>
    /// Serializes any value into the capped stream and returns the SHA-256 of the written bytes as
    /// 64 uppercase hex characters. GetBuffer can be longer than the data, so only the first Length
    /// bytes are hashed.
    /// </summary>
    private static string Fingerprint<T>(T dto, string path)
    {
        try
        {
            using var stream = new CameraSnapshotStream();
            System.Text.Json.JsonSerializer.Serialize(stream, dto, SnapshotOptions);
            return Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length))));
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or NotSupportedException or ArgumentException or CameraSnapshotBudgetException)
        {
            DiagnosticsLogger.Warn(nameof(McpMotionCameraPreservation), "Native camera configuration exceeds the supported snapshot contract.");
            throw Reject("CAMERA_CONFIGURATION", path, "Native camera configuration cannot be safely copied.", "Serializable camera configuration within 4 MiB", "unsupported camera snapshot", "Repair or simplify the native camera configuration before applying the deck.");
        }
    }

    /// <summary>
    /// Scales a camera frame by the ratio of the target canvas to its source canvas. Pinned cameras
    /// have no scene and use the target size, so their frame stays the same.
    /// </summary>
    private static Rect2D ScaleFrame(CameraSource source, Size2D target, string path)
    {
        var sourceSize = source.Scene?.Metadata.Size ?? target;
        ValidateSize(sourceSize, path);
        ValidateSize(target, path);
        var bounds = source.Element.Bounds;
        var result = sourceSize == target
            ? bounds
            : new Rect2D(
                bounds.X / sourceSize.Width * target.Width,
                bounds.Y / sourceSize.Height * target.Height,
                bounds.Width / sourceSize.Width * target.Width,
                bounds.Height / sourceSize.Height * target.Height);
        // The casts to float turn values beyond float range into infinity, so this also rejects
        // frames that are finite as doubles but too large for float.
        if (result.Width <= 0 || result.Height <= 0
            || !float.IsFinite((float)result.X) || !float.IsFinite((float)result.Y)
            || !float.IsFinite((float)result.Width) || !float.IsFinite((float)result.Height)
            || !float.IsFinite((float)result.Right) || !float.IsFinite((float)result.Bottom))
        {
            throw Reject("PRESENTER_CAMERA_FRAME", path, "Native camera frame cannot be mapped to the generated canvas.", "Finite positive camera frame geometry", "invalid camera frame", "Repair the camera frame in CallaVia; the person reservation does not replace camera framing.");
        }

        return result;
    }

    /// <summary>
    /// Rejects a NaN, infinite, zero or negative canvas before it is used as a divisor.
    /// </summary>
    private static void ValidateSize(Size2D size, string path)
    {
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height) || size.Width <= 0 || size.Height <= 0)
        {
            throw Reject("PRESENTER_CAMERA_FRAME", path, "Camera source canvas is invalid.", "Finite positive canvas size", "invalid source canvas", "Repair the native scene canvas before authoring.");
        }
    }

    /// <summary>
    /// A pinned camera is one element shared by every slide, so a single slide may not ask for a
    /// different layer or window frame. A null composition skips the check, which Prepare passes
    /// when no explicit presenter role is set.
    /// </summary>
    private static void ValidatePinnedRole(
        SceneElement camera,
        Scene target,
        ScenePresenterComposition? composition,
        string path)
    {
        if (composition is null)
        {
            return;
        }

        var expectedLayer = composition.Mode == ScenePresenterMode.CssBackground ? 0 : 2;
        if (camera.LayerHint != expectedLayer)
        {
            throw Reject("PRESENTER_CAMERA_LAYER", path, "A pinned camera layer cannot change for only one slide.", "Pinned camera already on the requested background or overlay layer", "global camera layer differs", "Move the pinned camera to the requested layer in CallaVia, or unpin it before applying this composition.");
        }

        // The speaker settings are non-null here because the composition was read from them.
        // Frames count as equal within 0.001 on each edge value.
        if (composition.Mode == ScenePresenterMode.WindowSquare
            && !SameFrame(camera.Bounds, target.Metadata.Speaker!.ToBounds(target.Metadata.Size)))
        {
            throw Reject("PRESENTER_CAMERA_SCOPE", path + ".region", "A pinned camera frame cannot move for only one slide.", "Window region matching the global camera frame", "global camera frame differs", "Use the current pinned window bounds, change its global frame in CallaVia, or unpin it before applying the slide.");
        }
    }

    private static bool SameFrame(Rect2D left, Rect2D right)
        => Math.Abs(left.X - right.X) <= 0.001
           && Math.Abs(left.Y - right.Y) <= 0.001
           && Math.Abs(left.Width - right.Width) <= 0.001
           && Math.Abs(left.Height - right.Height) <= 0.001;

    /// <summary>
    /// Derives a stable clone ID from the scene GUID and the source ID. The first 24 lowercase hex
    /// characters of the SHA-256 hash follow "mcp-camera-". If that ID is taken, suffixes -1, -2
    /// and so on are tried. The ID that is returned has already been added to reservedIds.
    /// </summary>
    private static string ReserveCloneId(Guid sceneId, string sourceId, HashSet<string> reservedIds)
    {
        var source = sceneId.ToString("N") + "\n" + sourceId;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
        var candidate = "mcp-camera-" + hash[..24];
        for (var suffix = 1; !reservedIds.Add(candidate); suffix++)
        {
            candidate = "mcp-camera-" + hash[..24] + "-" + suffix.ToString(CultureInfo.InvariantCulture);
        }

        return candidate;
    }

    /// <summary>
    /// Copies presenter settings field by field, including a new composition and copied extension
    /// data, so the copy shares no mutable container with the source.
    /// </summary>
    private static SceneSpeakerSettings? CopyGuide(SceneSpeakerSettings? source)
        => source is null
            ? null
            : new SceneSpeakerSettings(source.X, source.Y, source.Width, source.Height, source.HideInFullscreen, source.Color, source.IsHidden, source.IsInverted, source.Composition is null ? null : CopyComposition(source.Composition, source.Composition.CameraElementId))
            {
                ExtensionData = CopyExtensionData(source.ExtensionData)
            };

    /// <summary>
    /// Same copy as CopyGuide but with the composition's camera ID replaced; callers call it only
    /// when a composition exists.
    /// </summary>
    private static SceneSpeakerSettings WithBinding(SceneSpeakerSettings source, string id)
    {
        var composition = source.Composition!;
        return new SceneSpeakerSettings(source.X, source.Y, source.Width, source.Height, source.HideInFullscreen, source.Color, source.IsHidden, source.IsInverted, CopyComposition(composition, id))
        {
            ExtensionData = CopyExtensionData(source.ExtensionData)
        };
    }

    private static ScenePresenterComposition CopyComposition(ScenePresenterComposition source, string? cameraElementId)
        => new(source.Mode, source.PaddingPx, cameraElementId, source.AllowedOverlapElementIds)
        {
            ExtensionData = CopyExtensionData(source.ExtensionData)
        };

    /// <summary>
    /// Copies each JsonElement with Clone so that each copy keeps its own values instead of sharing
    /// those of the source.
    /// </summary>
    private static Dictionary<string, System.Text.Json.JsonElement>? CopyExtensionData(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? source)
        => source?.ToDictionary(item => item.Key, item => item.Value.Clone(), StringComparer.Ordinal);

    /// <summary>
    /// Checks that each resource path stored in the camera snapshot points to an existing file.
    /// Relative paths are resolved against the document's resource base path. Network paths that
    /// start with \\ are skipped. The warning reports the property path, not the file path.
    /// </summary>
    private static void ValidateResources(
        SceneElementDto dto,
        string resourceBasePath,
        string path,
        ImmutableArray<MotionFinding>.Builder findings,
        HashSet<string> checkedResources)
    {
        foreach (var resourcePath in dto.ResourceKeys ?? [])
        {
            if (!ResourcePropertyPath.TryReadString(dto.Properties, resourcePath, out var resourceSource)
                || string.IsNullOrEmpty(resourceSource))
            {
                continue;
            }

            bool exists;
            try
            {
                var absolute = Path.GetFullPath(Path.IsPathRooted(resourceSource) ? resourceSource : Path.Combine(resourceBasePath, resourceSource));
                // The path is added to the set before the existence check, so a missing file
                // produces one warning across all scenes.
                if (!checkedResources.Add(absolute) || absolute.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    continue;
                }

                exists = File.Exists(absolute);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                exists = false;
            }

            if (!exists)
            {
                findings.Add(new MotionFinding(
                    "CAMERA_RESOURCE_UNAVAILABLE",
                    "warning",
                    path + ".cameraElementId",
                    "A preserved native camera effect resource is unavailable; its binding was retained.",
                    "Existing camera effect resource under the captured document resource base",
                    resourcePath,
                    "Restore or relink this camera effect resource in CallaVia. Camera source paths are not exposed by MCP."));
            }
        }
    }

    /// <summary>
    /// Builds the animation list for a compiled scene. The camera entries come from at most one
    /// source scene and are remapped to the target IDs when that scene is a different one. They are
    /// placed ahead of the generated entries and trial-imported into a throwaway scene. The import
    /// must not change any timing. Returns null when no carried camera has motion.
    /// </summary>
    private static List<AnimationEntryDto>? PrepareMotion(
        Scene target,
        SceneElement[] elements,
        Dictionary<Scene, Dictionary<string, string>> scopes,
        HashSet<string> changedFrames,
        bool protectedPresenter,
        double? durationMs,
        string path,
        CancellationToken cancellationToken)
    {
        var scoped = new List<(Scene Owner, Dictionary<string, string> Map, List<AnimationEntryDto> Entries)>();
        foreach (var pair in scopes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A master-timeline trigger on a camera links it to the source scene's whole timeline,
            // which cannot be carried over alone.
            if (pair.Key.AnimationStore.Master.Triggers.Any(trigger => pair.Value.ContainsKey(trigger.ElementId)))
            {
                throw MotionUnassessed(path, "camera master-timeline orchestration requires explicit native editing");
            }

            if (!pair.Key.AnimationStore.Entries.Any(entry => pair.Value.ContainsKey(entry.ElementId)))
            {
                continue;
            }

            // Sets a limit of 1000 entries and no auto-loop before the full animation snapshot is
            // serialized.
            if (pair.Key.AnimationStore.Entries.Count > 1000 || pair.Key.AnimationStore.Master.AutoLoop)
            {
                throw MotionUnassessed(path, "native camera timeline exceeds the bounded non-looping merge contract");
            }

            List<AnimationEntryDto> all;
            try
            {
                all = pair.Key.ToDtoWithCancellation(elementSerializer: null, cancellationToken: cancellationToken).Animations ?? [];
                // Measure the native snapshot before copying it into another bounded domain value.
                Fingerprint(all, path);
            }
            catch (Exception exception) when (exception is AnimationCompatibilityException or InvalidDataException or ArgumentException)
            {
                DiagnosticsLogger.Warn(nameof(McpMotionCameraPreservation), "Native camera animation snapshot requires an unsupported or invalid animation contract.");
                throw MotionUnassessed(path, "native animation snapshot cannot round-trip its current curves");
            }

            ValidateCameraGraph(pair.Key, all, pair.Value, changedFrames, protectedPresenter, path);
            scoped.Add((pair.Key, pair.Value, all));
        }
        // No carried camera has animation entries, so the target's animations are left as they
        // are.
        if (scoped.Count == 0)
        {
            return null;
        }

        // Camera entries from two source scenes would run on two unrelated clocks, so only one
        // source scene is allowed.
        if (scoped.Count != 1)
        {
            throw MotionUnassessed(path, "camera animations from different native scene clocks cannot be merged implicitly");
        }

        var scope = scoped[0];
        var selected = scope.Entries.Where(entry => scope.Map.ContainsKey(entry.ElementId)).OrderBy(entry => entry.Order).ToArray();
        // Entries from the target scene already use the target IDs; entries from any other scene
        // have their element and entry identities remapped through the ID map.
        var remapped = scope.Owner.Metadata.Id == target.Metadata.Id
            ? selected.ToList()
            : AnimationSerialization.RemapEntryIdentities(selected.ToList(), scope.Map);
        // Pairs each original entry ID with its remapped ID by position, so source schedules can
        // be matched to the trial import.
        var identities = selected.Zip(remapped, (before, after) => (before, after))
            .ToDictionary(pair => pair.before.Id, pair => pair.after.Id, StringComparer.Ordinal);
        remapped = ElementTransferService.CanonicalizeAnimations(remapped);
        var existing = target.ToDtoWithCancellation(elementSerializer: null, cancellationToken: cancellationToken).Animations ?? [];
        // The merged list must stay within 1000 entries, and no remapped camera entry ID may clash
        // with a generated entry ID.
        if (remapped.Count + existing.Count > 1000
            || remapped.Select(entry => entry.Id).Intersect(existing.Select(entry => entry.Id), StringComparer.Ordinal).Any())
        {
            throw MotionUnassessed(path, "native camera entries conflict with generated animation identities or budget");
        }

        // Camera entries take the first orders, and generated orders shift by that count. With 3
        // camera entries, Order 0 becomes 3 and TriggerRefOrder 1 becomes 4, while a null
        // TriggerRefOrder stays null.
        var merged = remapped.Concat(existing.Select(entry => entry with
        {
            Order = entry.Order + remapped.Count,
            TriggerRefOrder = entry.TriggerRefOrder + remapped.Count
        })).ToList();
        Fingerprint(merged, path);
        // A throwaway scene with the same ID, size and elements computes the merged schedule
        // without touching the target.
        var converted = new Scene(new SceneMetadata { Id = target.Metadata.Id, Size = target.Metadata.Size });
        converted.SetElements(elements);
        try
        {
            converted.ImportAnimations(merged);
        }
        catch (Exception exception) when (exception is AnimationCompatibilityException or InvalidDataException or ArgumentException)
        {
            DiagnosticsLogger.Warn(nameof(McpMotionCameraPreservation), "Native camera animation cannot be imported under the supported animation contract.");
            throw MotionUnassessed(path, "canonical animation import rejected an unsupported or invalid native contract");
        }

        var diagnostics = converted.AnimationStore.Schedule.Diagnostics;
        if (!diagnostics.IsEmpty)
        {
            throw MotionUnassessed(path, "merged native animation schedule has diagnostics");
        }

        var convertedById = Schedules(converted.AnimationStore.Schedule).ToDictionary(entry => entry.Entry.Id, StringComparer.Ordinal);
        // Each camera entry must keep its source start, end, parking, anchor bounds and click
        // ordinal. It must also end within the slide duration; for example, an end at 5200 ms on a
        // 5000 ms slide is rejected.
        foreach (var before in Schedules(scope.Owner.AnimationStore.Schedule).Where(entry => identities.ContainsKey(entry.Entry.Id)))
        {
            if (!convertedById.TryGetValue(identities[before.Entry.Id], out var after) || !SameTiming(before, after)
                || (durationMs is { } authoredDuration && after.EndTime.TotalMilliseconds > authoredDuration))
            {
                throw MotionUnassessed(path, "preserved camera timing would change or exceed the authored slide duration");
            }
        }

        // Every generated entry must keep its timing even though camera entries now come before
        // it.
        foreach (var before in Schedules(target.AnimationStore.Schedule))
        {
            if (!convertedById.TryGetValue(before.Entry.Id, out var after) || !SameTiming(before, after))
            {
                throw MotionUnassessed(path, "preserving camera motion would change generated animation timing or click boundaries");
            }
        }

        // The trial import must contain exactly the camera entries plus the target's own entries,
        // so no entry was lost or added.
        if (convertedById.Count != selected.Length + target.AnimationStore.Entries.Count)
        {
            throw MotionUnassessed(path, "native animation entries cannot be assessed one-to-one");
        }

        return merged;
    }

    /// <summary>
    /// Rejects camera animations that depend on anything outside the carried cameras. That covers
    /// clicks, interactions, references, and predecessors that belong to other content. It also
    /// rejects geometric motion on a moved or reserved frame, and timelines that canonical
    /// serialization would drop or invent.
    /// </summary>
    private static void ValidateCameraGraph(
        Scene source,
        List<AnimationEntryDto> all,
        Dictionary<string, string> map,
        HashSet<string> changedFrames,
        bool protectedPresenter,
        string path)
    {
        var sourceEntries = all.Where(entry => map.ContainsKey(entry.ElementId)).ToArray();
        var ids = sourceEntries.Select(entry => entry.Id).ToHashSet(StringComparer.Ordinal);
        // Fewer distinct IDs than entries means duplicate entry IDs. Schedule diagnostics on any
        // camera entry mean its dependencies are already broken.
        if (ids.Count != sourceEntries.Length
            || source.AnimationStore.Schedule.Diagnostics.Any(item => ids.Contains(item.EntryId)))
        {
            throw MotionUnassessed(path, "native camera animation identities or dependencies are invalid");
        }

        foreach (var entry in sourceEntries)
        {
            if (entry.Interaction is not null || entry.Trigger == (int)AnimationTrigger.OnClick)
            {
                throw MotionUnassessed(path, "camera interactions and click-driven animation require an explicit shared timeline edit");
            }

            // Because && binds tighter than ||, these are two separate tests: a reference entry
            // outside the camera set, or a trigger order that matches no camera entry.
            if (entry.ReferenceEntryId is { } reference && !ids.Contains(reference)
                || entry.TriggerRefOrder is { } order && !all.Any(candidate => candidate.Order == order && ids.Contains(candidate.Id)))
            {
                throw MotionUnassessed(path, "camera animation references content outside the preserved camera graph");
            }

            // A with-previous or after-previous entry times itself from the nearest earlier entry
            // of the same kind, which must also be a camera entry. With no predecessor at all, the
            // entry passes.
            if (entry.Trigger is (int)AnimationTrigger.WithPrevious or (int)AnimationTrigger.AfterPrevious)
            {
                var predecessor = all
                    .Where(candidate => candidate.Order < entry.Order && candidate.EffectiveKind == entry.EffectiveKind)
                    .MaxBy(candidate => candidate.Order);
                if (predecessor is not null && !ids.Contains(predecessor.Id))
                {
                    throw MotionUnassessed(path, "camera timing depends on replaced presentation content");
                }
            }

            // Geometry covers bounds, rotation, pivot and clip timelines; animating any of them
            // would move a frame that was rescaled or reserved for the presenter.
            if (changedFrames.Contains(entry.ElementId) || protectedPresenter)
            {
                var geometric = entry.Timelines.Any(timeline =>
                    timeline.PropertyPath.StartsWith("Bounds.", StringComparison.Ordinal)
                    || timeline.PropertyPath is "RotationOffset" or "Pivot.X" or "Pivot.Y" or "Clips");
                if (geometric)
                {
                    throw MotionUnassessed(path, "camera geometry motion requires an explicit frame transform and a proven swept person reservation");
                }
            }

            // Compares with the live store's entry: an empty entry is rejected, and so is any
            // keyframe property that does not appear among the DTO's timelines.
            var convertedEntry = source.AnimationStore.Entries.FirstOrDefault(candidate => candidate.Id == entry.Id);
            if (convertedEntry is not null && !convertedEntry.HasAnyKeyFrames)
            {
                throw MotionUnassessed(path, "an empty native camera entry could acquire preset motion during canonical import");
            }

            if (convertedEntry is null || convertedEntry.KeyFrames.Any(timeline => !entry.Timelines.Any(candidate => candidate.PropertyPath == timeline.Key)))
            {
                throw MotionUnassessed(path, "native camera motion contains a timeline unsupported by canonical serialization");
            }
        }
    }

    /// <summary>
    /// Flattens entry, exit, emphasis and every interactive sequence into one list of scheduled
    /// entries.
    /// </summary>
    private static IEnumerable<EntrySchedule> Schedules(AnimationSchedule schedule)
        => schedule.Entry
            .Concat(schedule.Exit)
            .Concat(schedule.Emphasis)
            .Concat(schedule.InteractiveById.Values.SelectMany(sequence => sequence.Entries));

    /// <summary>
    /// Timing matches only when start, end, parking, anchor bounds and click ordinal are all equal.
    /// </summary>
    private static bool SameTiming(EntrySchedule before, EntrySchedule after)
        => before.StartTime == after.StartTime
           && before.EndTime == after.EndTime
           && before.ParksHere == after.ParksHere
           && before.AnchorBounds == after.AnchorBounds
           && before.ClickOrdinal == after.ClickOrdinal;

    /// <summary>
    /// Creates the ID map for a source scene on first use; a later mapping for the same source ID
    /// overwrites the earlier one.
    /// </summary>
    private static void RecordScope(
        Dictionary<Scene, Dictionary<string, string>> scopes,
        Scene source,
        string sourceId,
        string targetId)
    {
        if (!scopes.TryGetValue(source, out var map))
        {
            scopes.Add(source, map = new Dictionary<string, string>(StringComparer.Ordinal));
        }

        map[sourceId] = targetId;
    }

    /// <summary>
    /// Builds a rejection for every camera-motion case, with a shared code and with the specific
    /// reason inserted into the message.
    /// </summary>
    private static McpDocumentMutationRejectedException MotionUnassessed(string path, string reason)
        => Reject(
            "CAMERA_MOTION_UNASSESSED",
            path,
            "Native camera motion cannot be preserved safely: " + reason + ".",
            "Camera-local motion with unchanged native and generated timing",
            "native camera motion requires an explicit edit",
            "Keep camera motion independent, preserve its frame and duration, or edit the native timeline explicitly before applying this deck.");

    /// <summary>
    /// Rejection used whenever automatic selection would have to choose between camera
    /// configurations that differ.
    /// </summary>
    private static McpDocumentMutationRejectedException Ambiguous(string path)
        => Reject("PRESENTER_CAMERA_AMBIGUOUS", path + ".cameraElementId", "Several native camera configurations are available; automatic selection would discard an unknown source.", "One unambiguous camera configuration", "multiple camera configurations", "Read motion_get_context and bind the intended native cameraElementId explicitly.");

    private static McpDocumentMutationRejectedException IdConflict(string path)
        => Reject("CAMERA_ELEMENT_ID_CONFLICT", path, "Generated content conflicts with a preserved native camera ID.", "Distinct generated content and native camera IDs", "native camera ID collision", "Rename the generated content element; do not overwrite native camera IDs.");

    /// <summary>
    /// Wraps a single error-severity finding in the rejection exception that every check in this
    /// class throws.
    /// </summary>
    private static McpDocumentMutationRejectedException Reject(string code, string path, string message, string expected, string actual, string repairHint)
        => new([new MotionFinding(code, "error", path, message, expected, actual, repairHint)]);
}
