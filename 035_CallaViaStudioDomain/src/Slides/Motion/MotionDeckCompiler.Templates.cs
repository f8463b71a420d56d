/*
 * Compiles JSON-described slide input into native scene objects: it checks patch targets, moves,
 * resizes and restyles existing elements, declares the JSON contracts for vector paths and
 * presenter regions, and turns animation keys and transitions into native timelines and codes.
 * Template references and pre-parsed slide specs go through TemplateResolver and then
 * LayoutTranslator.Materialize to become scenes. The private helpers report bad input by throwing
 * what Invalid returns, with an error code, a JSON path, a message, the expected form and the
 * offending value. CompileSlideSpecs does not throw for bad specs; it collects AntiSlopFinding
 * entries and returns an empty scene list whenever a spec fails to resolve or a P0 finding
 * appears.
 */
using System.Threading;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.IO;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Generation;
using CallaVia.Studio.Domain.Slides.Registry;
using CallaVia.Studio.Domain.Slides.Validation;

namespace CallaVia.Studio.Domain.Slides.Motion;

public static partial class MotionDeckCompiler
{
    /// <summary>
    /// Looks up the element by id, rejects it if it is missing or locked, and accepts it only when
    /// its Type matches its properties class. Rectangles and circles must have no curve and no
    /// callout, lines must have no callout, and rectangles also need a ShapeKind listed in
    /// ShapeKinds.Values. Every other element type is reported as TARGET_UNSUPPORTED.
    /// </summary>
    private static SceneElement PatchTarget(Dictionary<string, SceneElement> elements, string id, string path)
    {
        if (!elements.TryGetValue(id, out SceneElement? target)) { throw Invalid("TARGET_MISSING", path, "Native target does not exist", "existing native element id", id); }
        if (target.IsLocked) { throw Invalid("TARGET_LOCKED", path, "Locked elements cannot be patched", "unlocked element", id); }
        bool supported = target.Type switch
        {
            ElementType.Text => target.Properties is TextProperties,
            ElementType.Image => target.Properties is ImageProperties,
            ElementType.Rectangle => target.Properties is GeometricProperties rectangle && rectangle is { HasCurve: false, HasCallout: false } && ShapeKinds.Values.Contains(rectangle.ShapeKind),
            ElementType.Circle => target.Properties is GeometricProperties circle && circle is { HasCurve: false, HasCallout: false },
            ElementType.Line => target.Properties is GeometricProperties line && line is { HasCallout: false },
            _ => false,
        };
        if (!supported) { throw Invalid("TARGET_UNSUPPORTED", path, "Target requires its native specialized editor", "text, image, native shape or line without callouts", target.Type.ToString()); }
        return target;
    }

    /// <summary>
    /// Text flagged with RequiresReplacementFont cannot be edited here, so the caller gets
    /// FONT_REPLACEMENT_REQUIRED instead of a change to that text.
    /// </summary>
    private static void RequireEditableText(TextProperties text, string path)
    {
        if (text.RequiresReplacementFont)
        {
            throw Invalid("FONT_REPLACEMENT_REQUIRED", path, "PDF appearance text needs an explicit replacement font in the native editor", "editable native text", "PDF appearance text");
        }
    }

