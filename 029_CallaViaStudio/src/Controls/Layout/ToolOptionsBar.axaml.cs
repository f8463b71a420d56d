/*
 * Shows a bar that tracks the current tool of a MainViewModel: it sets the tool icon and localized
 * title, and decides whether an all-settings button appears. OnDataContextChanged moves the
 * PropertyChanged subscription from the old view model to the new one. A CurrentTool change or
 * culture change refreshes the header and then the button, while scrolling or resizing refreshes
 * only the button. With no view model bound, the Selection tool is assumed. Click handlers forward
 * to the view model, its drawing presets or the main window, and the settings flyout is built once
 * and reused.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Material.Icons;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Layout;

/// <summary>
/// 工具选项栏 - 位于文件菜单下方，按当前工具类型显示选项。
/// 含撤销/重做快捷按钮与工具标题指示。
/// </summary>
public partial class ToolOptionsBar : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handler can be removed when the
    /// DataContext changes.
    /// </summary>
    private MainViewModel? _viewModel;
    /// <summary>
    /// Created on the first all-settings click and reused for later clicks.
    /// </summary>
    private Flyout? _allSettingsFlyout;

    public ToolOptionsBar()
    {
        InitializeComponent();

        // 滚动或尺寸变化时重新判定「全部设置」按钮是否显示
        ToolOptionsScroll.ScrollChanged += (_, _) => UpdateAllSettingsVisibility();
        SizeChanged += (_, _) => UpdateAllSettingsVisibility();

        DataContextChanged += OnDataContextChanged;

        // 语言切换后重刷标题文案
        LocalizationManager.Instance.CultureChanged += UpdateToolHeader;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unsubscribe from the previous view model first, or it would keep refreshing this control
        // after being replaced.
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // A DataContext of any other type yields null, and the header then falls back to the
        // Selection tool.
        _viewModel = DataContext as MainViewModel;

        if (_viewModel != null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        // Runs even when the view model is null, so the header shows the fallback tool.
        UpdateToolHeader();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only CurrentTool affects the header; all other property changes are ignored.
        if (e.PropertyName == nameof(MainViewModel.CurrentTool))
        {
            UpdateToolHeader();
        }
    }

    /// <summary>选项栏显示当前工具图标与名称。</summary>
    private void UpdateToolHeader()
    {
        var (icon, titleKey) = Describe(_viewModel?.CurrentTool ?? InkTool.Selection);
        ToolIcon.Kind = icon;
        // Looks up the title key in this control's resources first; if it is absent or not a
        // string, asks LocalizationManager for the same key.
        ToolTitle.Text = this.FindResource(titleKey) as string ?? LocalizationManager.Instance.Get(titleKey);
        // The button rule depends on the tool, so a tool change must also re-check visibility.
        UpdateAllSettingsVisibility();
    }

    /// <summary>
    /// 按当前工具与工具栏内容宽度决定是否显示「全部设置」按钮。
    /// </summary>
    private void UpdateAllSettingsVisibility()
    {
        var allSettingsButton = this.FindControl<Button>("AllSettingsButton")!;
        // Content width is the scroll extent and available width is the bar's own width. For an
        // eraser with extent 500 and bounds 400 the button shows. Before layout, bounds 0 hides
        // it.
        bool show = ShouldShowAllSettings(
            _viewModel?.CurrentTool ?? InkTool.Selection,
            ToolOptionsScroll.Extent.Width,
            Bounds.Width);
        // Writes only on a real change, since this runs on every scroll event.
        if (allSettingsButton.IsVisible != show)
        {
            allSettingsButton.IsVisible = show;
        }
    }

    /// <summary>
    /// 判断 「全部设置」按钮是否应当显示。
    /// </summary>
    /// <remarks>
    /// 规则：
    /// - 画笔、连线、形状工具：按钮常显。
    /// - 橡皮擦工具：仅当可用宽度有效且内容宽于可用宽度时显示。
    /// - 其他工具：隐藏。
    /// </remarks>
    internal static bool ShouldShowAllSettings(InkTool tool, double contentWidth, double availableWidth)
    {
        switch (tool)
        {
            case InkTool.Freehand or InkTool.Line or InkTool.Arrow or InkTool.Rectangle or InkTool.Ellipse:
                return true;
            case InkTool.VectorEraser or InkTool.BitmapEraser:
                // 内容比可用宽度还宽时才显示；宽度暂为 0 时隐藏
                return availableWidth > 0 && contentWidth > availableWidth;
            default:
                return false;
        }
    }

    /// <summary>
    /// 工具图标与标题键；未识别的工具回退到「选择」。
    /// </summary>
    internal static (MaterialIconKind icon, string titleKey) Describe(InkTool tool)
    {
        // Several tools share one entry, so BitmapEraser gets the vector eraser title and Arrow
        // gets the lines title.
        return tool switch
        {
            InkTool.Selection => (MaterialIconKind.SelectionDrag, "ToolSelection"),
            InkTool.Interact => (MaterialIconKind.CursorDefaultClick, "ToolInteract"),

            InkTool.VectorEraser or InkTool.BitmapEraser => (MaterialIconKind.EraserVariant, "ToolVectorEraser"),
            InkTool.Silhouette => (MaterialIconKind.AccountOutline, "ToolSilhouette"),
            InkTool.Teleprompter => (MaterialIconKind.ScriptTextPlay, "ToolTeleprompter"),

            InkTool.Freehand => (MaterialIconKind.Draw, "ToolDrawing"),

            InkTool.Line or InkTool.Arrow => (MaterialIconKind.VectorLine, "DrawingLinesTitle"),
            InkTool.Rectangle or InkTool.Ellipse => (MaterialIconKind.Shape, "GeometricShapeToolTip"),

            InkTool.AddText => (MaterialIconKind.FormatText, "ToolText"),

            InkTool.AddImage or InkTool.EditImage => (MaterialIconKind.Image, "ToolImage"),

            InkTool.Media or InkTool.AddAudio or InkTool.AddVideo or InkTool.EditVideo
                => (MaterialIconKind.PlayCircle, "ToolMedia"),

            InkTool.AddBrowser => (MaterialIconKind.Web, "ToolBrowser"),
            InkTool.AddMap => (MaterialIconKind.Map, "ToolMap"),
            InkTool.Add3DModel => (MaterialIconKind.Cube, "ToolModel3D"),
            InkTool.AddNative3DModel => (MaterialIconKind.CubeOutline, "ToolNativeModel3D"),

            InkTool.AddScreenCapture or InkTool.AddVisionCapture
                => (MaterialIconKind.MonitorScreenshot, "ToolScreenCapture"),
            InkTool.AddCamera => (MaterialIconKind.Webcam, "ToolCamera"),
            InkTool.AddNdiSource => (MaterialIconKind.LanConnect, "ToolNdiSource"),
            InkTool.AddWebRtcStream => (MaterialIconKind.Cast, "ToolWebRtc"),

            _ => (MaterialIconKind.SelectionDrag, "ToolSelection")
        };
    }

    private void OnTeleprompterPlaybackClick(object? sender, RoutedEventArgs e)
    {
        // With no view model bound, this click does nothing.
        _viewModel?.Teleprompter.TogglePlayback();
    }

    private void OnTeleprompterResetClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.Settings.Presentation.GlobalTeleprompter.ResetScroll();
    }

    private void OnTeleprompterScenariosClick(object? sender, RoutedEventArgs e)
    {
        // Acts only when the control is hosted in a MainWindow.
        if (TopLevel.GetTopLevel(this) is MainWindow mainWindow)
        {
            mainWindow.OpenPresenterWorkspace();
        }
    }

    private void OnPresetPencilClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.DrawingSettings.ApplyPencilPreset();
    }

    private void OnPresetPenClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.DrawingSettings.ApplyPenPreset();
    }

    private void OnPresetMarkerClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.DrawingSettings.ApplyMarkerPreset();
    }

    private void OnAllSettingsClick(object? sender, RoutedEventArgs e)
    {
        // The sender is the flyout's anchor, so a non-control sender or a missing view model ends
        // the click.
        if (sender is not Control target || _viewModel == null)
        {
            return;
        }

        if (_allSettingsFlyout == null)
        {
            _allSettingsFlyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                Content = new ScrollViewer
                {
                    MaxHeight = 640,
                    Width = 320,
                    Content = new Properties.DrawingSettingsPanel()
                }
            };
        }

        // The DataContext is set on every open so the reused panel follows the current view model.
        if (_allSettingsFlyout.Content is ScrollViewer scroll &&
            scroll.Content is Control panel)
        {
            panel.DataContext = _viewModel;
        }

        _allSettingsFlyout.ShowAt(target);
    }
}
