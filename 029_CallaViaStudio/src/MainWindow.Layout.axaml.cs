/*
 * Builds the main window's control tree in code. A title bar is sized from the window decoration
 * margin. A four-row layout sits below it, with a resizable body around a fixed 1920×1080
 * recording area, and overlays are stacked by ZIndex. Named elements go into one name scope, which
 * is attached and completed last.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Layout;
using CallaVia.Studio.Controls.Project;
using CallaVia.Studio.Controls.ProjectSync;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Subtitles;

namespace CallaVia.Studio;

/// <summary>Main application window: title bar, toolbars, scene canvas, side panels and studio-mode overlays.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Fully transparent but not null, so the 9-pixel splitters still take pointer input while
    /// showing nothing.
    /// </summary>
    private static readonly IBrush TransparentSplitterBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        WindowState = WindowState.Maximized;
        ClosingBehavior = WindowClosingBehavior.OwnerWindowOnly;
        MinWidth = 1280;
        MinHeight = 720;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://BrireVia/Assets/Icons/icon.ico")));
        Title = "CallaVia Studio";
        Register(nameScope, this, "This");
        Padding = new Thickness(0, 0, 0, 0);
        // The title bar below draws into the window decorations: its height is the decoration margin.
        ExtendClientAreaToDecorationsHint = true;
        BindResource(this, BackgroundProperty, "WindowBackgroundColor");

        var rootGrid = new Grid();
        Content = rootGrid;

        // Custom title bar
        var titleBarClientArea = Register(nameScope, new DockPanel(), "TitleBarClientArea");
        rootGrid.Children.Add(titleBarClientArea);
        titleBarClientArea.VerticalAlignment = VerticalAlignment.Top;
        titleBarClientArea.ClipToBounds = true;
        titleBarClientArea.Bind(HeightProperty, new Binding("WindowDecorationMargin.Top") { Source = this });
        WindowDecorationProperties.SetElementRole(titleBarClientArea, WindowDecorationsElementRole.TitleBar);
        BindResource(titleBarClientArea, Panel.BackgroundProperty, "CardBackgroundColor");

        var leftDecorationSpacer = new Border();
        titleBarClientArea.Children.Add(leftDecorationSpacer);
        DockPanel.SetDock(leftDecorationSpacer, Dock.Left);
        leftDecorationSpacer.Bind(WidthProperty, new Binding("WindowDecorationMargin.Left") { Source = this });

        var rightDecorationSpacer = new Border();
        titleBarClientArea.Children.Add(rightDecorationSpacer);
        DockPanel.SetDock(rightDecorationSpacer, Dock.Right);
        rightDecorationSpacer.Width = 132;

        var titleBarOutputActions = Register(nameScope, new ToolbarPanel(), "TitleBarOutputActions");
        titleBarClientArea.Children.Add(titleBarOutputActions);
        DockPanel.SetDock(titleBarOutputActions, Dock.Right);
        titleBarOutputActions.Height = 36;
        titleBarOutputActions.VerticalAlignment = VerticalAlignment.Center;
        titleBarOutputActions.StreamingSettingsRequested += OnStreamingSettingsRequested;

        var titleBarFileMenu = Register(nameScope, new TitleBarFileMenu(), "TitleBarFileMenu");
        titleBarClientArea.Children.Add(titleBarFileMenu);
        titleBarFileMenu.Margin = new Thickness(36, 0, 0, 0);
        titleBarFileMenu.HorizontalAlignment = HorizontalAlignment.Left;
        titleBarFileMenu.VerticalAlignment = VerticalAlignment.Bottom;

        // Content below the window decorations
        var contentGrid = new Grid();
        rootGrid.Children.Add(contentGrid);
        contentGrid.Bind(MarginProperty, new Binding("WindowDecorationMargin") { Source = this });

        var mainLayoutGrid = Register(nameScope, new Grid(), "MainLayoutGrid");
        contentGrid.Children.Add(mainLayoutGrid);
        mainLayoutGrid.RowDefinitions.Add(new RowDefinition(36, GridUnitType.Pixel));
        mainLayoutGrid.RowDefinitions.Add(new RowDefinition(36, GridUnitType.Pixel));
        mainLayoutGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        mainLayoutGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // Toolbar row
        var toolbarBorder = new Border();
        mainLayoutGrid.Children.Add(toolbarBorder);
        Grid.SetRow(toolbarBorder, 0);
        BindResource(toolbarBorder, Border.BackgroundProperty, "CardBackgroundColor");
        BindResource(toolbarBorder, Border.BorderBrushProperty, "BorderColor");
        toolbarBorder.BorderThickness = new Thickness(0, 0, 0, 1);
        toolbarBorder.Bind(IsVisibleProperty, new Binding("ShowEditorChrome"));

        var toolbarDock = new DockPanel();
        toolbarBorder.Child = toolbarDock;

        var nativeFileMenu = new TitleBarFileMenu();
        toolbarDock.Children.Add(nativeFileMenu);
        nativeFileMenu.NativeFallback = true;
        DockPanel.SetDock(nativeFileMenu, Dock.Right);

        var macOutputActions = new ToolbarPanel();
        toolbarDock.Children.Add(macOutputActions);
        DockPanel.SetDock(macOutputActions, Dock.Right);
        macOutputActions.StreamingSettingsRequested += OnStreamingSettingsRequested;
        // The toolbar holds the File menu and the output actions wherever the title bar is not
        // drawn into the decorations: on macOS, and where the platform does not extend (X11).
        this.GetObservable(IsExtendedIntoWindowDecorationsProperty).Subscribe(new Avalonia.Reactive.AnonymousObserver<bool>(extended =>
            nativeFileMenu.IsVisible = macOutputActions.IsVisible = OperatingSystem.IsMacOS() || !extended));

        var sceneControlsToolbar = new SceneControlsToolbar();
        toolbarDock.Children.Add(sceneControlsToolbar);
        DockPanel.SetDock(sceneControlsToolbar, Dock.Right);

        toolbarDock.Children.Add(new ToolOptionsBar());

        // Tab bar row
        var tabBar = Register(nameScope, new TabBarPanel(), "TabBar");
        mainLayoutGrid.Children.Add(tabBar);
        Grid.SetRow(tabBar, 1);

        // Body row
        var slidesBodyGrid = Register(nameScope, new Grid(), "SlidesBodyGrid");
        mainLayoutGrid.Children.Add(slidesBodyGrid);
        Grid.SetRow(slidesBodyGrid, 2);
        slidesBodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        slidesBodyGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        slidesBodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        slidesBodyGrid.RowDefinitions.Add(new RowDefinition(350, GridUnitType.Pixel) { MinHeight = 350 });
        slidesBodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        slidesBodyGrid.ColumnDefinitions.Add(new ColumnDefinition(200, GridUnitType.Pixel) { MinWidth = 190, MaxWidth = 400 });
        slidesBodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        slidesBodyGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        slidesBodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        slidesBodyGrid.ColumnDefinitions.Add(new ColumnDefinition(320, GridUnitType.Pixel) { MinWidth = 300, MaxWidth = 640 });

        var conflictBannerBorder = new Border();
        slidesBodyGrid.Children.Add(conflictBannerBorder);
        Grid.SetRow(conflictBannerBorder, 0);
        Grid.SetColumnSpan(conflictBannerBorder, 6);
        conflictBannerBorder.Padding = new Thickness(0, 0, 0, 0);
        conflictBannerBorder.Bind(IsVisibleProperty, new Binding("ShowEditorChrome"));

        var conflictBanner = new ProjectSyncConflictBanner();
        conflictBannerBorder.Child = conflictBanner;
        conflictBanner.Bind(DataContextProperty, new Binding("CloudSyncStatus"));

        var toolsRail = new ToolsRail();
        slidesBodyGrid.Children.Add(toolsRail);
        Grid.SetRow(toolsRail, 1);
        Grid.SetRowSpan(toolsRail, 3);
        Grid.SetColumn(toolsRail, 0);

        var workspaceSidebar = new WorkspaceSidebar();
        slidesBodyGrid.Children.Add(workspaceSidebar);
        Grid.SetRow(workspaceSidebar, 1);
        Grid.SetRowSpan(workspaceSidebar, 3);
        Grid.SetColumn(workspaceSidebar, 1);

        var sidebarSeparator = new Border();
        slidesBodyGrid.Children.Add(sidebarSeparator);
        Grid.SetRow(sidebarSeparator, 1);
        Grid.SetRowSpan(sidebarSeparator, 3);
        Grid.SetColumn(sidebarSeparator, 2);
        sidebarSeparator.Width = 1;
        BindResource(sidebarSeparator, Border.BackgroundProperty, "BorderColor");
        sidebarSeparator.IsHitTestVisible = false;

        var sidebarSplitter = new GridSplitter();
        slidesBodyGrid.Children.Add(sidebarSplitter);
        Grid.SetRow(sidebarSplitter, 1);
        Grid.SetRowSpan(sidebarSplitter, 3);
        Grid.SetColumn(sidebarSplitter, 2);
        sidebarSplitter.Width = 9;
        sidebarSplitter.Margin = new Thickness(-4, 0, -4, 0);
        sidebarSplitter.ResizeDirection = GridResizeDirection.Columns;
        sidebarSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        sidebarSplitter.Background = TransparentSplitterBrush;
        sidebarSplitter.ShowsPreview = false;
        sidebarSplitter.Bind(IsVisibleProperty, new Binding("ShowEditorChrome"));

        // Canvas
        var canvasHost = Register(nameScope, new Border(), "CanvasHost");
        slidesBodyGrid.Children.Add(canvasHost);
        Grid.SetRow(canvasHost, 1);
        Grid.SetColumn(canvasHost, 3);
        BindResource(canvasHost, Border.BackgroundProperty, "WindowBackgroundColor");

        var canvasOverlayGrid = Register(nameScope, new Grid(), "CanvasOverlayGrid");
        canvasHost.Child = canvasOverlayGrid;

        var workspacePattern = new WorkspacePatternControl();
        canvasOverlayGrid.Children.Add(workspacePattern);
        BindResource(workspacePattern, WorkspacePatternControl.LineBrushProperty, "CanvasWorkspacePatternBrush");

        var recordingViewbox = Register(nameScope, new Viewbox(), "RecordingViewbox");
        canvasOverlayGrid.Children.Add(recordingViewbox);
        recordingViewbox.Stretch = Stretch.Uniform;
        recordingViewbox.HorizontalAlignment = HorizontalAlignment.Center;
        recordingViewbox.VerticalAlignment = VerticalAlignment.Center;
        recordingViewbox.Margin = new Thickness(8, 8, 8, 8);

        var recordingArea = Register(nameScope, new Grid(), "RecordingArea");
        recordingViewbox.Child = recordingArea;
        recordingArea.Width = 1920;
        recordingArea.Height = 1080;
        recordingArea.ClipToBounds = true;

        var slideBackground = Register(nameScope, new SceneBackgroundView(), "SlideBackground");
        recordingArea.Children.Add(slideBackground);
        slideBackground.Bind(DataContextProperty, new Binding("Project.Project"));

        var scenePreview = Register(nameScope, new ScenePreviewControl(), "ScenePreview");
        recordingArea.Children.Add(scenePreview);
        scenePreview.IsHitTestVisible = false;
        scenePreview.HorizontalAlignment = HorizontalAlignment.Stretch;
        scenePreview.VerticalAlignment = VerticalAlignment.Stretch;

        var sceneNavigator = Register(nameScope, new SceneNavigator(), "SceneNavigator");
        recordingArea.Children.Add(sceneNavigator);
        sceneNavigator.ZIndex = 10;
        sceneNavigator.Bind(SceneNavigator.ProjectViewModelProperty,
            new Binding("DataContext.Project") { Source = this, FallbackValue = null });
        sceneNavigator.Bind(SceneNavigator.CurrentToolProperty,
            new Binding("DataContext.CurrentTool") { Source = this, Mode = BindingMode.TwoWay, FallbackValue = default(InkTool) });
        sceneNavigator.Bind(SceneNavigator.DrawingSettingsProperty,
            new Binding("DataContext.DrawingSettings") { Source = this, FallbackValue = null });
        sceneNavigator.Bind(SceneNavigator.SelectedElementsProperty,
            new Binding("DataContext.Selection.SelectedElements") { Source = this, Mode = BindingMode.TwoWay });
        sceneNavigator.Bind(SceneNavigator.UndoRedoManagerProperty,
            new Binding("DataContext.Project.UndoRedoManager") { Source = this, FallbackValue = null });
        sceneNavigator.Bind(SceneNavigator.SpeakerGuidePositionProperty,
            new Binding("DataContext.SpeakerGuide.Position") { Source = this });
        sceneNavigator.Bind(SceneNavigator.SpeakerGuideBoundsProperty,
            new Binding("DataContext.SpeakerGuide.NormalizedBounds") { Source = this });
        sceneNavigator.Bind(SceneNavigator.SpeakerGuideColorProperty,
            new Binding("DataContext.SpeakerGuide.GuideColor") { Source = this });
        sceneNavigator.Bind(SceneNavigator.SpeakerGuideInvertedProperty,
            new Binding("DataContext.SpeakerGuide.IsInverted") { Source = this });
        sceneNavigator.Bind(SceneNavigator.SpeakerGuideVisibleProperty,
            new Binding("DataContext.SpeakerGuide.IsVisible") { Source = this });
        sceneNavigator.Bind(SceneNavigator.SpeakerGuideHideInFullscreenProperty,
            new Binding("DataContext.SpeakerGuide.HideInFullscreen") { Source = this });
        sceneNavigator.Bind(SceneNavigator.PlaybackControllerProperty,
            new Binding("DataContext.AnimationTimelineVm.Playback") { Source = this, FallbackValue = null });
        sceneNavigator.Bind(SceneNavigator.AnimationInspectorProperty,
            new Binding("DataContext.AnimationInspectorVm") { Source = this, FallbackValue = null });
        sceneNavigator.Bind(SceneNavigator.AnimationTimelineProperty,
            new Binding("DataContext.AnimationTimelineVm") { Source = this, FallbackValue = null });
        sceneNavigator.Bind(SceneNavigator.EnableSelectionPinchGestureProperty,
            new Binding("DataContext.Settings.Gestures.EnableSelectionPinchGesture") { Source = this });
        sceneNavigator.Bind(SceneNavigator.EnableTwoFingerRotationGestureProperty,
            new Binding("DataContext.Settings.Gestures.EnableTwoFingerRotationGesture") { Source = this });
        sceneNavigator.Bind(SceneNavigator.EnableTwoFingerSwipeNavigationProperty,
            new Binding("DataContext.Settings.Gestures.EnableTwoFingerSwipeNavigation") { Source = this });
        sceneNavigator.HideBackground = true;

        var subtitleOverlay = Register(nameScope, new SubtitleOverlayControl(), "SubtitleOverlay");
        recordingArea.Children.Add(subtitleOverlay);
        subtitleOverlay.ZIndex = 20;
        subtitleOverlay.Bind(DataContextProperty,
            new Binding("DataContext.SubtitleOverlay") { Source = this, FallbackValue = null });

        var browserNav = Register(nameScope, new BrowserNavBar(), "BrowserNav");
        canvasOverlayGrid.Children.Add(browserNav);
        browserNav.VerticalAlignment = VerticalAlignment.Top;

        // Bottom dock
        var bottomSeparator = new Border();
        slidesBodyGrid.Children.Add(bottomSeparator);
        Grid.SetRow(bottomSeparator, 2);
        Grid.SetColumn(bottomSeparator, 3);
        bottomSeparator.Height = 1;
        BindResource(bottomSeparator, Border.BackgroundProperty, "BorderColor");
        bottomSeparator.IsHitTestVisible = false;
        bottomSeparator.Bind(IsVisibleProperty, new Binding("ShowEditorChrome"));

        var bottomSplitter = new GridSplitter();
        slidesBodyGrid.Children.Add(bottomSplitter);
        Grid.SetRow(bottomSplitter, 2);
        Grid.SetColumn(bottomSplitter, 3);
        bottomSplitter.Height = 9;
        bottomSplitter.Margin = new Thickness(0, -4, 0, -4);
        bottomSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        bottomSplitter.ResizeDirection = GridResizeDirection.Rows;
        bottomSplitter.Background = TransparentSplitterBrush;
        bottomSplitter.ShowsPreview = false;
        bottomSplitter.Bind(IsVisibleProperty, new Binding("ShowEditorChrome"));

        var bottomDock = new BottomDock();
        slidesBodyGrid.Children.Add(bottomDock);
        Grid.SetRow(bottomDock, 3);
        Grid.SetColumn(bottomDock, 3);

        // Right panel
        var rightSeparator = new Border();
        slidesBodyGrid.Children.Add(rightSeparator);
        Grid.SetRow(rightSeparator, 1);
        Grid.SetRowSpan(rightSeparator, 3);
        Grid.SetColumn(rightSeparator, 4);
        rightSeparator.Width = 1;
        BindResource(rightSeparator, Border.BackgroundProperty, "BorderColor");
        rightSeparator.IsHitTestVisible = false;

        var rightSplitter = new GridSplitter();
        slidesBodyGrid.Children.Add(rightSplitter);
        Grid.SetRow(rightSplitter, 1);
        Grid.SetRowSpan(rightSplitter, 3);
        Grid.SetColumn(rightSplitter, 4);
        rightSplitter.Width = 9;
        rightSplitter.Margin = new Thickness(-4, 0, -4, 0);
        rightSplitter.ResizeDirection = GridResizeDirection.Columns;
        rightSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        rightSplitter.Background = TransparentSplitterBrush;
        rightSplitter.ShowsPreview = false;

        var rightPanel = new RightPanel();
        slidesBodyGrid.Children.Add(rightPanel);
        Grid.SetRow(rightPanel, 1);
        Grid.SetRowSpan(rightPanel, 3);
        Grid.SetColumn(rightPanel, 5);

        // Status bar row
        var statusBarBorder = new Border();
        mainLayoutGrid.Children.Add(statusBarBorder);
        Grid.SetRow(statusBarBorder, 3);
        statusBarBorder.Bind(IsVisibleProperty, new Binding("ShowEditorChrome"));

        var statusBar = new StatusBarPanel();
        statusBarBorder.Child = statusBar;
        statusBar.Bind(DataContextProperty, new Binding("StatusBar"));

        // Studio mode overlays
        var teleprompterSafeArea = Register(nameScope, new Grid(), "StudioTeleprompterSafeArea");
        mainLayoutGrid.Children.Add(teleprompterSafeArea);
        Grid.SetRowSpan(teleprompterSafeArea, 4);
        teleprompterSafeArea.IsVisible = false;
        teleprompterSafeArea.IsHitTestVisible = false;
        teleprompterSafeArea.ZIndex = 1000;

        var studioTeleprompter = Register(nameScope, new StudioModeTeleprompter(), "StudioTeleprompter");
        teleprompterSafeArea.Children.Add(studioTeleprompter);
        studioTeleprompter.HorizontalAlignment = HorizontalAlignment.Center;
        studioTeleprompter.VerticalAlignment = VerticalAlignment.Top;

        var studioKioskControls = Register(nameScope, new StudioModeKioskControls(), "StudioKioskControls");
        mainLayoutGrid.Children.Add(studioKioskControls);
        Grid.SetRowSpan(studioKioskControls, 4);
        studioKioskControls.HorizontalAlignment = HorizontalAlignment.Stretch;
        studioKioskControls.VerticalAlignment = VerticalAlignment.Stretch;
        studioKioskControls.IsVisible = false;
        studioKioskControls.ZIndex = 1010;

        var studioToolbar = Register(nameScope, new StudioModeToolbar(), "StudioToolbar");
        mainLayoutGrid.Children.Add(studioToolbar);
        Grid.SetRowSpan(studioToolbar, 4);
        studioToolbar.HorizontalAlignment = HorizontalAlignment.Center;
        studioToolbar.VerticalAlignment = VerticalAlignment.Bottom;
        studioToolbar.Margin = new Thickness(0, 0, 0, 24);
        studioToolbar.IsVisible = false;
        studioToolbar.ZIndex = 1020;

        var studioRecordingIndicator = Register(nameScope, new StudioModeRecordingIndicator(), "StudioRecordingIndicator");
        mainLayoutGrid.Children.Add(studioRecordingIndicator);
        Grid.SetRowSpan(studioRecordingIndicator, 4);
        studioRecordingIndicator.HorizontalAlignment = HorizontalAlignment.Center;
        studioRecordingIndicator.VerticalAlignment = VerticalAlignment.Top;
        studioRecordingIndicator.IsVisible = false;
        studioRecordingIndicator.ZIndex = 1030;

        // Window-wide overlays
        var workspaceHost = Register(nameScope, new MainWorkspaceHost(), "WorkspaceHost");
        contentGrid.Children.Add(workspaceHost);
        workspaceHost.ZIndex = 1500;

        var conflictDialog = new ProjectSyncConflictDialog();
        contentGrid.Children.Add(conflictDialog);
        conflictDialog.ZIndex = 2000;
        conflictDialog.Bind(DataContextProperty, new Binding("CloudSyncStatus"));

        var fileDropOverlay = Register(nameScope, new FileDropOverlay(), "FileDropOverlay");
        contentGrid.Children.Add(fileDropOverlay);
        fileDropOverlay.ZIndex = 3000;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Sets the element's Name and registers it in the scope under the same name, so name lookups
    /// resolve to this element.
    /// </summary>
    private static T Register<T>(INameScope nameScope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string resourceKey)
    {
        // Binds to the resource observable rather than a one-time lookup, so the property follows
        // later changes to the resource.
        control.Bind(property, control.GetResourceObservable(resourceKey));
    }
}