    /// <summary>
    /// Sets the element's bounds, adjusting its content by one of two routes: a pure translation,
    /// or a proportional remap of geometric endpoints.
    /// </summary>
    private static void SetPatchBounds(SceneElement target, Rect2D bounds, string path)
    {
        Rect2D original = target.Bounds;
        bool valid = double.IsFinite(original.X) && double.IsFinite(original.Y) && double.IsFinite(original.Width) && double.IsFinite(original.Height);
        // Geometric elements must start with finite, positive-size bounds and finite endpoints,
        // because the scale factors below divide by the original width and height.
        if (target.Properties is GeometricProperties geometry && (!valid || original.Width <= 0 || original.Height <= 0 || !double.IsFinite(geometry.StartX) || !double.IsFinite(geometry.StartY) || !double.IsFinite(geometry.EndX) || !double.IsFinite(geometry.EndY))) { throw Invalid("BOUNDS_INVALID", path, "Cannot transform degenerate native geometry", "positive finite native bounds and endpoints", target.Id); }
        // A non-geometric element whose size does not change is shifted with Move by the offset
        // between the two origins. Example: original (10,20,100,50) and new (40,20,100,50) gives
        // Move(30,0). Bounds are then set to the exact requested rectangle.
        if (valid && !(target.Properties is GeometricProperties) && original.Width == bounds.Width && original.Height == bounds.Height)
        {
            target.Move(new Vector2D(bounds.X - original.X, bounds.Y - original.Y));
            target.Bounds = bounds;
            return;
        }
        // Each endpoint keeps its relative position inside the box. Example: original X=0,
        // Width=100 and new X=50, Width=200 map StartX 25 to 50 + 25*2 = 100.
        if (target.Properties is GeometricProperties editableGeometry)
        {
            double scaleX = bounds.Width / original.Width, scaleY = bounds.Height / original.Height;
            double startX = bounds.X + ((editableGeometry.StartX - original.X) * scaleX), startY = bounds.Y + ((editableGeometry.StartY - original.Y) * scaleY);
            double endX = bounds.X + ((editableGeometry.EndX - original.X) * scaleX), endY = bounds.Y + ((editableGeometry.EndY - original.Y) * scaleY);
            // Large scale factors can push the mapped coordinates to infinity, so the result is
            // checked again before it is written.
            if (!double.IsFinite(startX) || !double.IsFinite(startY) || !double.IsFinite(endX) || !double.IsFinite(endY)) { throw Invalid("BOUNDS_INVALID", path, "Native endpoint transform exceeds numeric range", "finite native geometry", target.Id); }
            editableGeometry.TransformEndpoints(startX, startY, endX, endY);
        }
        // A non-geometric element that is resized, or that had non-finite bounds, only gets its
        // Bounds replaced, with no Move.
        target.Bounds = bounds;
    }

    /// <summary>
    /// Each style field is tried in a fixed order: typography (text elements only), then the shared
    /// visual style, then the element-specific cases below. A field that none of them accepts
    /// throws PROPERTY_TARGET.
    /// </summary>
    private static void ApplyPatchStyle(SceneElement target, Reader style)
    {
        // The bounds are captured before any field is applied and restored at the end for
        // geometric elements, so styling never changes their bounds.
        Rect2D originalBounds = target.Bounds;
        foreach (JsonProperty field in style.Value.EnumerateObject())
        {
            Reader property = style.Required(field.Name);
            if (target.Properties is TextProperties text && ApplyTypographyStyle(text, field.Name, property)) { continue; }
            if (ApplyVisualStyle(target, field.Name, property)) { continue; }
            switch (field.Name)
            {
                case "opacity":
                    target.Opacity = (float)property.Double();
                    break;
                case "rotation":
                    target.Rotation = (float)property.Double();
                    break;
                case "visible":
                    target.IsVisible = property.Boolean();
                    break;
                case "zIndex":
                    // The cast truncates the fractional part, so 2.9 becomes z-index 2.
                    target.ZIndex = (int)property.Double();
                    break;
                case "color" when target.Properties is GeometricProperties geometry:
                    {
                        ColorRgba color = property.Color();
                        geometry.ColorR = color.R; geometry.ColorG = color.G; geometry.ColorB = color.B; geometry.ColorA = color.A;
                        break;
                    }
                // A JSON null turns the fill off and leaves the stored fill channels unchanged.
                // Lines do not match this case, so a fill on a line falls to the default error.
                case "fill" when target.Properties is GeometricProperties geometry && target.Type != ElementType.Line:
                    if (property.Value.ValueKind == JsonValueKind.Null) { geometry.HasFill = false; }
                    else { ColorRgba fill = property.Color(); geometry.FillR = fill.R; geometry.FillG = fill.G; geometry.FillB = fill.B; geometry.FillA = fill.A; }
                    break;
                case "strokeWidth" when target.Properties is GeometricProperties geometry:
                    geometry.Thickness = (float)property.Double();
                    break;
                case "stretch" when target.Properties is ImageProperties image:
                    // Named modes map to native codes, and any other string maps to 0.
                    image.Stretch = property.String() switch { "uniform" => 2, "uniformToFill" => 3, "fill" => 1, _ => 0 };
                    break;
                default:
                    throw Invalid("PROPERTY_TARGET", property.Path, "Style field does not apply to this element", $"style supported by {target.Type}", field.Name);
            }
        }
        if (target.Properties is GeometricProperties) { target.Bounds = originalBounds; }
    }

