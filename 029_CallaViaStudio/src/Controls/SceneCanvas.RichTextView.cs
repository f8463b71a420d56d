/*
 * Part of the scene canvas that works out where each element actually appears once animation is
 * applied, and finds the topmost element under a point. It also keeps the inline rich-text editor
 * in step with the draft being edited. Property changes on the draft are pushed onto the UI
 * thread, merged into a single queued update, and thrown away if a generation counter shows the
 * editing session has changed since. A plain text box can also be built from a bundle of creation
 * values. Shared cursors, state accessors and a record for animation pointer picks complete this
 * part.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Rendering;

namespace CallaVia.Studio.Controls;

/// <summary>
/// 场景画板控件，负责渲染和交互 Scene 中的所有元素
/// </summary>
public sealed partial class SceneCanvas : Control
{
    /// <summary>
    /// 背景颜色属性
    /// </summary>
    public static readonly StyledProperty<IBrush> BackgroundProperty =
        AvaloniaProperty.Register<SceneCanvas, IBrush>(nameof(Background), Brushes.Transparent);

    public static readonly StyledProperty<ITimeSource?> AnimationTimeSourceProperty =
        AvaloniaProperty.Register<SceneCanvas, ITimeSource?>(nameof(AnimationTimeSource));
    public static readonly StyledProperty<SceneAnimationStore?> AnimationStoreProperty =
        AvaloniaProperty.Register<SceneCanvas, SceneAnimationStore?>(nameof(AnimationStore));

    public static readonly StyledProperty<Services.AnimationPlaybackController?> PlaybackControllerProperty =
        AvaloniaProperty.Register<SceneCanvas, Services.AnimationPlaybackController?>(nameof(PlaybackController));

    /// <summary>
    /// Bubbling routed event; the CLR event below only maps add and remove onto the routed handler
    /// store.
    /// </summary>
    internal static readonly RoutedEvent<RoutedEventArgs> InputContextChangedEvent =
        RoutedEvent.Register<SceneCanvas, RoutedEventArgs>(nameof(InputContextChanged), RoutingStrategies.Bubble);

    internal event EventHandler<RoutedEventArgs>? InputContextChanged
    {
        add => AddHandler(InputContextChangedEvent, value);
        remove => RemoveHandler(InputContextChangedEvent, value);
    }

    /// <summary>
    /// Builds a render context for the audience (Display by default) and hands it to the context
    /// overload, so one caller can reuse a single context across many elements.
    /// </summary>
    internal Controls.SceneCanvasHelpers.DisplayedElementPose ResolveDisplayedPose(
        SceneElement element,
        SceneRenderAudience audience = SceneRenderAudience.Display)
        => ResolveDisplayedPose(element, BuildDisplayedContext(audience));

    /// <summary>
    /// The first bounds stay authored, while rotation and bounds come from animation. Animated
    /// bounds are resolved against the canvas's own size, because Bounds here is the control's rect
    /// rather than the element's. They are then recomputed with CenteredRotationBounds around the
    /// pivot at scale 1.
    /// </summary>
    internal Controls.SceneCanvasHelpers.DisplayedElementPose ResolveDisplayedPose(SceneElement element, SceneItemRenderContext context)
    {
        var bounds = element.Bounds;
        var rotation = AnimatedValueResolver.GetRotation(element.Id, element.Rotation, context);
        var autoBounds = AnimatedValueResolver.GetBounds(element.Id, bounds, rotation, new Size2D(Bounds.Width, Bounds.Height), context);
        autoBounds = ElementTransformGeometry.CenteredRotationBounds(autoBounds, element.Pivot, rotation, 1d, 1d);
        // In ClippedReplay only elements marked for capture can be visible; in every audience the
        // animated IsVisible must hold and the animated Opacity must be above zero.
        var isVisible = (context.Audience != SceneRenderAudience.ClippedReplay || element.IsIncludedInCapture)
                        && AnimatedValueResolver.Get(element, nameof(SceneElement.IsVisible), element.IsVisible, context)
                        && AnimatedValueResolver.Get(element, nameof(SceneElement.Opacity), element.Opacity, context) > 0f;
        return new Controls.SceneCanvasHelpers.DisplayedElementPose(bounds, autoBounds, rotation, isVisible);
    }

    /// <summary>
    /// Scans pinned elements and then regular elements, each from the end of its list. A candidate
    /// replaces the current hit only if it contains the point, is visually above the hit, passes
    /// its clips in authored coordinates and, for freeform paths, passes an exact shape test.
    /// Returns null with a default pose when nothing matches.
    /// </summary>
    internal SceneElement? HitDisplayedElement(Point position, SceneRenderAudience audience, out Controls.SceneCanvasHelpers.DisplayedElementPose hitPose)
    {
        hitPose = default;
        var context = BuildDisplayedContext(audience);
        SceneElement? hit = null;
        // The hit carries across both groups, so a regular element only displaces a pinned hit
        // when IsVisuallyAbove ranks it higher.
        for (var group = 0; group < 2; group++)
        {
            var items = group == 0 ? PinnedElements : Elements;
            for (var index = items.Count - 1; index >= 0; index--)
            {
                var item = items[index];
                // Pinned transition elements are never hit targets.
                if (group == 0 && item.Type == ElementType.Transition) continue;
                var pose = ResolveDisplayedPose(item, context);
                if (!pose.Contains(position) || !IsVisuallyAbove(item, hit)) continue;
                // Clip tests run in the element's authored space, so the screen point is mapped
                // back through the displayed pose first.
                var authoredPosition = pose.ToAuthoredPoint(position);
                if (!item.Clips.Contains(new Point2D(authoredPosition.X, authoredPosition.Y), item.Bounds)) continue;
                if (item.Properties is GeometricProperties { ShapeKind: GeometricShapeKind.FreeformPath })
                {
                    var localPosition = pose.ToAuthoredPoint(position);
                    if (!item.HitTest(new Point2D(localPosition.X, localPosition.Y))) continue;
                }
                hit = item;
                hitPose = pose;
            }
        }
        return hit;
    }

    /// <summary>
    /// Only text elements are announced. The compositor is stored so that clearing later reaches
    /// the same compositor, even if GetCompositor would now return another one.
    /// </summary>
    private void PublishPreviewTextEditing()
    {
        if (_editingElement is not { Type: ElementType.Text } element) return;
        var compositor = GetCompositor();
        compositor?.SetPreviewEditingElement(this, element.Id);
        _textPreviewCompositor = compositor;
    }

    private void ClearPreviewTextEditing()
    {
        _textPreviewCompositor?.SetPreviewEditingElement(this, null);
        _textPreviewCompositor = null;
    }
    /// <summary>
    /// Restores the inline text view while the coordinator still holds an open session
    /// for an element shown on this canvas.
    /// </summary>
    private void EnsureActiveRichTextView()
    {
        // These guards keep it from running while an editor is being built or torn down, or when
        // one already exists.
        if (_creatingTextEditor || _stoppingEdit || _editingTextBox is not null) return;
        var active = _textEditingCoordinator?.Active;
        // Rebuilds only for an open session whose source element is still in one of this canvas's
        // lists.
        if (active is null || active.IsClosed || (!Elements.Contains(active.Source) && !PinnedElements.Contains(active.Source))) return;
        // takeFocus is false, so restoring the view does not pull keyboard focus away from where
        // it is.
        StartTextEditingCore(active.Source, GeometricCalloutAnchor.None, active, takeFocus: false);
    }

    private void AttachRichTextAppearanceUpdates()
    {
        if (_editingDraft is null) return;
        // Bumping the generation makes any update queued for an earlier draft return without doing
        // anything.
        _richViewGeneration++;
        _editingDraft.Properties.PropertyChanged += OnRichTextAppearanceChanged;
        _editingDraft.Source.PropertyChanged += OnRichTextAppearanceChanged;
    }

    /// <summary>
    /// Unsubscribes from both the draft's Properties and its Source, bumps the generation so
    /// pending posts are dropped, and resets the queue and font flags so the next attach starts
    /// clean.
    /// </summary>
    private void DetachRichTextAppearanceUpdates(Services.RichTextDraftSession draft)
    {
        draft.Properties.PropertyChanged -= OnRichTextAppearanceChanged;
        draft.Source.PropertyChanged -= OnRichTextAppearanceChanged;
        _richViewGeneration++;
        _richAppearanceQueued = false;
        _richFontDirty = false;
    }

    private void OnRichTextAppearanceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The post re-checks that the sender still belongs to the current draft, because the
            // draft may have been swapped before the post runs.
            Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(sender, _editingDraft?.Properties) || ReferenceEquals(sender, _editingDraft?.Source))
                    OnRichTextAppearanceChanged(sender, e);
            });
            return;
        }

        // An empty property name counts as a change to everything. It and any font-related
        // property mark the font dirty, so the next update rebuilds the font family; any other
        // change only refreshes the remaining appearance.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(TextProperties.FontFamily)
                or nameof(TextProperties.FontWeight)
                or nameof(TextProperties.IsItalic)
                or nameof(TextProperties.FontSlant)
                or nameof(TextProperties.EmbeddedFonts)
                or nameof(TextProperties.ResourceBasePath))
        {
            _richFontDirty = true;
        }
        QueueRichTextAppearanceUpdate();
    }

    private void OnRichTextEditorGotFocus(object? sender, RoutedEventArgs _) => QueueRichTextAppearanceUpdate();

    /// <summary>
    /// Merges bursts of changes into one posted update. The flag blocks further posts until the
    /// post runs for the current generation or Detach resets it.
    /// </summary>
    private void QueueRichTextAppearanceUpdate()
    {
        if (_richAppearanceQueued || _editingDraft is null) return;
        _richAppearanceQueued = true;
        var generation = _richViewGeneration;
        Dispatcher.UIThread.Post(() =>
        {
            if (generation != _richViewGeneration) return;
            _richAppearanceQueued = false;
            UpdateRichTextAppearance();
        });
    }

    /// <summary>
    /// Materializes preset and formatting property changes into the live editor
    /// without replacing or selecting the document.
    /// </summary>
    private void UpdateRichTextAppearance()
    {
        if (_editingDraft is not { IsClosed: false } draft || _editingTextBox is not RichTextBox richTextBox) return;
        var properties = draft.Properties;
        var element = draft.Source;
        // The draft takes the source's current bounds before layout, so the measured sizes match
        // what is on screen.
        draft.Draft.Bounds = element.Bounds;
        // A throwaway renderer lays out the draft to get the effective font size, line height and
        // ascent; a non-positive result falls back to the authored font size, or to NaN for line
        // height and ascent.
        using var textLayout = new TextCanvasRenderer(draft.Draft);
        textLayout.UpdateLayout();
        var layoutBounds = CalculateTextEditorBounds(element, properties, textLayout);
        richTextBox.FontSize = textLayout.EffectiveFontSize > 0f ? textLayout.EffectiveFontSize : properties.FontSize;
        richTextBox.LineHeight = textLayout.EffectiveLineHeight > 0f ? textLayout.EffectiveLineHeight : double.NaN;
        _editingAscent = textLayout.EffectiveAscent > 0f ? textLayout.EffectiveAscent : double.NaN;
        if (_richFontDirty)
        {
            // The old font collection is removed from FontManager only after the box has been
            // given the newly resolved family.
            var previousFontKey = _editingFontCollectionKey;
            _editingFontCollectionKey = null;
            richTextBox.FontFamily = ResolveEditingFontFamily(properties);
            if (previousFontKey is not null) FontManager.Current.RemoveFontCollection(previousFontKey);
            _richFontDirty = false;
        }
        richTextBox.FontWeight = (FontWeight)properties.FontWeight;
        richTextBox.FontStyle = properties.FontSlant switch
        {
            TextFontSlant.Italic => FontStyle.Italic,
            TextFontSlant.Oblique => FontStyle.Oblique,
            _ => FontStyle.Normal
        };
        richTextBox.LetterSpacing = properties.LetterSpacing;
        // HAlign 1, 2 and 3 map to Center, Right and Justify; any other value means Left. VAlign 1
        // and 2 map to Center and Bottom; any other value means Top.
        richTextBox.TextAlignment = properties.HAlign switch
        {
            1 => TextAlignment.Center,
            2 => TextAlignment.Right,
            3 => TextAlignment.Justify,
            _ => TextAlignment.Left
        };
        richTextBox.VerticalContentAlignment = properties.VAlign switch
        {
            1 => VerticalAlignment.Center,
            2 => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Top
        };
        // Each side gets half the inset, shifted by the offset, so the total stays constant. For
        // example, InsetX 20 with InsetOffsetX 4 gives a left padding of 14 and a right padding of
        // 6.
        richTextBox.Padding = new Thickness(properties.InsetX / 2f + properties.InsetOffsetX, properties.InsetY / 2f + properties.InsetOffsetY,
            properties.InsetX / 2f - properties.InsetOffsetX, properties.InsetY / 2f - properties.InsetOffsetY);
        richTextBox.TextWrapping = properties.WrapEnabled ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // Wrapping disables the horizontal scroll bar; without wrapping it is Auto, so long lines
        // can scroll.
        ScrollViewer.SetHorizontalScrollBarVisibility(richTextBox, properties.WrapEnabled
            ? Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled : Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        richTextBox.Foreground = new SolidColorBrush(Color.FromArgb(properties.ColorA, properties.ColorR, properties.ColorG, properties.ColorB));
        richTextBox.CaretBrush = richTextBox.Foreground;
        // While focused, the box gets a translucent backdrop that contrasts with the text colour.
        // Dark text, with R+G+B below 384 (for example black, summing to 0), gets light grey;
        // lighter text gets near-black. Unfocused, it shows the element's own background colour.
        richTextBox.Background = new SolidColorBrush(richTextBox.IsFocused
            && properties.ColorR + properties.ColorG + properties.ColorB < 384
            ? Color.FromArgb(176, 240, 240, 240)
            : richTextBox.IsFocused ? Color.FromArgb(176, 24, 24, 24)
                : Color.FromArgb(properties.BackgroundColorA, properties.BackgroundColorR, properties.BackgroundColorG, properties.BackgroundColorB),
            1);
        richTextBox.Width = Math.Max(layoutBounds.Width, 1);
        richTextBox.Height = Math.Max(layoutBounds.Height, 1);
        richTextBox.Opacity = element.Opacity;
        Canvas.SetLeft(richTextBox, layoutBounds.X);
        Canvas.SetTop(richTextBox, layoutBounds.Y);
        // The box's transform works in its own coordinates, so the element's pivot point is moved
        // relative to the editor's origin. For example, bounds X 100 and width 200 with pivot 0.5
        // give 200; with layout X at 80 the centre is 120.
        richTextBox.RenderTransform = element.Rotation == 0f ? null : new RotateTransform(
            element.Rotation,
            element.Bounds.X + element.Bounds.Width * element.Pivot.X - layoutBounds.X,
            element.Bounds.Y + element.Bounds.Height * element.Pivot.Y - layoutBounds.Y);
        InvalidateVisual();
    }

    /// <summary>
    /// With ClipOverflow the editor matches the element bounds exactly. Otherwise height grows to
    /// the measured content, and width grows too unless wrapping. Growth follows alignment: with
    /// HAlign 2, bounds X 100, width 200 and a measured width of 260, x becomes 40, so the right
    /// edge stays at 300. Justify (3) grows like Left.
    /// </summary>
    private static Rect2D CalculateTextEditorBounds(SceneElement element, TextProperties properties, TextCanvasRenderer layout)
    {
        var bounds = element.Bounds;
        if (properties.ClipOverflow) return bounds;
        var height = Math.Max(bounds.Height, layout.MeasuredContentHeight);
        var width = properties.WrapEnabled ? bounds.Width
            : Math.Max(bounds.Width, layout.MeasuredContentWidth + properties.InsetX / 2f - properties.InsetOffsetX);
        var x = bounds.X + (bounds.Width - width) * (properties.HAlign == 1 ? .5 : properties.HAlign == 2 ? 1 : 0);
        var y = bounds.Y + (bounds.Height - height) * (properties.VAlign == 1 ? .5 : properties.VAlign == 2 ? 1 : 0);
        return new Rect2D(x, y, width, height);
    }

    private static readonly Cursor ElementCreationCursor = new(StandardCursorType.Cross);
    private static readonly Cursor ElementPointerCursor = new(StandardCursorType.Hand);
    private static readonly Cursor ElementMoveCursor = new(StandardCursorType.SizeAll);
    private static readonly Cursor ResizeTopLeftBottomRightCursor = new(StandardCursorType.TopLeftCorner);
    private static readonly Cursor ResizeTopRightBottomLeftCursor = new(StandardCursorType.TopRightCorner);
    private static readonly Cursor ElementRotationCursor = new(StandardCursorType.DragMove);

    /// <summary>
    /// These accessors read the canvas's current state each time they are called, instead of
    /// capturing it once.
    /// </summary>
    private double RenderingEraserThickness() => DrawingSettings.EraserThickness;
    private InkTool RenderingCurrentTool() => CurrentTool;
    private string RenderingColorHex() => DrawingSettings.ColorHex;
    private double RenderingBrushThickness() => DrawingSettings.Thickness;
    private Scene? RenderingScene() => _scene;
    private Services.ISceneOperationScopes? RenderingOperationScopes() => _operationScopes;

    /// <summary>
    /// Raises SelectionChanged with the canvas as the sender, then repaints.
    /// </summary>
    private void RenderingNotifySelection(object? sender, IEnumerable<SceneElement> elements)
    {
        SelectionChanged?.Invoke(this, elements);
        InvalidateVisual();
    }

    /// <summary>
    /// Creation values bundled and passed by ref, so the line-ending normalization is written back
    /// to the caller's copy.
    /// </summary>
    private struct TextBoxCreationInput
    {
        public string? text;
        public TextProperties? textProperties;
        public GeometricProperties? calloutProperties;
        public double fontSize;
        public double lineHeight;
        public bool isCallout;
        public bool isTextElement;
        public TextWrapping textWrapping;
        public Rect bounds;
    }

    private TextBox CreateTransientTextBox<T>(ref TextBoxCreationInput input) where T : TextBox, new()
    {
        // Changes CRLF and lone CR into LF; for example, "a\r\nb\rc" becomes "a\nb\nc".
        if (input.text?.Contains('\r') == true)
            input.text = input.text.Replace("\r\n", "\n").Replace('\r', '\n');
        // Formatted text from the text properties is preferred over the raw text. Callouts need
        // calloutProperties, and non-callout boxes need textProperties, since both are
        // dereferenced without a null check. Style fields read through ?. fall back to Normal,
        // Left, Top or 0 when textProperties is null.
        var label = new T
        {
            Text = input.textProperties?.FormattedText ?? input.text,
            FontSize = input.fontSize,
            LineHeight = input.lineHeight,
            FontFamily = input.isCallout
                ? new FontFamily(input.calloutProperties.CalloutFontFamily)
                : ResolveEditingFontFamily(input.textProperties),
            FontWeight = (FontWeight)(input.isCallout
                ? input.calloutProperties.CalloutIsBold ? 700 : 400
                : input.textProperties.FontWeight),
            FontStyle = input.textProperties?.FontSlant switch
            {
                TextFontSlant.Italic => FontStyle.Italic,
                TextFontSlant.Oblique => FontStyle.Oblique,
                _ => FontStyle.Normal
            },
            LetterSpacing = input.textProperties?.LetterSpacing ?? 0,
            TextAlignment = input.textProperties?.HAlign switch
            {
                1 => TextAlignment.Center,
                2 => TextAlignment.Right,
                3 => TextAlignment.Justify,
                _ => TextAlignment.Left
            },
            VerticalContentAlignment = input.textProperties?.VAlign switch
            {
                1 => VerticalAlignment.Center,
                2 => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top
            },
            Padding = input.textProperties is null ? default
                : new Thickness(input.textProperties.InsetX / 2 + input.textProperties.InsetOffsetX,
                    input.textProperties.InsetY / 2 + input.textProperties.InsetOffsetY,
                    input.textProperties.InsetX / 2 - input.textProperties.InsetOffsetX,
                    input.textProperties.InsetY / 2 - input.textProperties.InsetOffsetY),
            AcceptsReturn = input.isTextElement,
            TextWrapping = input.textWrapping,
            Width = Math.Max(input.bounds.Width, 1),
            Height = Math.Max(input.bounds.Height, 1),
            MinWidth = 0,
            MinHeight = 0,
            UseLayoutRounding = false,
            RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute),
            Background = input.isCallout ? Brushes.Transparent
                : new SolidColorBrush(input.textProperties is { ColorR: var backgroundR, ColorG: var backgroundG, ColorB: var backgroundB }
                  && backgroundR + backgroundG + backgroundB < 384
                    ? Color.FromArgb(176, 240, 240, 240) : Color.FromArgb(176, 24, 24, 24), 1),
            Foreground = input.isCallout ? Brushes.Transparent
                : new SolidColorBrush(Color.FromArgb(input.textProperties.ColorA,
                    input.textProperties.ColorR, input.textProperties.ColorG, input.textProperties.ColorB), 1),
            CaretBrush = input.isCallout ? Brushes.Transparent : null,
            BorderThickness = default,
            BorderBrush = new SolidColorBrush(Color.Parse("#8B7BF7"), 1)
        };
        return label;
    }

    /// <summary>
    /// Snapshot of a pointer press on an element for animation handling. It captures the picker's
    /// TriggerPickVersion at construction, or 0 when there is no picker. Cancelled is its only
    /// settable member.
    /// </summary>
    private sealed class AnimationPointerCandidate
    {
        public AnimationPointerCandidate(
            IPointer pointer,
            Scene scene,
            SceneElement element,
            Point screenPosition,
            Size tapSize,
            SceneRenderAudience audience,
            ViewModels.Animation.AnimationInspectorViewModel? picker,
            Services.AnimationPlaybackController? playback)
        {
            Pointer = pointer;
            Scene = scene;
            Element = element;
            ScreenPosition = screenPosition;
            TapSize = tapSize;
            Audience = audience;
            Picker = picker;
            Playback = playback;
            PickVersion = picker?.TriggerPickVersion ?? 0L;
        }

        public IPointer Pointer { get; }
        public Scene Scene { get; }
        public SceneElement Element { get; }
        public Point ScreenPosition { get; }
        public Size TapSize { get; }
        public SceneRenderAudience Audience { get; }
        public ViewModels.Animation.AnimationInspectorViewModel? Picker { get; }
        public Services.AnimationPlaybackController? Playback { get; }
        public long PickVersion { get; }
        public bool Cancelled { get; set; }
    }
}
