/*
 * Drives the properties panel for a 3D model element: it builds one button per formula preset and
 * lets the user choose a model file through the platform file picker. A shared generation counter
 * is bumped on attach, detach, DataContext change and each new pick. An awaited picker result is
 * written to the bound Model3DProperties only if the counter, the DataContext instance and the
 * attached state are unchanged, so late results from stale picks are dropped.
 */
using System;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Controls.Properties;

public partial class Model3DPropertiesPanel : UserControl
{
    /// <summary>
    /// Read by CanApplyPickerResult and OnCultureChanged, so a picker returning after detach cannot
    /// write and a detached panel skips rebuilding its buttons.
    /// </summary>
    private bool _isAttached;
    private long _pickerGeneration;

    public Model3DPropertiesPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Bumping on attach as well as detach means a pick started before a detach/re-attach cycle
        // stays invalid even though the panel is attached again.
        Interlocked.Increment(ref _pickerGeneration);
        _isAttached = true;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        // The subscription above is paired with the removal in OnDetachedFromVisualTree, and the
        // buttons are rebuilt here so their labels match the current culture.
        BuildFormulaPresetButtons();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _isAttached = false;
        Interlocked.Increment(ref _pickerGeneration);
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        base.OnDetachedFromVisualTree(e);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Switching the bound element invalidates any pick in progress, so a file chosen for the
        // previous element is never applied to the new one.
        Interlocked.Increment(ref _pickerGeneration);
    }

    private void OnCultureChanged()
    {
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            // The culture event may fire off the UI thread; the handler re-posts itself because
            // the panel's children may only be changed on the UI thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(OnCultureChanged);
            return;
        }

        if (_isAttached)
        {
            BuildFormulaPresetButtons();
        }
    }

    private void BuildFormulaPresetButtons()
    {
        // Clearing first keeps repeated rebuilds from stacking duplicate buttons.
        FormulaPresetsPanel.Children.Clear();
        foreach (var preset in Model3DProperties.FunctionPresets)
        {
            var btn = new Button
            {
                Content = LocalizationManager.Instance.Get(preset.Name),
                Tag = preset.Expression,
                Classes = { "Small" },
                Margin = new Thickness(0, 0, 6, 6),
                MinHeight = 44,
            };
            btn.Click += OnFormulaPresetClick;
            FormulaPresetsPanel.Children.Add(btn);
        }
    }

    private static FilePickerFileType CreateModelFileType()
    {
        var localization = LocalizationManager.Instance;
        return new FilePickerFileType(localization.Get("Model3DFileType"))
        {
            Patterns = MediaFileFormats.ModelPatterns,
        };
    }

    private async void OnSelectModelClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not Model3DProperties props)
            return;

        // Example: if this call returns 5 and the DataContext then changes, the counter becomes 6,
        // and the check before assignment rejects the file. A newer click also overrides this one.
        var pickerGeneration = BeginPickerOperation();
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider.CanOpen != true)
            return;

        try
        {
            var localization = LocalizationManager.Instance;
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = localization.Get("Model3DSelectFileTitle"),
                    AllowMultiple = false,
                    FileTypeFilter = [CreateModelFileType()],
                });

            var file = files.FirstOrDefault();
            var localPath = file?.TryGetLocalPath();
            // A cancelled dialog gives no file, and a file with no local path gives null; both
            // leave SourcePath unchanged.
            if (string.IsNullOrWhiteSpace(localPath))
                return;

            if (!CanApplyPickerResult(props, pickerGeneration))
                return;

            props.SourcePath = localPath;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(Model3DPropertiesPanel), ex);
        }
    }

    private long BeginPickerOperation()
    {
        return Interlocked.Increment(ref _pickerGeneration);
    }

    internal long CapturePickerGeneration()
    {
        return Interlocked.Read(ref _pickerGeneration);
    }

    internal bool CanApplyPickerResult(Model3DProperties properties, long pickerGeneration)
    {
        // All three conditions must hold: the panel is still attached, the DataContext is the same
        // instance that was captured, and no invalidating event has happened since the pick began.
        return _isAttached
            && ReferenceEquals(DataContext, properties)
            && Interlocked.Read(ref _pickerGeneration) == pickerGeneration;
    }

    private void OnFormulaPresetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is Model3DProperties props &&
            sender is Button btn &&
            btn.Tag is string formula)
        {
            // The preset is found again by its expression, so if several presets share an
            // expression, the first one wins.
            var preset = Model3DProperties.FunctionPresets.FirstOrDefault(p => p.Expression == formula);
            if (preset is not null)
                props.ApplyPreset(preset);
        }
    }
}