    private static ContractNode VectorPathContract()
    {
        Dictionary<string, ContractNode> commands = new(StringComparer.Ordinal);
        foreach ((string op, int points) in new[] { ("move", 2), ("line", 2), ("quad", 4), ("cubic", 6), ("close", 0) }) { commands.Add(op, Obj(("op", EnumValue(op)), ("points", Arr(Num(0, 1, false), points, points)))); }
        return new DescribedContract(Obj(("fillRule?", EnumValue("nonzero", "evenOdd")), ("commands", Arr(Choice("op", commands), 2, 1024))), "Native editable path in normalized element coordinates. Each contour starts with move; line, quadratic and cubic segments require an open contour. close closes that contour. No SVG/XML, external resources or arbitrary markup.");
    }

    private static VectorPathData CompileVectorPath(Reader path)
    {
        // Re-parses the raw JSON with the native path parser. An ArgumentException, such as a
        // segment without an open contour, becomes a VECTOR_PATH error that carries the parser's
        // message.
        try { return VectorPathData.Parse(path.Value.GetRawText()); } catch (ArgumentException ex) { throw Invalid("VECTOR_PATH", path.Path, ex.Message, "valid bounded native path contours", "invalid path"); }
    }

    /// <summary>
    /// The "none" case takes only the mode. "background" and "window" share one shape, and their w
    /// and h have a minimum of double.Epsilon, so a zero size is rejected at the contract level.
    /// </summary>
    private static ContractNode PresenterContract()
    {
        Dictionary<string, ContractNode> cases = new(StringComparer.Ordinal) { ["none"] = Obj(("mode", EnumValue("none"))) };
        foreach (string mode in new[] { "background", "window" })
        {
            cases.Add(mode, Obj(("mode", EnumValue(mode)), ("region", Obj(("unit", EnumValue("normalized")), ("x", Num(0, 1, false)), ("y", Num(0, 1, false)), ("w", Num(double.Epsilon, 1, false)), ("h", Num(double.Epsilon, 1, false)))), ("paddingPx?", Num(0, 512, false)), ("cameraElementId?", TextValue(512, false)), ("allowOverlap?", Arr(Identifier(), 0, MaximumElements))));
        }
        return Choice("mode", cases);
    }

