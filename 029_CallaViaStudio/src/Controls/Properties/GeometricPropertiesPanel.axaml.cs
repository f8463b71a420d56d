using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Geometric shape properties.
///
/// Exposes outline colour/thickness, corner radius (rectangle kinds only),
/// drop shadow (toggle + colour; offset/blur are defaults written on enable),
/// legacy-Circle display kind and line settings.
///
/// The Reset Curve, roughness slider and line ending commit paths also call
/// <see cref="SceneElement.RefreshGeometricBounds"/> so the element's bounds
/// track the change.
///
/// Shadow colour changes arrive at <see cref="OnShadowColorChanged"/> once per
/// ColorView notification and are written to the model in one batch each.
/// </summary>
public partial class GeometricPropertiesPanel : UserControl
{
    // Defaults shown in ColorView when the toggle is first enabled (model
    // defaults are a=0 transparent / blur 0, which cannot be displayed by the
    // colour picker or visibly drop a shadow).
    private const byte DefaultShadowAlpha = 160;
    private const float DefaultShadowBlur = 8f;
    private const float DefaultShadowOffset = 3f;

    private bool _syncingShadowUi;
    private bool _isAttached;
    private GeometricProperties? _subscribedProperties;

    public GeometricPropertiesPanel()
    {
        InitializeComponent();
        // System font names are sorted alphabetically for the callout font picker.
        CalloutFontFamilyPicker.ItemsSource = Avalonia.Media.FontManager.Current.SystemFonts
            .Select(font => font.Name)
            .OrderBy(name => name)
            .ToList();
        ShadowColorPicker.ColorChanged += OnShadowColorChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
        DataContextChanged += OnDataContextChanged;
    }

