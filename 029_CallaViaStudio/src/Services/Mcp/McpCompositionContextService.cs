/*
 * Builds a JSON report of where a slide's camera elements sit on its canvas and which rectangles
 * are left free for content. GetContext resolves the slide, checks element and canvas limits, and
 * applies the playback state from the optional delegate only when it matches the current document
 * token, revision and slide. It then resolves each slide or pinned camera's geometry, reserves the
 * presenter area, and subtracts occupied rectangles from the canvas through TryFreeRegions and
 * FreeRegions. The result carries a SHA-256 fingerprint of the inputs. The only state shared
 * across calls is the mutation service, the playback delegate and the static serializer options.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>
/// Holds no per-call state; each GetContext call reads the live document from the mutation service,
/// so repeated calls reflect edits made in between.
/// </summary>
internal sealed class McpCompositionContextService
{
    /// <summary>
    /// Caps the number of rectangle fragments the free-space subtraction may hold at once; reaching
    /// it aborts the split and reports an incomplete layout.
    /// </summary>
    private const int MaximumContentRegions = 64;
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);
    /// <summary>
    /// System.Text.Json throws on NaN or infinity by default; allowing named literals lets a camera
    /// with non-finite geometry still be hashed instead of failing the fingerprint.
    /// </summary>
    private static readonly JsonSerializerOptions FingerprintOptions =
        new(JsonSerializerDefaults.Web)
        {
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };
    private readonly McpDocumentMutationService _mutations;
    /// <summary>
    /// Optional; when absent, every context is computed in authored, unanimated coordinates.
    /// </summary>
    private readonly Func<McpPlaybackState?>? _getPlayback;

    public McpCompositionContextService(McpDocumentMutationService mutations,
        Func<McpPlaybackState?>? getPlayback = null)
    {
        _mutations = mutations;
        _getPlayback = getPlayback;
    }

    public JsonElement GetContext(Guid? slideId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var document = _mutations.RequireDocument();
        var project = document.Project;
        // A null slideId falls back to the current scene; an id that matches no scene yields null
        // and the ArgumentException below.
        var scene = slideId is { } id
            ? project.Scenes.FirstOrDefault(value => value.Metadata.Id == id)
            : project.CurrentScene;
        if (scene is null)
        {
            throw new ArgumentException(
                "Select an existing slide before inspecting composition.",
                nameof(slideId));
        }
        // Pinned elements are added to every slide's iteration, so they count toward the
        // 2000-element budget.
        if (scene.Elements.Count + project.PinnedElements.Count > 2_000)
        {
            throw new InvalidOperationException(
                "Composition inspection exceeds the 2000-element budget.");
        }
        var canvas = scene.Metadata.Size;
        // The canvas rectangle at the origin is the frame for all clipping and containment tests;
        // its size must be finite and positive because normalized coordinates divide by width and
        // height.
        var expected = new Rect2D(0, 0, canvas.Width, canvas.Height);
        if (!FinitePositive(expected))
        {
            throw new InvalidOperationException(
                "Composition inspection requires a finite positive canvas.");
        }
        var token = _mutations.Token(document);
        // Live playback is only consulted when the inspected slide is the current scene; any other
        // slide is reported in authored coordinates.
        var playback = ReferenceEquals(project.CurrentScene, scene)
            ? _getPlayback?.Invoke()
            : null;
        AnimationPhase playbackPhase = default;
        // Every binding field must agree before playback is trusted. The time must be finite,
        // non-negative and below the TimeSpan range so FromMilliseconds cannot overflow.
        // Enum.TryParse also accepts numeric strings such as "7", so IsDefined rejects phases that
        // name no member.
        var playbackApplied = playback is not null &&
            playback.DocumentToken == token &&
            playback.Revision == project.ContentVersion &&
            playback.SlideId == scene.Metadata.Id &&
            double.IsFinite(playback.TimeMs) &&
            playback.TimeMs >= 0 &&
            playback.TimeMs < TimeSpan.MaxValue.TotalMilliseconds &&
            Enum.TryParse<AnimationPhase>(playback.Phase, true, out playbackPhase) &&
            Enum.IsDefined(playbackPhase);
        var renderContext = SceneItemRenderContext.NoAnimation
            .WithAudience(SceneRenderAudience.Interactive);
        var playbackBindingMissing = false;
        if (playbackApplied && playback!.AnimationsEnabled)
        {
            var time = TimeSpan.FromMilliseconds(playback.TimeMs);
            var schedule = scene.AnimationStore.Schedule;
            var state = schedule.PlaybackState;
            // When the schedule has interactive triggers, a stored state whose generation differs
            // from the reported one, or no stored state at all, counts as a missing binding.
            playbackBindingMissing = schedule.InteractiveById.Count > 0 &&
                state?.Generation != playback.PlaybackGeneration;
            // With no usable stored state, a fresh state is built from the reported values.
            // Otherwise the stored state is copied with phase, position, released click, running
            // flag and generation taken from playback.
            var playbackState = state is null || playbackBindingMissing
                ? new AnimationPlaybackState(
                    playbackPhase,
                    time,
                    null,
                    playback.IsPlaying,
                    playback.ReleasedClickOrdinal,
                    playback.PlaybackGeneration,
                    null)
                : state with
                {
                    Phase = playbackPhase,
                    Position = time,
                    ReleasedClickOrdinal = playback.ReleasedClickOrdinal,
                    IsRunning = playback.IsPlaying,
                    Generation = playback.PlaybackGeneration
                };
            renderContext = new SceneItemRenderContext(
                time,
                scene.AnimationStore,
                playbackPhase,
                schedule: schedule.WithPlaybackState(playbackState));
        }
        var items = new List<object>();
        var occupied = new List<Rect2D>();
        var contained = new List<Rect2D>();
        var layerVisible = false;
        var outputVisible = false;
        var mediaPresent = false;
        var pinned = project.PinnedElements.ToHashSet();
        // Collects, with ordinal comparison, the ids that have animation entries; these feed the
        // mediaPresent test below.
        var animated = scene.AnimationStore.Entries
            .Select(entry => entry.ElementId)
            .ToHashSet(StringComparer.Ordinal);
        // Slide elements come first, then pinned ones; anything that is not a camera is skipped
        // and never affects occupancy.
        foreach (var element in scene.Elements.Concat(project.PinnedElements))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (element.Properties is not CameraProperties camera)
            {
                continue;
            }
            var frame = element.Bounds;
            // Wraps the domain element in a SceneItem so the shared animation resolver can compute
            // its on-screen geometry; bounds are narrowed to float here.
            var item = new SceneItem(0)
            {
                ElementId = element.Id,
                Bounds = new RectF(
                    (float)frame.X,
                    (float)frame.Y,
                    (float)frame.Width,
                    (float)frame.Height),
                Rotation = element.Rotation,
                Pivot = element.Pivot,
                Opacity = element.Opacity
            };
            item.SetDomainVisibility(
                element.IsVisible,
                element.IsIncludedInCapture,
                element.IsRenderSuppressed);
            var projectScope = pinned.Contains(element);
            // Only a slide-scoped camera that is enabled, included in capture and animated marks
            // media as present.
            mediaPresent |= !projectScope &&
                camera.IsEnabled &&
                element.IsIncludedInCapture &&
                animated.Contains(element.Id);
            // Pinned cameras always resolve without animation, so project-scope geometry ignores
            // the playback position.
            var resolved = SceneItemAnimationResolver.Resolve(
                item,
                projectScope ? SceneItemRenderContext.NoAnimation : renderContext,
                canvas);
            var absolute = new Rect2D(
                resolved.Bounds.X,
                resolved.Bounds.Y,
                resolved.Bounds.Width,
                resolved.Bounds.Height);
            // Geometry counts as usable only when the resolved bounds are finite and positive and
            // rotation and opacity are finite; the rotated hull must pass the same check on the
            // next lines.
            var geometryAvailable = FinitePositive(absolute) &&
                float.IsFinite(resolved.Rotation) &&
                float.IsFinite(resolved.Opacity);
            var footprint = geometryAvailable
                ? RotatedHull(absolute, resolved.Pivot, resolved.Rotation)
                : default(Rect2D);
            geometryAvailable &= FinitePositive(footprint);
            var observableOpacity = resolved.Visible && resolved.Opacity > 0;
            // Containment is edge-inclusive. On a 1920x1080 canvas a hull at (1800,0,120,1080) is
            // inside, but one at (1801,0,120,1080) reaches 1921 and is not.
            var inside = geometryAvailable &&
                footprint.Left >= expected.Left &&
                footprint.Top >= expected.Top &&
                footprint.Right <= expected.Right &&
                footprint.Bottom <= expected.Bottom;
            // Only cameras that are visible, have positive opacity and are enabled affect the
            // visibility flags and the occupied lists.
            if (resolved.Visible &&
                resolved.Opacity > 0 &&
                camera.IsEnabled)
            {
                // A visible camera whose geometry cannot be computed marks output as visible;
                // later this raises collision and makes the result indeterminate.
                outputVisible |= !geometryAvailable;
                layerVisible |= inside;
                // Footprints are recorded after clipping to the canvas. Those fully inside it also
                // mark layerVisible and stay free for content when a person region is reserved.
                if (geometryAvailable && Clip(footprint, expected) is { } clipped)
                {
                    (inside ? contained : occupied).Add(clipped);
                }
            }
            // Fields that depend on geometry are null when it is unusable. Normalized values
            // divide by canvas size, so x 960 on a 1920-wide canvas becomes 0.5.
            items.Add(new
            {
                id = element.Id,
                cue = projectScope ? "project" : "slide",
                layer = element.LayerHint,
                order = element.ZIndex,
                bounds = FinitePositive(frame) ? Rect(frame) : null,
                absolute = geometryAvailable ? Rect(absolute) : null,
                footprint = geometryAvailable ? Rect(footprint) : null,
                normalized = geometryAvailable ? Rect(new Rect2D(
                    absolute.X / canvas.Width,
                    absolute.Y / canvas.Height,
                    absolute.Width / canvas.Width,
                    absolute.Height / canvas.Height), "normalized") : null,
                containsCamera = inside,
                outputIntersectsCamera = geometryAvailable,
                rotation = float.IsFinite(resolved.Rotation) ? resolved.Rotation : (float?)null,
                opacity = float.IsFinite(resolved.Opacity) ? resolved.Opacity : (float?)null,
                observableOpacity,
                extents = "unassessed",
                solo = element.IsIncludedInCapture,
                enabled = camera.IsEnabled,
                source = element.MediaSource is null ? "notAttached" : "attached",
                audio = "unassessed",
                stretch = camera.Stretch
            });
        }
        // && binds tighter than ||, so this is true when the playback binding is missing, or when
        // animated media exists but playback was not applied.
        var presenterAccounted = mediaPresent &&
            !playbackApplied ||
            playbackBindingMissing;
        var speaker = scene.Metadata.Speaker;
        var projectPresenterComposition = speaker?.Composition?.Mode is ScenePresenterMode.Project;
        var reserved = PresenterLayoutValidator.GetReservedBounds(scene);
        // declaredComposition when the speaker has a composition, editorGuide when a speaker has
        // none, unspecified when there is no speaker.
        var reservedCue = speaker?.Composition is null
            ? speaker is null ? "unspecified" : "editorGuide"
            : "declaredComposition";
        // The speaker's own bounds are a fallback only when the validator returned nothing and the
        // speaker declares no composition.
        if (reserved is null && speaker is not null && speaker.Composition is null)
        {
            reserved = speaker.ToBounds(canvas);
        }
        var reservedClipped = reserved is { } area ? Clip(area, expected) : null;
        if (reservedClipped is null)
        {
            occupied.AddRange(contained);
        }
        // A collision is reported outside project mode when no reserved area overlaps the canvas
        // and some visible camera has unusable geometry.
        var presenterCollision = !projectPresenterComposition &&
            reservedClipped is null &&
            outputVisible;
        var reservedValid = reserved is { } reservedFrame &&
            FinitePositive(reservedFrame) &&
            reservedClipped is not null;
        var presenterIndeterminate = reservedValid && !mediaPresent;
        var occupiedForLayout = new List<Rect2D>();
        // In project presenter mode nothing is subtracted, so the free space is the whole canvas.
        if (!projectPresenterComposition)
        {
            if (reservedClipped is { } clippedReserved)
            {
                occupiedForLayout.Add(clippedReserved);
            }
            occupiedForLayout.AddRange(occupied);
        }
        var layoutComplete = TryFreeRegions(
            expected,
            occupiedForLayout,
            cancellationToken,
            out var regions);
        // Extension data on the composition forces an indeterminate result in any mode; an
        // indeterminate result empties freeRegions.
        var indeterminate = speaker?.Composition?.ExtensionData is { Count: > 0 }
            || !projectPresenterComposition &&
                (presenterAccounted ||
                presenterCollision ||
                presenterIndeterminate ||
                outputVisible ||
                !layoutComplete);
        cancellationToken.ThrowIfCancellationRequested();
        return JsonSerializer.SerializeToElement(
            new
            {
                document = token,
                revision = project.ContentVersion,
                canvas = new
                {
                    slideId = scene.Metadata.Id,
                    size = new { width = canvas.Width, height = canvas.Height },
                    fingerprint = Fingerprint(document, scene)
                },
                playback = new
                {
                    coordinate = playbackApplied ? "nativePlaybackState" : "authored",
                    phase = renderContext.Phase.ToString().ToLowerInvariant(),
                    timeMs = renderContext.Time.TotalMilliseconds,
                    exportEquivalence = outputVisible ? "unassessed" : "nativeSnapshot",
                    deterministic = false
                },
                items,
                presenter = new
                {
                    cue = reservedCue,
                    mode = speaker is { Composition: { } composition }
                        ? composition.Mode.ToString().ToLowerInvariant()
                        : null,
                    reservedRectangle = reserved is not null
                        ? Rect(speaker!.NormalizedBounds, "normalized")
                        : null,
                    clippedRectangle = reservedClipped is not null ? Rect(reservedClipped.Value) : null,
                    hidden = speaker?.IsHidden,
                    hideInFullscreen = speaker?.HideInFullscreen
                },
                collision = presenterCollision,
                occlusion = presenterIndeterminate,
                freeRegions = indeterminate
                    ? Array.Empty<object>()
                    : regions.Select(value => Rect(value)).ToArray(),
                indeterminate = new[]
                {
                    "actualPersonSilhouette",
                    "facePosition",
                    "sourceFrameAvailability",
                    "layerVisibility",
                    "outputCrop",
                    "pixelOcclusion"
                }
            },
            JsonOptions);
    }

    /// <summary>
    /// Hashes the slide id, canvas size, speaker and every camera's placement and device settings,
    /// slide cameras first and then pinned ones in collection order. It returns 64 lowercase hex
    /// characters, so reordering cameras or changing any listed field changes the value.
    /// </summary>
    internal static string Fingerprint(
        PresentationDocumentSession document,
        Scene scene)
    {
        var material = new
        {
            slide = scene.Metadata.Id,
            canvas = new { width = scene.Metadata.Size.Width, height = scene.Metadata.Size.Height },
            speaker = scene.Metadata.Speaker,
            cameras = scene.Elements.Select(element => (element, scope: "slide"))
                .Concat(document.Project.PinnedElements.Select(element => (element, scope: "project")))
                .Where(value => value.element.Properties is CameraProperties)
                .Select(value =>
                {
                    var element = value.element;
                    var camera = (CameraProperties)element.Properties;
                    return new
                    {
                        id = element.Id,
                        value.scope,
                        bounds = Rect(element.Bounds),
                        rotation = element.Rotation,
                        pivot = new { x = element.Pivot.X, y = element.Pivot.Y },
                        opacity = element.Opacity,
                        visible = element.IsVisible,
                        output = element.IsIncludedInCapture,
                        layer = element.LayerHint,
                        order = element.ZIndex,
                        clips = element.Clips.CanonicalJson,
                        device = camera.DeviceId,
                        enabled = camera.IsEnabled,
                        stretch = camera.Stretch,
                        cameraRotation = camera.Rotation,
                        camera.FormatWidth,
                        camera.FormatHeight,
                        camera.FormatFps
                    };
                })
                .ToArray()
        };
        return Convert.ToHexStringLower(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(material, FingerprintOptions)));
    }

    /// <summary>
    /// Subtracts one rectangle from a region and yields at most four non-overlapping pieces:
    /// full-width strips above and below, then left and right strips spanning only the clipped
    /// height. Canvas (0,0,100,100) minus (20,30,40,50) yields (0,0,100,30), (0,80,100,20),
    /// (0,30,20,50) and (60,30,40,50).
    /// </summary>
    internal static IEnumerable<Rect2D> FreeRegions(
        Rect2D canvas,
        Rect2D? occupied)
    {
        // A missing rectangle, or one that does not overlap the region, leaves the region whole; a
        // rectangle covering the region yields nothing, so that region disappears.
        if (occupied is not { } requested ||
            Clip(requested, canvas) is not { } clipped)
        {
            yield return canvas;
            yield break;
        }
        if (clipped.Y > canvas.Y)
        {
            yield return new Rect2D(
                canvas.X,
                canvas.Y,
                canvas.Width,
                clipped.Y - canvas.Y);
        }
        if (clipped.Bottom < canvas.Bottom)
        {
            yield return new Rect2D(
                canvas.X,
                clipped.Bottom,
                canvas.Width,
                canvas.Bottom - clipped.Bottom);
        }
        if (clipped.X > canvas.X)
        {
            yield return new Rect2D(
                canvas.X,
                clipped.Y,
                clipped.X - canvas.X,
                clipped.Height);
        }
        if (clipped.Right < canvas.Right)
        {
            yield return new Rect2D(
                clipped.Right,
                clipped.Y,
                canvas.Right - clipped.Right,
                clipped.Height);
        }
    }

    /// <summary>
    /// Subtracts each occupied rectangle in turn from every current fragment. A fragment can split
    /// into four, so the count can grow fast. With no occupied rectangles the canvas is returned
    /// whole with true.
    /// </summary>
    private static bool TryFreeRegions(
        Rect2D canvas,
        IEnumerable<Rect2D> occupied,
        CancellationToken cancellationToken,
        out List<Rect2D> regions)
    {
        regions = [canvas];
        foreach (var previous in occupied)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var next = new List<Rect2D>();
            foreach (var source in regions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var candidate in FreeRegions(source, previous))
                {
                    // A 65th fragment cannot be stored; the result is then an empty list and
                    // false, which the caller treats as an incomplete layout.
                    if (next.Count == MaximumContentRegions)
                    {
                        regions = [];
                        return false;
                    }
                    next.Add(candidate);
                }
            }
            regions = next;
        }
        return true;
    }

    /// <summary>
    /// Returns the axis-aligned box enclosing the frame rotated by the given degrees about its
    /// rotation origin. For a 100x50 frame at the origin turned 90 degrees about (50,25), the
    /// corners span x 25 to 75 and y -25 to 75.
    /// </summary>
    private static Rect2D RotatedHull(Rect2D frame, Point2D pivot, float rotation)
    {
        if (rotation == 0)
        {
            return frame;
        }
        var center = ElementTransformGeometry.RotationOrigin(frame, pivot);
        var radians = rotation * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var left = double.PositiveInfinity;
        var top = double.PositiveInfinity;
        var right = double.NegativeInfinity;
        var bottom = double.NegativeInfinity;
        foreach (var point in new[]
        {
            new Point2D(frame.Left, frame.Top),
            new Point2D(frame.Right, frame.Top),
            new Point2D(frame.Right, frame.Bottom),
            new Point2D(frame.Left, frame.Bottom)
        })
        {
            var x = center.X + (point.X - center.X) * cos
                - (point.Y - center.Y) * sin;
            var y = center.Y + (point.X - center.X) * sin
                + (point.Y - center.Y) * cos;
            left = Math.Min(left, x);
            top = Math.Min(top, y);
            right = Math.Max(right, x);
            bottom = Math.Max(bottom, y);
        }
        // Each edge moves outward by one representable double so rounding in sine and cosine
        // cannot shrink the box. As a result, a rotated hull that lands exactly on a canvas edge
        // does not count as inside.
        left = Math.BitDecrement(left);
        top = Math.BitDecrement(top);
        right = Math.BitIncrement(right);
        bottom = Math.BitIncrement(bottom);
        return new Rect2D(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Rejects NaN or infinite edges and zero or negative width or height.
    /// </summary>
    private static bool FinitePositive(Rect2D area) =>
        double.IsFinite(area.Left) && double.IsFinite(area.Top) &&
        double.IsFinite(area.Right) && double.IsFinite(area.Bottom) &&
        area.Width > 0 && area.Height > 0;

    /// <summary>
    /// Returns the intersection, or null when the rectangles only touch or do not overlap. Canvas
    /// (0,0,100,100) and area (90,-10,30,30) give (90,0,10,20).
    /// </summary>
    private static Rect2D? Clip(Rect2D area, Rect2D canvas)
    {
        var left = Math.Max(canvas.X, area.X);
        var top = Math.Max(canvas.Y, area.Y);
        var right = Math.Min(canvas.Right, area.Right);
        var bottom = Math.Min(canvas.Bottom, area.Bottom);
        return right > left && bottom > top
            ? new Rect2D(left, top, right - left, bottom - top)
            : null;
    }

    /// <summary>
    /// Pixel rectangles use the default unit; callers pass "normalized" for values expressed as
    /// fractions of the canvas.
    /// </summary>
    private static object Rect(Rect2D bounds, string unit = "px") => new
    {
        unit,
        x = bounds.X,
        y = bounds.Y,
        width = bounds.Width,
        height = bounds.Height
    };
}