    /// <summary>
    /// An absent presenter object leaves the scene's existing speaker settings untouched.
    /// </summary>
    private static void CompilePresenter(Reader? source, Scene scene, Dictionary<string, SceneElement> elements)
    {
        if (source is not Reader presenter) { return; }
        string mode = presenter.Required("mode").String();
        // "none" installs fixed speaker settings with ScenePresenterMode.None and no overlap list.
        if (string.Equals(mode, "none", StringComparison.Ordinal))
        { scene.Metadata.Speaker = new SceneSpeakerSettings(0.25, 0, 0.5, 1, false, null, true, false, new ScenePresenterComposition(ScenePresenterMode.None, 0, null, default)); return; }
        Reader region = presenter.Required("region");
        double left = region.Required("x").Double(), top = region.Required("y").Double(), width = region.Required("w").Double(), height = region.Required("h").Double();
        // The contract bounds each value on its own, so the combined fit is checked here. Example:
        // x=0.6 with w=0.5 sums to 1.1 and is rejected. The `<=` tests also reject a width or
        // height too small to change the sum.
        if (left + width > 1 || top + height > 1 || left + width <= left || top + height <= top) { throw Invalid("PRESENTER_REGION", region.Path, "Presenter region must fit inside the canvas with positive area", "0 <= x,y; 0 < w,h; x+w <= 1; y+h <= 1", $"{left},{top},{width},{height}"); }
        ImmutableArray<string>.Builder allowed = ImmutableArray.CreateBuilder<string>();
        // Each allowOverlap id must name an element of this slide and may appear only once; the
        // element's own Id is stored.
        foreach (Reader reference in presenter.Optional("allowOverlap")?.Items() ?? Array.Empty<Reader>())
        {
            string id = reference.String();
            if (!elements.TryGetValue(id, out SceneElement? element)) { throw Invalid("PRESENTER_OVERLAP_TARGET", reference.Path, "Allowed decoration does not exist", "local element ID in this slide", id); }
            if (allowed.Contains(element.Id, StringComparer.Ordinal)) { throw Invalid("DUPLICATE_ID", reference.Path, "Allowed decoration IDs must be unique", "unique local ID", id); }
            allowed.Add(element.Id);
        }
        string? camera = presenter.Optional("cameraElementId")?.String();
        // Repeats the contract's 512-character limit and also rejects whitespace-only ids.
        if (camera is not null && (string.IsNullOrWhiteSpace(camera) || camera.Length > 512)) { throw Invalid("PRESENTER_CAMERA_ID", presenter.Path + ".cameraElementId", "Camera binding must be a nonempty bounded native ID", "1..512 characters, not whitespace", "invalid native ID"); }
        // paddingPx defaults to 0, and any mode other than "background" becomes Window.
        scene.Metadata.Speaker = new SceneSpeakerSettings(left, top, width, height, false, null, false, false, new ScenePresenterComposition(string.Equals(mode, "background", StringComparison.Ordinal) ? ScenePresenterMode.Background : ScenePresenterMode.Window, presenter.Optional("paddingPx")?.Double() ?? 0, camera, allowed.ToImmutable()));
    }

    /// <summary>
    /// Appends one keyframe to the entry's timeline for the definition's path. Colors and booleans
    /// are stored as-is, while numbers are range-checked and stored as float or double according to
    /// SinglePrecision.
    /// </summary>
    private static void AddPropertyKey(AnimationEntry entry, PropertyDefinition definition, Reader value, TimeSpan time, IEasing easing, SceneElement target, Size2D canvas)
    {
        switch (definition.Kind)
        {
            case MotionValueKind.Color:
                entry.GetOrCreateTimeline<ColorRgba>(definition.Path).Add(new KeyFrame<ColorRgba>(time, value.Color(), easing));
                return;
            case MotionValueKind.Boolean:
                entry.GetOrCreateTimeline<bool>(definition.Path).Add(new KeyFrame<bool>(time, value.Boolean(), easing));
                return;
        }
        // Normalized limits are scaled to canvas pixels by axis. Example: Minimum 0 and Maximum 1
        // on X with a 1920-wide canvas accept 0..1920.
        double scale = definition.Axis == MotionAxis.X ? canvas.Width : definition.Axis == MotionAxis.Y ? canvas.Height : 1;
        double number = value.Number(definition.Minimum * scale, definition.Maximum * scale);
        // Relative values are offsets from the target's current position. Example: 100 on X with
        // Bounds.X 200 becomes 300.
        if (definition.Relative) { number += definition.Axis == MotionAxis.X ? target.Bounds.X : target.Bounds.Y; }
        if (definition.SinglePrecision)
        {
            entry.GetOrCreateTimeline<float>(definition.Path).Add(new KeyFrame<float>(time, (float)number, easing));
            return;
        }
        entry.GetOrCreateTimeline<double>(definition.Path).Add(new KeyFrame<double>(time, number, easing));
    }

