/*
 * Builds, entirely in code, a resizable dialog for choosing how a document's pages are imported,
 * with a scaled page preview and page navigation on the left and a scrolling settings column on
 * the right, all bound by property name to a DocumentImportSettingsViewModel in DataContext. The
 * constructor runs InitializeComponent, which applies styles, calls three builders that register
 * named controls in one NameScope, and completes that scope last. Opening the window starts the
 * preview load, and option buttons carry an enum member name in Tag that TagValue parses into the
 * view model. Import closes the window with CreateSettings as its result.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.Models;
using CallaVia.Studio.ViewModels;
using Avalonia.Input;

namespace CallaVia.Studio.Dialogs;

public partial class DocumentImportSettingsDialog : Window
{
    /// <summary>
    /// The whole visual tree, its styles and its event wiring are created here through
    /// InitializeComponent. The bindings are declared by property name only, so they resolve
    /// against whatever DataContext the window has.
    /// </summary>
    public DocumentImportSettingsDialog()
    {
        InitializeComponent(null!, this);
    }

    /// <summary>
    /// Null whenever DataContext is missing or is another type. Every handler below tests it first,
    /// so without the view model a click or the window opening does nothing.
    /// </summary>
    private DocumentImportSettingsViewModel? ViewModel => DataContext as DocumentImportSettingsViewModel;

    /// <summary>
    /// Used by the option button style's data template. When a button's Content is a string, it is
    /// shown through this wrapped, left-aligned TextBlock, so a long label breaks onto extra lines
    /// inside the stretched button.
    /// </summary>
    private static Control CreateOptionContent(string text) =>
        new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// Base handling runs first, then the first preview load starts. Because the handler is async
    /// void, control returns to the event loop while the load is awaited.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (ViewModel is { } viewModel) await viewModel.LoadPreviewAsync();
    }

    /// <summary>
    /// Wired to the retry button in the unavailable-preview panel. It reruns the same load that
    /// opening the window starts.
    /// </summary>
    private async void OnRetryPreviewClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel) await viewModel.LoadPreviewAsync();
    }

    /// <summary>
    /// Asks for a relative step of -1. The button is enabled through CanPreviewPrevious, so a click
    /// arrives here only while the view model allows a previous page.
    /// </summary>
    private async void OnPreviewPreviousClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel) await viewModel.ChangePreviewPageAsync(-1);
    }

    /// <summary>
    /// Mirror of the previous-page handler with an offset of +1, gated by CanPreviewNext.
    /// </summary>
    private async void OnPreviewNextClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel) await viewModel.ChangePreviewPageAsync(1);
    }

    /// <summary>
    /// The slider is bound one way, so only a user move that lands on another page loads it.
    /// </summary>
    private async void OnPreviewPageChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // The snap-to-tick slider reports doubles such as 3.0. Rounding turns that into page 3 and
        // absorbs any small fractional drift.
        var page = (int)Math.Round(e.NewValue);
        // Example: Next moves PreviewPage from 3 to 4, and the one-way binding sets the slider to
        // 4. This handler then sees 4 equal to PreviewPage and skips, so a button press does not
        // cause a second load through the slider.
        if (ViewModel is { } viewModel && page != viewModel.PreviewPage) await viewModel.GoToPreviewPageAsync(page);
    }

    // The option buttons carry the enum member's name in Tag.
    private void OnDestinationClick(object? sender, RoutedEventArgs e)
    {
        // TagValue yields null for a missing Tag or a string that is no member name of the enum,
        // and Destination is then left unchanged.
        if (ViewModel is { } viewModel && TagValue<DocumentImportDestination>(sender) is { } value) viewModel.Destination = value;
    }

    private void OnInsertPositionClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel && TagValue<SlideInsertPosition>(sender) is { } value) viewModel.InsertPosition = value;
    }

    private void OnImportModeClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel && TagValue<PdfImportMode>(sender) is { } value) viewModel.ImportMode = value;
    }

    private void OnStretchModeClick(object? sender, RoutedEventArgs e)
    {
        // Stretch is Avalonia's own enum, so the placement Tags "Uniform" and "UniformToFill" map
        // straight onto its members. The aligned preview image binds StretchMode directly to
        // Image.Stretch.
        if (ViewModel is { } viewModel && TagValue<Stretch>(sender) is { } value) viewModel.StretchMode = value;
    }

    private void OnPositionClick(object? sender, RoutedEventArgs e)
    {
        // Fed by the Left, Center and Right Tags that are set after CreateIconButton, parsed as
        // PdfPagePosition.
        if (ViewModel is { } viewModel && TagValue<PdfPagePosition>(sender) is { } value) viewModel.Position = value;
    }

    private void OnImportClick(object? sender, RoutedEventArgs e)
    {
        // Closing with a result ends the dialog and hands the object from CreateSettings to the
        // code that showed it. The Import button is enabled only while CanImport is true.
        if (ViewModel is { } viewModel) Close(viewModel.CreateSettings());
    }

    /// <summary>
    /// Parses the Tag string by enum member name, and the match is case-sensitive. For example, Tag
    /// "End" with T as SlideInsertPosition yields that member if it exists. A non-Control sender, a
    /// non-string Tag or an unknown name gives null.
    /// </summary>
    private static T? TagValue<T>(object? sender) where T : struct, Enum =>
        (sender as Control)?.Tag is string tag && Enum.TryParse<T>(tag, out var value) ? value : null;

    /// <summary>
    /// Applies the window properties and three class-selector styles: header text, the bordered
    /// preview card, and stretched option buttons whose string content goes through
    /// CreateOptionContent. It then lays out a grid whose preview column takes all width left of a
    /// fixed 440-pixel settings column. At MinWidth 960 that leaves 960 - 2×24 margin - 24 spacing
    /// - 440 = 448 pixels for the preview. The import button shares column 1 with the settings
    /// scroll viewer. All controls are registered while the builders run, so the scope is attached
    /// and completed only afterwards.
    /// </summary>
    private static void InitializeComponent(IServiceProvider serviceProvider, DocumentImportSettingsDialog rootObject)
    {
        var nameScope = new NameScope();

        rootObject.Bind(TitleProperty, new Binding("DialogTitle"));
        BindResource(rootObject, BackgroundProperty, "WindowBackgroundColor");
        BindResource(rootObject, ForegroundProperty, "ForegroundLeadColor");
        rootObject.UseLayoutRounding = true;
        rootObject.Width = 1120;
        rootObject.Height = 720;
        rootObject.MinWidth = 960;
        rootObject.MinHeight = 540;
        rootObject.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        rootObject.CanResize = true;

        var headerStyle = new Style(x => x.OfType<TextBlock>().Class("header"));
        headerStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
        headerStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 14d));
        headerStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4)));
        rootObject.Styles.Add(headerStyle);

        var previewStyle = new Style(x => x.OfType<Border>().Class("preview"));
        previewStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundColor")));
        previewStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderColor")));
        previewStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
        previewStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(4)));
        previewStyle.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(12)));
        rootObject.Styles.Add(previewStyle);

        var optionStyle = new Style(x => x.OfType<Button>().Class("option"));
        optionStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        optionStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8)));
        optionStyle.Setters.Add(new Setter(ContentControl.ContentTemplateProperty,
            new FuncDataTemplate<string>((text, _) => CreateOptionContent(text))));
        rootObject.Styles.Add(optionStyle);

        var rootGrid = new Grid
        {
            Margin = new Thickness(24),
            ColumnDefinitions = new ColumnDefinitions("*,440"),
            ColumnSpacing = 24
        };
        rootObject.Content = rootGrid;

        rootGrid.Children.Add(BuildPreviewPanel(rootObject, nameScope));
        rootGrid.Children.Add(BuildSettingsPanel(rootObject, nameScope));
        rootGrid.Children.Add(BuildImportButton(rootObject, nameScope));

        NameScope.SetNameScope(rootObject, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Row 0 holds the bordered preview and row 1 the page navigation. Inside the border, a Viewbox
    /// scales a canvas sized by the view model. That canvas stacks the loading panel and the
    /// content grid in one cell. The content grid stacks the aligned image, the absolutely placed
    /// editable image and the unavailable panel, each switched by its own visibility binding.
    /// </summary>
    private static Grid BuildPreviewPanel(DocumentImportSettingsDialog rootObject, NameScope nameScope)
    {
        var previewPanel = Named(nameScope, "PreviewPanel", new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 12
        });

        var previewBorder = Named(nameScope, "PreviewBorder", new Border());
        previewBorder.Classes.Add("preview");
        previewPanel.Children.Add(previewBorder);

        // Uniform stretch keeps the page aspect ratio whatever the window size; the canvas below
        // has a fixed logical size from PreviewCanvasWidth/PreviewCanvasHeight, and the Viewbox scales it as a
        // whole.
        var viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        previewBorder.Child = viewbox;

        // Giving the canvas logical dimensions is what the Viewbox scales. The positions in
        // EditablePreviewBounds and the width in PreviewContainerWidth are therefore in this
        // canvas's coordinates, not in window pixels.
        var previewCanvas = Named(nameScope, "PreviewCanvas", new Grid());
        previewCanvas.Bind(Layoutable.WidthProperty, new Binding("PreviewCanvasWidth"));
        previewCanvas.Bind(Layoutable.HeightProperty, new Binding("PreviewCanvasHeight"));
        viewbox.Child = previewCanvas;

        // The loading panel and the preview content sit in the same grid cell and are shown by
        // opposite bindings on IsLoadingPreview, so exactly one of them is visible at a time.
        var loadingPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10
        };
        loadingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsLoadingPreview"));
        var loadingText = new TextBlock
        {
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(loadingText, TextBlock.TextProperty, "DocumentImport_LoadingPreview");
        BindResource(loadingText, TextBlock.ForegroundProperty, "MutedColor");
        loadingPanel.Children.Add(loadingText);
        loadingPanel.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 200, Height = 4 });
        previewCanvas.Children.Add(loadingPanel);

        // ClipToBounds stops a page that overflows the canvas, as with a fill stretch or bounds
        // reaching past an edge, from drawing outside the preview area.
        var previewContent = new Grid
        {
            ClipToBounds = true,
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        previewContent.Bind(Visual.IsVisibleProperty, new Binding("!IsLoadingPreview"));
        previewCanvas.Children.Add(previewContent);

        var previewImage = Named(nameScope, "PreviewImage", new Image());
        Grid.SetColumn(previewImage, 0);
        // Hidden while IsEditablePdfPreview is true, the inverse of the editable canvas below, so
        // only one of the two images shows the page.
        previewImage.Bind(Visual.IsVisibleProperty, new Binding("!IsEditablePdfPreview"));
        Grid.SetColumnSpan(previewImage, 2);
        // The image box takes its width from PreviewContainerWidth and is placed within the canvas
        // width by PreviewHorizontalAlignment. Its height stretches to the canvas, and StretchMode
        // decides how the page fits inside that box.
        previewImage.Bind(Layoutable.WidthProperty, new Binding("PreviewContainerWidth"));
        previewImage.Bind(Image.SourceProperty, new Binding("PreviewImage"));
        previewImage.Bind(Image.StretchProperty, new Binding("StretchMode"));
        previewImage.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("PreviewHorizontalAlignment"));
        previewImage.VerticalAlignment = VerticalAlignment.Stretch;
        // Only this image takes the Opacity value; the editable-mode image below has no opacity
        // binding.
        previewImage.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        previewContent.Children.Add(previewImage);

        // Editable-mode preview places the same bitmap at absolute coordinates from EditablePreviewBounds
        // instead of using alignment, which is why a Canvas is used here.
        var editableCanvas = new Canvas();
        Grid.SetColumnSpan(editableCanvas, 2);
        editableCanvas.Bind(Visual.IsVisibleProperty, new Binding("IsEditablePdfPreview"));
        previewContent.Children.Add(editableCanvas);

        var editableImage = Named(nameScope, "EditablePreviewImage", new Image());
        editableImage.Bind(Image.SourceProperty, new Binding("PreviewImage"));
        editableImage.Bind(Canvas.LeftProperty, new Binding("EditablePreviewBounds.X"));
        editableImage.Bind(Canvas.TopProperty, new Binding("EditablePreviewBounds.Y"));
        editableImage.Bind(Layoutable.WidthProperty, new Binding("EditablePreviewBounds.Width"));
        editableImage.Bind(Layoutable.HeightProperty, new Binding("EditablePreviewBounds.Height"));
        // Fill, because the width and height already come from EditablePreviewBounds; any other stretch
        // would shrink or crop the page inside that box.
        editableImage.Stretch = Stretch.Fill;
        editableCanvas.Children.Add(editableImage);

        var unavailablePanel = Named(nameScope, "PreviewUnavailablePanel", new StackPanel());
        Grid.SetColumnSpan(unavailablePanel, 2);
        // Because this panel sits inside the content grid, it can appear only when loading has
        // finished and HasNoPreview is true. As a later child in the same cell, it draws over
        // either image.
        unavailablePanel.Bind(Visual.IsVisibleProperty, new Binding("HasNoPreview"));
        unavailablePanel.HorizontalAlignment = HorizontalAlignment.Center;
        unavailablePanel.VerticalAlignment = VerticalAlignment.Center;
        unavailablePanel.MaxWidth = 400;
        unavailablePanel.Spacing = 12;
        previewContent.Children.Add(unavailablePanel);

        var unavailableText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        BindResource(unavailableText, TextBlock.TextProperty, "DocumentImport_PreviewUnavailable");
        BindResource(unavailableText, TextBlock.ForegroundProperty, "MutedColor");
        unavailablePanel.Children.Add(unavailableText);

        var retryButton = Named(nameScope, "BtnRetryPreview", new Button());
        retryButton.Classes.Add("Outline");
        retryButton.Classes.Add("touch");
        BindResource(retryButton, ContentControl.ContentProperty, "DocumentImport_RetryPreview");
        retryButton.HorizontalAlignment = HorizontalAlignment.Center;
        retryButton.Click += rootObject.OnRetryPreviewClick;
        unavailablePanel.Children.Add(retryButton);

        var errorText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 120,
            TextAlignment = TextAlignment.Center
        };
        // PreviewError is shown under the retry button. MaxHeight 120 stops a long message from
        // growing the panel past that height.
        errorText.Bind(TextBlock.TextProperty, new Binding("PreviewError"));
        BindResource(errorText, TextBlock.ForegroundProperty, "MutedColor");
        unavailablePanel.Children.Add(errorText);

        // The columns hold, in order, the previous button (column 0, the default), the slider
        // taking the spare width, the next button, and the page counter.
        var navigation = Named(nameScope, "PreviewNavigation", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 12
        });
        Grid.SetRow(navigation, 1);
        previewPanel.Children.Add(navigation);

        var previousButton = CreateIconButton(nameScope, "PreviewPrevious", "DocumentImport_PreviousPage",
            MaterialIconKind.ChevronLeft, rootObject.OnPreviewPreviousClick);
        previousButton.Bind(InputElement.IsEnabledProperty, new Binding("CanPreviewPrevious"));
        navigation.Children.Add(previousButton);

        // The slider is 1-based to match page numbers, so Minimum is 1 and Maximum is the page
        // count. Its Value binding is one-way, so it only follows PreviewPage; user moves
        // reach the dialog only through OnPreviewPageChanged.
        var pageSlider = Named(nameScope, "PreviewPageSlider", new Slider());
        Grid.SetColumn(pageSlider, 1);
        pageSlider.Minimum = 1;
        pageSlider.Bind(RangeBase.MaximumProperty, new Binding("PageNumberMaximum"));
        pageSlider.Bind(RangeBase.ValueProperty, new Binding("PreviewPage") { Mode = BindingMode.OneWay });
        pageSlider.TickFrequency = 1;
        pageSlider.IsSnapToTickEnabled = true;
        pageSlider.MinWidth = 120;
        pageSlider.VerticalAlignment = VerticalAlignment.Center;
        // Hooked after the bindings are set. A later PreviewPage change that moves Value still
        // raises ValueChanged, and the handler's comparison with PreviewPage filters that out.
        pageSlider.ValueChanged += rootObject.OnPreviewPageChanged;
        BindResource(pageSlider, AutomationProperties.NameProperty, "DocumentImport_PreviewPage");
        navigation.Children.Add(pageSlider);

        var nextButton = CreateIconButton(nameScope, "PreviewNext", "DocumentImport_NextPage",
            MaterialIconKind.ChevronRight, rootObject.OnPreviewNextClick);
        Grid.SetColumn(nextButton, 2);
        nextButton.Bind(InputElement.IsEnabledProperty, new Binding("CanPreviewNext"));
        navigation.Children.Add(nextButton);

        var pageCounter = Named(nameScope, "PreviewPageCounter", new TextBlock());
        Grid.SetColumn(pageCounter, 3);
        pageCounter.Bind(TextBlock.TextProperty, new Binding("PreviewPageText"));
        pageCounter.MinWidth = 60;
        pageCounter.TextAlignment = TextAlignment.Right;
        pageCounter.VerticalAlignment = VerticalAlignment.Center;
        navigation.Children.Add(pageCounter);

        return previewPanel;
    }

    /// <summary>
    /// Builds the right column as a vertically scrolling stack of sections in fixed order: page
    /// count text, destination, insert position, page range, import mode, placement, position,
    /// container size, transition and image settings. Most sections are shown or hidden by
    /// view-model flags, so the visible set depends on the chosen destination and mode. Horizontal
    /// scrolling is disabled, so text wraps at the 440-pixel column width.
    /// </summary>
    private static ScrollViewer BuildSettingsPanel(DocumentImportSettingsDialog rootObject, NameScope nameScope)
    {
        var scrollViewer = Named(nameScope, "SettingsScrollViewer", new ScrollViewer());
        Grid.SetColumn(scrollViewer, 1);
        scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

        // The 72-pixel bottom margin lets the last section scroll above the import button, which
        // sits at the bottom of the same grid cell and would otherwise cover it.
        var settings = new StackPanel
        {
            Spacing = 20,
            Margin = new Thickness(0, 0, 12, 72)
        };
        scrollViewer.Content = settings;

        var sectionTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Uses the same IsPageRangeVisible flag as the page-range inputs, so the page count text
        // and the range fields appear and disappear together.
        sectionTitle.Bind(Visual.IsVisibleProperty, new Binding("IsPageRangeVisible"));
        sectionTitle.Bind(TextBlock.TextProperty, new Binding("PageCountText"));
        BindResource(sectionTitle, TextBlock.ForegroundProperty, "MutedColor");
        settings.Children.Add(sectionTitle);

        // Destination
        var destinationPanel = Named(nameScope, "DestinationPanel", new StackPanel { Spacing = 10 });
        destinationPanel.Children.Add(CreateHeader("DocumentImport_Destination"));
        var destinationGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        destinationPanel.Children.Add(destinationGrid);

        // "CurrentPresentation" and the other option Tags in this method must match the member
        // names of DocumentImportDestination, SlideInsertPosition, PdfImportMode and Stretch
        // exactly, or TagValue ignores the click.
        var currentButton = CreateOptionButton(nameScope, "BtnDestinationCurrent", 0, "CurrentPresentation", rootObject.OnDestinationClick);
        // Enabled only while HasCurrentPresentation is true; with no open presentation, the
        // new-presentation button is the only enabled destination. The tooltip shows
        // CurrentPresentationTitle.
        currentButton.Bind(InputElement.IsEnabledProperty, new Binding("HasCurrentPresentation"));
        BindResource(currentButton, ContentControl.ContentProperty, "DocumentImport_DestinationCurrent");
        currentButton.Bind(ToolTip.TipProperty, new Binding("CurrentPresentationTitle"));
        destinationGrid.Children.Add(currentButton);

        var newButton = CreateOptionButton(nameScope, "BtnDestinationNew", 1, "NewPresentation", rootObject.OnDestinationClick);
        BindResource(newButton, ContentControl.ContentProperty, "ProjectTabs_NewPresentation");
        destinationGrid.Children.Add(newButton);

        var destinationHint = Named(nameScope, "DestinationHintText", new TextBlock());
        destinationHint.Bind(TextBlock.TextProperty, new Binding("DestinationHint"));
        destinationHint.TextWrapping = TextWrapping.Wrap;
        destinationHint.TextTrimming = TextTrimming.CharacterEllipsis;
        destinationHint.MaxLines = 2;
        BindResource(destinationHint, TextBlock.ForegroundProperty, "MutedColor");
        destinationPanel.Children.Add(destinationHint);
        settings.Children.Add(destinationPanel);

        // Insert position
        var insertPositionPanel = Named(nameScope, "InsertPositionPanel", new StackPanel { Spacing = 10 });
        // The whole insert-position section is shown only while IsCurrentPresentationDestination
        // is true, so it disappears when the new-presentation destination is chosen.
        insertPositionPanel.Bind(Visual.IsVisibleProperty, new Binding("IsCurrentPresentationDestination"));
        insertPositionPanel.Children.Add(CreateHeader("DocumentImport_InsertPosition"));
        var insertGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 8 };
        insertPositionPanel.Children.Add(insertGrid);

        var afterCurrentButton = CreateOptionButton(nameScope, "BtnInsertAfterCurrent", 0, "AfterCurrentSlide", rootObject.OnInsertPositionClick);
        BindResource(afterCurrentButton, ContentControl.ContentProperty, "DocumentImport_InsertAfterCurrent");
        insertGrid.Children.Add(afterCurrentButton);

        var endButton = CreateOptionButton(nameScope, "BtnInsertEnd", 1, "End", rootObject.OnInsertPositionClick);
        BindResource(endButton, ContentControl.ContentProperty, "DocumentImport_InsertAtEnd");
        insertGrid.Children.Add(endButton);

        var beginningButton = CreateOptionButton(nameScope, "BtnInsertBeginning", 2, "Beginning", rootObject.OnInsertPositionClick);
        BindResource(beginningButton, ContentControl.ContentProperty, "DocumentImport_InsertAtBeginning");
        insertGrid.Children.Add(beginningButton);
        settings.Children.Add(insertPositionPanel);

        // Page range
        var pageRangeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 8
        };
        pageRangeGrid.Bind(Visual.IsVisibleProperty, new Binding("IsPageRangeVisible"));
        var pageRangeHeader = CreateHeader("DocumentImport_PageRange");
        Grid.SetColumnSpan(pageRangeHeader, 2);
        pageRangeGrid.Children.Add(pageRangeHeader);

        // Both spinners run from 1 to PageNumberMaximum, matching the 1-based page slider, and
        // FormatString "0" shows whole numbers only. Example: with PageNumberMaximum 12, FirstPage
        // and LastPage can each be set anywhere from 1 to 12.
        var fromPage = new NumericUpDown { Minimum = 1, FormatString = "0", MinHeight = 44 };
        Grid.SetRow(fromPage, 1);
        fromPage.Bind(NumericUpDown.MaximumProperty, new Binding("PageNumberMaximum"));
        fromPage.Bind(NumericUpDown.ValueProperty, new Binding("FirstPage"));
        pageRangeGrid.Children.Add(fromPage);

        var toPage = new NumericUpDown { Minimum = 1, FormatString = "0", MinHeight = 44 };
        Grid.SetRow(toPage, 1);
        Grid.SetColumn(toPage, 1);
        toPage.Bind(NumericUpDown.MaximumProperty, new Binding("PageNumberMaximum"));
        toPage.Bind(NumericUpDown.ValueProperty, new Binding("LastPage"));
        pageRangeGrid.Children.Add(toPage);
        settings.Children.Add(pageRangeGrid);

        // Import mode
        var modePanel = new StackPanel { Spacing = 10 };
        modePanel.Children.Add(CreateHeader("DocumentImport_Mode"));
        var modeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        modePanel.Children.Add(modeGrid);

        var editableButton = CreateOptionButton(nameScope, "BtnEditableObjects", 0, "EditableObjects", rootObject.OnImportModeClick);
        editableButton.Classes.Add("active");
        // Enabled through SupportsEditableObjects. When that flag is false, only the page-images
        // button can be chosen.
        editableButton.Bind(InputElement.IsEnabledProperty, new Binding("SupportsEditableObjects"));
        BindResource(editableButton, ContentControl.ContentProperty, "DocumentImport_EditableObjects");
        modeGrid.Children.Add(editableButton);

        var pageImagesButton = CreateOptionButton(nameScope, "BtnPageImages", 1, "PageImages", rootObject.OnImportModeClick);
        // Unlike the other option labels, this one comes from the view model's ImagesModeText
        // instead of a resource key. If it is a string, the option style still renders it through
        // CreateOptionContent.
        pageImagesButton.Bind(ContentControl.ContentProperty, new Binding("ImagesModeText"));
        modeGrid.Children.Add(pageImagesButton);

        var editableHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindResource(editableHint, TextBlock.TextProperty, "DocumentImport_EditableObjectsHint");
        BindResource(editableHint, TextBlock.ForegroundProperty, "MutedColor");
        editableHint.Bind(Visual.IsVisibleProperty, new Binding("IsEditableObjectsMode"));
        modePanel.Children.Add(editableHint);

        var imagesHint = Named(nameScope, "ImagesModeHint", new TextBlock());
        imagesHint.Bind(TextBlock.TextProperty, new Binding("ImagesModeHint"));
        imagesHint.TextWrapping = TextWrapping.Wrap;
        BindResource(imagesHint, TextBlock.ForegroundProperty, "MutedColor");
        imagesHint.Bind(Visual.IsVisibleProperty, new Binding("IsPageImagesMode"));
        modePanel.Children.Add(imagesHint);
        settings.Children.Add(modePanel);

        // Placement
        var placementPanel = Named(nameScope, "PlacementPanel", new StackPanel { Spacing = 10 });
        // Placement, position and container size all bind to CanConfigurePlacement, so the three
        // sections are shown or hidden together.
        placementPanel.Bind(Visual.IsVisibleProperty, new Binding("CanConfigurePlacement"));
        placementPanel.Children.Add(CreateHeader("DocumentImport_Placement"));
        var placementGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        placementPanel.Children.Add(placementGrid);

        var uniformButton = CreateOptionButton(nameScope, "BtnStretchUniform", 0, "Uniform", rootObject.OnStretchModeClick);
        BindResource(uniformButton, ContentControl.ContentProperty, "DocumentImport_Fit");
        placementGrid.Children.Add(uniformButton);

        var fillButton = CreateOptionButton(nameScope, "BtnStretchFill", 1, "UniformToFill", rootObject.OnStretchModeClick);
        BindResource(fillButton, ContentControl.ContentProperty, "DocumentImport_Fill");
        placementGrid.Children.Add(fillButton);
        settings.Children.Add(placementPanel);

        // Position
        var positionPanel = Named(nameScope, "PositionPanel", new StackPanel { Spacing = 10 });
        positionPanel.Bind(Visual.IsVisibleProperty, new Binding("CanConfigurePlacement"));
        positionPanel.Children.Add(CreateHeader("Position"));
        var positionButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        positionPanel.Children.Add(positionButtons);

        var leftButton = CreateIconButton(nameScope, "BtnPositionLeft", "DocumentImport_Left",
            MaterialIconKind.FormatAlignLeft, rootObject.OnPositionClick);
        // CreateIconButton sets no Tag, so each position button gets its PdfPagePosition member
        // name here. Without it, OnPositionClick finds no string and ignores the click.
        leftButton.Tag = "Left";
        positionButtons.Children.Add(leftButton);

        var centerButton = CreateIconButton(nameScope, "BtnPositionCenter", "DocumentImport_Center",
            MaterialIconKind.FormatAlignCenter, rootObject.OnPositionClick);
        centerButton.Tag = "Center";
        positionButtons.Children.Add(centerButton);

        var rightButton = CreateIconButton(nameScope, "BtnPositionRight", "DocumentImport_Right",
            MaterialIconKind.FormatAlignRight, rootObject.OnPositionClick);
        rightButton.Tag = "Right";
        positionButtons.Children.Add(rightButton);
        settings.Children.Add(positionPanel);

        // Container size
        var containerPanel = new StackPanel { Spacing = 10 };
        containerPanel.Bind(Visual.IsVisibleProperty, new Binding("CanConfigurePlacement"));
        var containerHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        containerHeaderGrid.Children.Add(CreateHeader("DocumentImport_ContainerSize"));
        var containerValue = new TextBlock();
        Grid.SetColumn(containerValue, 1);
        // The format "{0:0}" rounds to a whole number, so 42.6 is shown as "43%". The slider below
        // snaps to steps of 1 in any case.
        containerValue.Bind(TextBlock.TextProperty, new Binding("ContainerSizePercent") { StringFormat = "{0:0}%" });
        BindResource(containerValue, TextBlock.ForegroundProperty, "MutedColor");
        containerHeaderGrid.Children.Add(containerValue);
        containerPanel.Children.Add(containerHeaderGrid);

        var containerSlider = Named(nameScope, "ContainerSizeSlider", new Slider());
        // The range starts at 1, so the container size can go down to 1% but never to 0%.
        containerSlider.Minimum = 1;
        containerSlider.Maximum = 100;
        containerSlider.Bind(RangeBase.ValueProperty, new Binding("ContainerSizePercent"));
        containerSlider.TickFrequency = 1;
        containerSlider.IsSnapToTickEnabled = true;
        BindResource(containerSlider, AutomationProperties.NameProperty, "DocumentImport_ContainerSize");
        containerPanel.Children.Add(containerSlider);
        settings.Children.Add(containerPanel);

        // Transition
        var transitionPanel = new StackPanel { Spacing = 10 };
        transitionPanel.Children.Add(CreateHeader("SceneTransitionType"));
        var transitionPicker = Named(nameScope, "ImportTransitionPicker", new ComboBox());
        // SelectedIndex ties TransitionSelection to the position of the items added below. Index 0
        // is the keep-transition entry, and slide, fade, zoom, wipe, zoom-and-slide and scale
        // follow at 1 to 6. Reordering or inserting keys shifts what every stored index means.
        transitionPicker.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("TransitionSelection"));
        transitionPicker.HorizontalAlignment = HorizontalAlignment.Stretch;
        foreach (var key in new[]
                 {
                     "DocumentImport_KeepTransition", "TransitionSlide", "TransitionFade", "TransitionZoom",
                     "TransitionWipe", "TransitionZoomAndSlide", "TransitionScale"
                 })
        {
            // Each item's content is bound to its resource key, so the list text follows resource
            // changes without rebuilding the items.
            var item = new ComboBoxItem();
            BindResource(item, ContentControl.ContentProperty, key);
            transitionPicker.Items.Add(item);
        }
        transitionPanel.Children.Add(transitionPicker);
        settings.Children.Add(transitionPanel);

        // Image settings
        var imageSettingsPanel = Named(nameScope, "ImageSettingsPanel", new StackPanel { Spacing = 16 });
        // Opacity, DPI and grouping sit in one panel bound to IsPageImagesMode. The DPI part is
        // further gated by CanConfigureDpi.
        imageSettingsPanel.Bind(Visual.IsVisibleProperty, new Binding("IsPageImagesMode"));

        var opacityPanel = new StackPanel { Spacing = 10 };
        opacityPanel.Children.Add(CreateValueHeader("Opacity", new Binding("OpacityPercent") { StringFormat = "{0}%" }));
        var opacitySlider = new Slider();
        // SliderReset is given 100 as this slider's default value, the full-opacity end of the 0
        // to 100 range.
        SliderReset.SetDefaultValue(opacitySlider, 100d);
        Named(nameScope, "OpacitySlider", opacitySlider);
        opacitySlider.Minimum = 0;
        opacitySlider.Maximum = 100;
        opacitySlider.Bind(RangeBase.ValueProperty, new Binding("OpacityPercent"));
        // Snapping in steps of 5 from a minimum of 0 limits opacity to 0, 5, 10 and so on up to
        // 100, which the header shows with the "{0}%" format.
        opacitySlider.TickFrequency = 5;
        opacitySlider.IsSnapToTickEnabled = true;
        opacityPanel.Children.Add(opacitySlider);
        imageSettingsPanel.Children.Add(opacityPanel);

        var dpiPanel = new StackPanel { Spacing = 10 };
        dpiPanel.Bind(Visual.IsVisibleProperty, new Binding("CanConfigureDpi"));
        dpiPanel.Children.Add(CreateValueHeader("DocumentImport_Dpi", new Binding("Dpi")));
        var dpiSlider = new Slider();
        // SliderReset is given 200 as the default for a slider covering 96 to 300. The header
        // shows the raw Dpi value without a unit.
        SliderReset.SetDefaultValue(dpiSlider, 200d);
        Named(nameScope, "DpiSlider", dpiSlider);
        dpiSlider.Minimum = 96;
        dpiSlider.Maximum = 300;
        dpiSlider.Bind(RangeBase.ValueProperty, new Binding("Dpi"));
        dpiSlider.TickFrequency = 10;
        dpiSlider.IsSnapToTickEnabled = true;
        dpiPanel.Children.Add(dpiSlider);
        imageSettingsPanel.Children.Add(dpiPanel);

        var synchronizationPanel = new StackPanel { Spacing = 10 };
        synchronizationPanel.Bind(Visual.IsVisibleProperty, new Binding("IsPageImagesMode"));
        synchronizationPanel.Children.Add(CreateHeader("DocumentImport_Synchronization"));
        var groupPages = Named(nameScope, "GroupPagesCheckBox", new CheckBox());
        // IsChecked binds both ways by default for a check box, so toggling writes GroupPages
        // back. The label and tooltip come from view-model properties, not from resource keys.
        groupPages.Bind(ToggleButton.IsCheckedProperty, new Binding("GroupPages"));
        groupPages.MinHeight = 44;
        groupPages.Bind(ContentControl.ContentProperty, new Binding("GroupPagesText"));
        groupPages.Bind(ToolTip.TipProperty, new Binding("GroupPagesHint"));
        synchronizationPanel.Children.Add(groupPages);
        imageSettingsPanel.Children.Add(synchronizationPanel);
        settings.Children.Add(imageSettingsPanel);

        return scrollViewer;
    }

    /// <summary>
    /// The button lives in the settings column's cell, anchored bottom-right over the scroll
    /// viewer. Its 12-pixel right margin matches the settings stack's right margin, so its edge
    /// lines up with the section content.
    /// </summary>
    private static Button BuildImportButton(DocumentImportSettingsDialog rootObject, NameScope nameScope)
    {
        var importButton = Named(nameScope, "BtnImport", new Button());
        Grid.SetColumn(importButton, 1);
        BindResource(importButton, ContentControl.ContentProperty, "ImportPresentation");
        importButton.Bind(InputElement.IsEnabledProperty, new Binding("CanImport"));
        importButton.HorizontalAlignment = HorizontalAlignment.Right;
        importButton.VerticalAlignment = VerticalAlignment.Bottom;
        importButton.Margin = new Thickness(0, 0, 12, 0);
        importButton.MinWidth = 130;
        importButton.Click += rootObject.OnImportClick;
        importButton.Classes.Add("Primary");
        importButton.Classes.Add("touch");
        return importButton;
    }

    /// <summary>
    /// Sets Name and registers the control under the same name in the shared scope. It returns the
    /// control so creating and registering fit in one expression. Names must be unique within the
    /// scope and must all be registered before InitializeComponent completes it.
    /// </summary>
    private static T Named<T>(NameScope nameScope, string name, T control) where T : Control
    {
        control.Name = name;
        nameScope.Register(name, control);
        return control;
    }

    /// <summary>
    /// Binds the property to a resource observable instead of doing a one-time lookup. Text, colors
    /// and automation names therefore follow the resource when it changes, for example after a
    /// theme or string table is swapped, without rebuilding the dialog.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string resourceKey)
    {
        control.Bind(property, control.GetResourceObservable(resourceKey));
    }

    private static TextBlock CreateHeader(string resourceKey)
    {
        var header = new TextBlock();
        header.Classes.Add("header");
        BindResource(header, TextBlock.TextProperty, resourceKey);
        return header;
    }

    /// <summary>
    /// Puts a header and a right-aligned value text in the same single cell. The value's 4-pixel
    /// bottom margin matches the header style's bottom margin, keeping the value in line with the
    /// header text.
    /// </summary>
    private static Grid CreateValueHeader(string resourceKey, Binding valueBinding)
    {
        var grid = new Grid();
        grid.Children.Add(CreateHeader(resourceKey));

        var value = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 4)
        };
        value.Bind(TextBlock.TextProperty, valueBinding);
        BindResource(value, TextBlock.ForegroundProperty, "MutedColor");
        grid.Children.Add(value);
        return grid;
    }

    private static Button CreateOptionButton(NameScope nameScope, string name, int column, string tag,
        EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button();
        // Column 0 is the grid default, so only other columns are set explicitly.
        if (column != 0)
        {
            Grid.SetColumn(button, column);
        }
        button.Classes.Add("Outline");
        button.Classes.Add("touch");
        // The option class brings the stretched layout, padding and the wrapping string template
        // from the option style. Tag, set below, carries the enum member name that TagValue
        // parses.
        button.Classes.Add("option");
        Named(nameScope, name, button);
        button.Click += onClick;
        button.Tag = tag;
        return button;
    }

    /// <summary>
    /// These buttons show only an icon, so one resource string is bound as both automation name and
    /// tooltip. It is the only text a screen reader or a hover gets for them.
    /// </summary>
    private static Button CreateIconButton(NameScope nameScope, string name, string resourceKey,
        MaterialIconKind kind, EventHandler<RoutedEventArgs> onClick)
    {
        var button = Named(nameScope, name, new Button());
        button.Classes.Add("icon");
        button.Classes.Add("touch");
        button.Click += onClick;
        BindResource(button, AutomationProperties.NameProperty, resourceKey);
        BindResource(button, ToolTip.TipProperty, resourceKey);
        button.Content = new MaterialIcon { Kind = kind };
        return button;
    }
}