    private GeometricProperties? Props => DataContext as GeometricProperties;

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _isAttached = true;
        Resubscribe();
        SyncFromDomain();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _isAttached = false;
        Unsubscribe();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        Resubscribe();
        // Only sync while attached — the first attach already syncs.
        if (VisualRoot is not null)
            SyncFromDomain();
    }

    private void Resubscribe()
    {
        // Drop the old model's handler first so a DataContext swap never leaves two models wired
        // to this panel.
        Unsubscribe();
        // Subscribe only while attached, so a detached panel holds no handler on the model.
        if (!_isAttached || Props is not { } props)
            return;
        _subscribedProperties = props;
        props.PropertyChanged += OnPropertiesChanged;
    }

    private void Unsubscribe()
    {
        if (_subscribedProperties is not { } previous)
            return;
        previous.PropertyChanged -= OnPropertiesChanged;
        _subscribedProperties = null;
    }

    private void OnPropertiesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any named property other than the four shadow colour channels is ignored. A null or
        // empty name means everything may have changed, so it still triggers a sync.
        if (!string.IsNullOrEmpty(e.PropertyName) &&
            e.PropertyName is not nameof(GeometricProperties.ShadowR)
                and not nameof(GeometricProperties.ShadowG)
                and not nameof(GeometricProperties.ShadowB)
                and not nameof(GeometricProperties.ShadowA))
            return;

        // Sync directly on the UI thread, otherwise marshal to it.
        if (Dispatcher.UIThread.CheckAccess())
            SyncFromDomain();
        else
            Dispatcher.UIThread.Post(SyncFromDomain);
    }

    private SceneElement? SelectedElement =>
        (this.FindAncestorOfType<ElementPropertiesPanel>()
            ?.DataContext as ElementPropertiesViewModel)?.SelectedElement;

    private ElementType? SelectedElementType => SelectedElement?.Type;

    private void SyncFromDomain()
    {
        var props = Props;

        SyncTypeUi();

        // This flag makes the toggle and ColorChanged handlers ignore the UI updates below, so
        // syncing never writes back into the model.
        _syncingShadowUi = true;
        var shadow = props?.HasShadow == true;
        ShadowToggle.IsChecked = shadow;
        ShadowSettings.IsVisible = shadow;
        if (props is not null && shadow)
        {
            ShadowColorPicker.Color = Avalonia.Media.Color.FromArgb(
                props.ShadowA, props.ShadowR, props.ShadowG, props.ShadowB);
        }
        _syncingShadowUi = false;
    }

    private void SyncTypeUi()
    {
        var type = SelectedElementType;
        // Callouts share the line settings and line labels with drawing lines.
        var isLine = type is ElementType.DrawingLine or ElementType.Callout;
        var isShapeLike = type is ElementType.GeometricShape or ElementType.Circle;

        ShapeSettingsSection.IsVisible = isShapeLike;
        LineSettingsSection.IsVisible = isLine;

        OutlineColorLabel.Content = GetLocalizedString(isLine ? "DrawingLineColor" : "GeometricOutlineColor");
        OutlineThicknessLabel.Content = GetLocalizedString(isLine ? "DrawingLineThickness" : "GeometricOutlineThickness");

        // Legacy Circle elements show a fixed label instead of the kind picker.
        ShapeKindPicker.IsVisible = type != ElementType.Circle;
        LegacyCircleKindLabel.IsVisible = type == ElementType.Circle;
        // Corner radius only applies to rectangle kinds of GeometricShape.
        CornerRadiusSection.IsVisible =
            type == ElementType.GeometricShape &&
            Props?.ShapeKind is GeometricShapeKind.Rectangle or GeometricShapeKind.RoundedRectangle;
        // The slider reset value follows the shape kind: 0.22 for RoundedRectangle and 0
        // otherwise.
        SliderReset.SetDefaultValue(CornerRadiusSlider, Props?.ShapeKind == GeometricShapeKind.RoundedRectangle ? 0.22 : 0);
    }

    private static string GetLocalizedString(string key)
    {
        // If the resource is missing or null, the key itself is shown as the label text.
        return Application.Current?.Resources.TryGetResource(key, Application.Current.ActualThemeVariant, out var resource) == true
            ? resource?.ToString() ?? key
            : key;
    }

    private void OnShapeKindChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Switching to RoundedRectangle with no radius applies 0.22 so the rounding is visible at
        // once.
        if (Props is { ShapeKind: GeometricShapeKind.RoundedRectangle } props && props.CornerRadius <= 0)
            props.CornerRadius = 0.22;
        SyncTypeUi();
    }

    private void OnLineEndingChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Props is not { } props)
            return;

        // If there is no callout and no stored size, there is nothing to bootstrap and bounds stay
        // as they are.
        if (!props.HasCallout && props.CalloutWidth <= 0 && props.CalloutHeight <= 0)
            return;

        // Only a callout missing a positive width or height gets sized. Existing sizes are kept.
        if (props.HasCallout && (props.CalloutWidth <= 0 || props.CalloutHeight <= 0))
        {
            // Non-finite or non-positive scene sizes are skipped, which leaves the callout size
            // untouched.
            if ((TopLevel.GetTopLevel(this)?.DataContext as MainViewModel)?.Project.CurrentScene?.Metadata.Size is { } scene &&
                scene.Width > 0 && scene.Height > 0 &&
                double.IsFinite(scene.Width) && double.IsFinite(scene.Height))
            {
                // The batch makes width and height land together as one change.
                using var calloutBootstrap = props.BeginBatch();
                // This sizes the callout from the scene, for example 18% and 6% of a 1920x1080
                // scene gives 345.6 x 64.8. Max(1, …) keeps each side at least 1.
                props.CalloutWidth = Math.Max(1, scene.Width * 0.18);
                props.CalloutHeight = Math.Max(1, scene.Height * 0.06);
            }
        }

        SelectedElement?.RefreshGeometricBounds();
    }

    private void OnResetCurveClick(object? sender, RoutedEventArgs e)
    {
        var props = Props;
        if (props is null || !props.HasCurve)
            return;
        // Resetting the curve means going back to straight segment routing. Bounds are then
        // refreshed because the line's extent changes.
        props.LineRouting = GeometricLineRouting.Segment;
        SelectedElement?.RefreshGeometricBounds();
    }

    private void OnRoughnessSliderReleased(object? sender, PointerReleasedEventArgs e)
    {
        CommitRoughnessSlider();
    }

    private void OnRoughnessSliderLostFocus(object? sender, RoutedEventArgs e)
    {
        CommitRoughnessSlider();
    }

    // Push the slider value into the model on release/focus loss.
    private void CommitRoughnessSlider()
    {
        var props = Props;
        if (props is null)
            return;
        // The value is committed only on release or focus loss, not on every drag step.
        props.Roughness = (float)RoughnessSlider.Value;
        SelectedElement?.RefreshGeometricBounds();
    }

    private void OnShadowToggleChanged(object? sender, RoutedEventArgs e)
    {
        if (_syncingShadowUi)
            return;

        var props = Props;
        if (props is null)
            return;

        var enable = ShadowToggle.IsChecked ?? false;
        // If the model already matches, only the settings visibility is updated. This avoids
        // rewriting the defaults over a custom shadow.
        if (enable == props.HasShadow)
        {
            ShadowSettings.IsVisible = enable;
            return;
        }

        SetShadowEnabled(props, enable);
        // Re-read the model so the picker shows the colour that was just written.
        SyncFromDomain();
    }

    /// <summary>
    /// Toggles shadow on/off in a single property batch: enabling writes a
    /// black shadow with the default alpha, blur and offset, disabling zeroes
    /// all shadow values.
    /// </summary>
    internal static void SetShadowEnabled(GeometricProperties props, bool enable)
    {
        using var batch = props.BeginBatch();
        if (enable)
        {
            props.ShadowR = 0;
            props.ShadowG = 0;
            props.ShadowB = 0;
            props.ShadowA = DefaultShadowAlpha;
            props.ShadowBlur = DefaultShadowBlur;
            props.ShadowDx = DefaultShadowOffset;
            props.ShadowDy = DefaultShadowOffset;
        }
        else
        {
            // Alpha is zeroed with the rest so that HasShadow reads false after the batch.
            props.ShadowA = 0;
            props.ShadowR = 0;
            props.ShadowG = 0;
            props.ShadowB = 0;
            props.ShadowBlur = 0;
            props.ShadowDx = 0;
            props.ShadowDy = 0;
        }
    }

    /// <summary>
    /// Shadow colour/alpha land here once per ColorView notification and are
    /// written to the model in one batch.
    /// </summary>
    private void OnShadowColorChanged(object? sender, ColorChangedEventArgs e)
    {
        if (_syncingShadowUi)
            return;

        var props = Props;
        if (props is null || !props.HasShadow)
            return;

        var c = e.NewColor;
        // Alpha 0 is stored as 1 so the RGB values remain in the model and show again in the
        // picker, since a transparent colour cannot be displayed there.
        var alpha = c.A == 0 ? (byte)1 : c.A; // keep RGB recoverable on extreme transparency
        using var batch = props.BeginBatch();
        props.ShadowR = c.R;
        props.ShadowG = c.G;
        props.ShadowB = c.B;
        props.ShadowA = alpha;
    }
}