    /// <summary>
    /// "cut" returns the shared Cut settings before any other field is read. For every other type
    /// the duration must lie between 1 and the slide duration truncated to whole milliseconds.
    /// </summary>
    private static SceneTransitionSettings CompileTransition(Reader transition, double slideDuration)
    {
        string type = transition.Required("type").String();
        if (string.Equals(type, "cut", StringComparison.Ordinal)) { return SceneTransitionSettings.Cut; }
        int duration = transition.Required("durationMs").Integer(1, (int)slideDuration);
        string direction = transition.Optional("direction")?.String() ?? "left";
        string easing = transition.Optional("easing")?.String() ?? "linear";
        // The type is mapped to a fixed native code, and an unknown type throws
        // InvalidDataException rather than an Invalid error.
        int nativeType = type switch { "slide" => 0, "fade" => 1, "zoom" => 2, "wipe" => 3, "zoom-slide" => 4, "scale" => 5, _ => throw new InvalidDataException("Unknown transition type.") };
        // Any direction other than left, right or up maps to 3. An easing name missing from
        // NativeEasings makes the dictionary lookup throw.
        int nativeDirection = direction switch { "left" => 0, "right" => 1, "up" => 2, _ => 3 };
        return new SceneTransitionSettings(nativeType, duration, (int)NativeEasings[easing], nativeDirection);
    }

    /// <summary>
    /// Builds a validated composition directly from pre-parsed generation specifications.
    /// </summary>
    public static SlideSpecCompilation CompileSlideSpecs(ImmutableArray<SlideSpec> specs, SlideTheme theme, Size2D slideSize, LayoutZone? defaultZone = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(theme);
        cancellationToken.ThrowIfCancellationRequested();
        // A default or empty array compiles to an "ok" result with no scenes and no findings.
        if (specs.IsDefaultOrEmpty)
        {
            return new SlideSpecCompilation([], [], "ok");
        }

        ImmutableArray<ResolvedTemplate>.Builder resolved = ImmutableArray.CreateBuilder<ResolvedTemplate>(specs.Length);
        ImmutableArray<AntiSlopFinding>.Builder failures = ImmutableArray.CreateBuilder<AntiSlopFinding>();

        // Resolves every spec before materializing any, so that all resolution failures are
        // reported together.
        for (int index = 0; index < specs.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SlideSpec spec = specs[index];
            TemplateResolution resolution = TemplateResolver.Resolve(
                spec,
                theme,
                slideSize,
                defaultZone,
                null,
                true,
                false,
                cancellationToken);

            if (resolution.Template is { } template)
            {
                resolved.Add(template);
                continue;
            }

            // The spec's position in the input array goes into the finding, so a caller can find
            // the spec to correct.
            failures.Add(DescribeTemplateFailure(spec, theme, index, resolution.Error));
        }

        // A single failed spec discards every scene. The summary says whether all specs or only
        // some of them were dropped.
        if (failures.Count > 0)
        {
            string summary = failures.Count == specs.Length
                ? $"All {specs.Length} specs were dropped — unknown layout or palette ids. Re-emit using only ids from themes_list / theme_get_layout."
                : $"{failures.Count} of {specs.Length} specs dropped — unknown layout or palette ids. Re-emit corrected specs.";
            return new SlideSpecCompilation([], failures.ToImmutable(), summary);
        }

        // Materialization runs only after every spec has resolved, and it is checked for
        // cancellation between scenes.
        ImmutableArray<Scene>.Builder materialized = ImmutableArray.CreateBuilder<Scene>(resolved.Count);
        foreach (ResolvedTemplate template in resolved)
        {
            cancellationToken.ThrowIfCancellationRequested();
            materialized.Add(LayoutTranslator.Materialize(template, cancellationToken));
        }

        ImmutableArray<Scene> scenes = materialized.ToImmutable();
        cancellationToken.ThrowIfCancellationRequested();
        ImmutableArray<AntiSlopFinding> findings = AntiSlopValidator.ValidateMany(scenes);
        cancellationToken.ThrowIfCancellationRequested();
        // Findings below P0 are returned with the scenes. Any P0 finding empties the scene list
        // but still returns all findings.
        if (findings.Any(static finding => finding.Severity == AntiSlopSeverity.P0))
        {
            return new SlideSpecCompilation([], findings, "Generated content failed anti-slop validation.");
        }

        return new SlideSpecCompilation(scenes, findings, "ok");
    }

    /// <summary>
    /// Picks a code and message from the error value. The exact combination of LayoutMissing and
    /// PaletteMissing is tested first, then LayoutMissing alone, and any other value falls through
    /// to the palette message. Each result is a P0 finding located at spec[index].
    /// </summary>
    private static AntiSlopFinding DescribeTemplateFailure(SlideSpec spec, SlideTheme theme, int index, TemplateResolutionError error)
    {
        string code;
        string message;
        if (error == (TemplateResolutionError.LayoutMissing | TemplateResolutionError.PaletteMissing))
        {
            code = "unknown-layout-and-palette";
            message = $"slide[{index}] ('{spec.Title}'): layoutId '{spec.LayoutId}' AND paletteId '{spec.PaletteId}' are not in theme '{theme.Id}'. Pick a layoutId from themes_list and a paletteId from the theme's palettes array.";
        }
        else if (error == TemplateResolutionError.LayoutMissing)
        {
            code = "unknown-layout-id";
            message = $"slide[{index}] ('{spec.Title}'): layoutId '{spec.LayoutId}' is not in theme '{theme.Id}'. Pick a layoutId from THIS theme's layouts only. See themes_list response for valid ids per theme.";
        }
        else
        {
            code = "unknown-palette-id";
            message = $"slide[{index}] ('{spec.Title}'): paletteId '{spec.PaletteId}' is not in theme '{theme.Id}'. Pick from this theme's palettes array.";
        }

        return new AntiSlopFinding(AntiSlopSeverity.P0, code, message, $"spec[{index}]");
    }

    // ------------------------------------------------- slide templates

    private static Scene CompileTemplate(Reader template, string title, string prefix, Size2D size)
    {
        // The theme, layout, palette, slots and zone are all required fields. The theme must be
        // found through ThemeRegistry.TryGet.
        string themeIdText = template.Required("themeId").String();
        SlideTheme theme = ThemeRegistry.TryGet(themeIdText) ?? throw Invalid("THEME_MISSING", template.Path + ".themeId", "Theme does not exist", "registered theme id", themeIdText);
        string selectedLayout = template.Required("layoutId").String();
        string selectedPalette = template.Required("paletteId").String();
        ImmutableDictionary<string, string>.Builder slotValues = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        Reader slots = template.Required("slots");
        // Slot names are compared ordinally, and a repeated slot name makes Add throw.
        foreach (JsonProperty slot in slots.Value.EnumerateObject()) { slotValues.Add(slot.Name, slot.Value.GetString()!); }

        SlideSpec spec = new(
            Title: title,
            LayoutId: selectedLayout,
            PaletteId: selectedPalette,
            SlotValues: slotValues.ToImmutable(),
            Zone: template.Required("zone").String());
        TemplateResolution resolution = TemplateResolver.Resolve(spec, theme, size, null, prefix, false, true, default);
        // The error flags are tested bitwise, layout first, so when both the layout and the
        // palette are missing only LAYOUT_MISSING is reported.
        if ((resolution.Error & TemplateResolutionError.LayoutMissing) != 0)
        {
            throw Invalid("LAYOUT_MISSING", template.Path + ".layoutId", "Layout does not belong to theme", $"layout id in {themeIdText}", selectedLayout);
        }

        if ((resolution.Error & TemplateResolutionError.PaletteMissing) != 0)
        {
            throw Invalid("PALETTE_MISSING", template.Path + ".paletteId", "Palette does not belong to theme", $"palette id in {themeIdText}", selectedPalette);
        }

        // Slot errors are compared by equality, and their path is built from the slot role that
        // the resolver returned.
        if (resolution.Error == TemplateResolutionError.SlotMissing)
        {
            throw Invalid("SLOT_MISSING", slots.Path + "." + resolution.SlotRole, "Slot does not belong to layout", $"slot role in {selectedLayout}", resolution.SlotRole!);
        }

        if (resolution.Error == TemplateResolutionError.ImageSlot)
        {
            throw Invalid("SLOT_TYPE", slots.Path + "." + resolution.SlotRole, "Image slots require an explicit asset element", "text slot or composed asset element", resolution.SlotRole!);
        }

        // Once the checks above pass, a null template is treated as an internal inconsistency and
        // throws InvalidOperationException.
        return LayoutTranslator.Materialize(resolution.Template ?? throw new InvalidOperationException("A validated registered template could not be resolved."));
    }
}
