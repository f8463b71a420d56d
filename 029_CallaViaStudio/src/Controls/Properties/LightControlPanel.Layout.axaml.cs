/*
 * Builds the light-control settings panel entirely in code: shared styles, then a scrollable stack
 * of sections for errors, groups, switch-all rows, discovery, the device editor and the device
 * list, all bound by path to the DataContext. A 250 ms render-priority timer runs only while the
 * control is attached to the visual tree. The timer, attaching and DataContext changes all call
 * SyncExpressFromEngine, which hands the selected device to the view model. A tunnelling wheel
 * handler scrolls the settings ScrollViewer itself.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CallaVia.Studio.Services.LightControl;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class LightControlPanel : UserControl
{
    private readonly DispatcherTimer _ticker;

    public LightControlPanel()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        _ticker = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _ticker.Tick += (_, __) => SyncExpressFromEngine();

        AttachedToVisualTree += (_, __) =>
        {
            _ticker.Start();
            SyncExpressFromEngine();
        };
        DetachedFromVisualTree += (_, __) => _ticker.Stop();
        DataContextChanged += (_, __) => SyncExpressFromEngine();

        // With handledEventsToo set, wheel events that nested controls already marked handled
        // still reach the scroll handler.
        AddHandler(
            InputElement.PointerWheelChangedEvent,
            OnSettingsPointerWheelChanged,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Resources.Add("DeviceGroupSelectionConverter", CreateDeviceGroupSelectionConverter());

        Styles.Add(new Style(x => x.OfType<Border>().Class("section"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res("CardBackgroundColor")),
                new Setter(Border.BorderBrushProperty, Res("BorderColor")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(14)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Res("ForegroundLeadColor")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("field-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, Res("MutedColor")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4)),
            },
        });

        var settingsScroll = new ScrollViewer
        {
            Name = "SettingsScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 12, 16),
        };
        nameScope.Register("SettingsScroll", settingsScroll);

        var root = new StackPanel { Margin = new Thickness(0, 16, 0, 0), Spacing = 10 };
        settingsScroll.Content = root;

        // Error message
        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        errorText.Bind(TextBlock.TextProperty, new Binding("ConfigurationError"));
        errorText.Bind(Visual.IsVisibleProperty, new Binding("HasConfigurationError"));
        errorText.Bind(TextBlock.ForegroundProperty, Res("ErrorColor"));
        root.Children.Add(errorText);

        // Light groups
        var groupsPanel = new StackPanel { Spacing = 8 };
        root.Children.Add(new Border { Classes = { "section" }, Child = groupsPanel });

        var groupsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var groupsTitle = ResourceText("LightGroups", "section-title");
        groupsTitle.VerticalAlignment = VerticalAlignment.Center;
        groupsTitle.Margin = new Thickness(0);
        groupsHeader.Children.Add(groupsTitle);
        var newGroupButton = ActionButton("NewGroupCommand");
        Grid.SetColumn(newGroupButton, 1);
        newGroupButton.Bind(ContentControl.ContentProperty, Res("SmartDevices_NewGroup"));
        newGroupButton.MinHeight = 44;
        groupsHeader.Children.Add(newGroupButton);
        groupsPanel.Children.Add(groupsHeader);

        var groupList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<LightDeviceGroup>((_, _) => BuildGroupItem()),
        };
        groupList.Bind(ItemsControl.ItemsSourceProperty, new Binding("DeviceGroups"));
        groupsPanel.Children.Add(groupList);

        var groupEditor = new StackPanel { Spacing = 8 };
        groupEditor.Bind(Visual.IsVisibleProperty, new Binding("IsEditingGroup"));
        var groupNameBox = new TextBox { MaxLength = 128, MinHeight = 44 };
        groupNameBox.Bind(TextBox.TextProperty, new Binding("GroupName"));
        groupNameBox.Bind(TextBox.PlaceholderTextProperty, Res("SmartDevices_GroupName"));
        groupEditor.Children.Add(groupNameBox);
        var groupEditorButtons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        var saveGroupButton = ActionButton("SaveGroupCommand");
        saveGroupButton.Bind(ContentControl.ContentProperty, Res("Save"));
        saveGroupButton.MinHeight = 44;
        groupEditorButtons.Children.Add(saveGroupButton);
        var cancelGroupButton = ActionButton("CancelGroupCommand");
        Grid.SetColumn(cancelGroupButton, 2);
        cancelGroupButton.Bind(ContentControl.ContentProperty, Res("Cancel"));
        cancelGroupButton.MinHeight = 44;
        groupEditorButtons.Children.Add(cancelGroupButton);
        groupEditor.Children.Add(groupEditorButtons);
        groupsPanel.Children.Add(groupEditor);

        // Switch all / group rows
        var switchPanel = new StackPanel { Spacing = 10 };
        var switchSection = new Border { Classes = { "section" }, Child = switchPanel };
        switchSection.Bind(Visual.IsVisibleProperty, new Binding("Devices.Count"));
        root.Children.Add(switchSection);

        var switchButtons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        var turnOnAllButton = WideTextButton("TurnOnAllCommand", "TurnOnAll");
        Grid.SetColumn(turnOnAllButton, 0);
        switchButtons.Children.Add(turnOnAllButton);
        var turnOffAllButton = WideTextButton("TurnOffAllCommand", "TurnOffAll");
        Grid.SetColumn(turnOffAllButton, 2);
        switchButtons.Children.Add(turnOffAllButton);
        switchPanel.Children.Add(switchButtons);

        var groupRowsLabel = ResourceText("LightGroups", "field-label");
        groupRowsLabel.Margin = new Thickness(0, 4, 0, 0);
        switchPanel.Children.Add(groupRowsLabel);

        var groupRows = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildGroupRowsPanel()),
            ItemTemplate = new FuncDataTemplate<LightControlViewModel.LightGroupRow>((_, _) => BuildGroupRowItem()),
        };
        groupRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("GroupRows"));
        switchPanel.Children.Add(groupRows);

        // Discovery
        var discoveryPanel = new StackPanel { Spacing = 8 };
        var discoverySection = new Border { Name = "DiscoverySection", Classes = { "section" }, Child = discoveryPanel };
        nameScope.Register("DiscoverySection", discoverySection);
        root.Children.Add(discoverySection);

        var discoveryTitle = ResourceText("SmartDevices_DiscoveryTitle", "section-title");
        discoveryTitle.Margin = new Thickness(0);
        discoveryPanel.Children.Add(discoveryTitle);

        var discoveryHint = ResourceText("SmartDevices_DiscoveryHint");
        discoveryHint.TextWrapping = TextWrapping.Wrap;
        discoveryHint.Bind(TextBlock.ForegroundProperty, Res("MutedColor"));
        discoveryHint.FontSize = 11;
        discoveryPanel.Children.Add(discoveryHint);

        var discoveryButtons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        var searchButton = ActionButton("Discovery.SearchCommand");
        searchButton.Bind(ContentControl.ContentProperty, Res("SmartDevices_DiscoverySearch"));
        searchButton.MinHeight = 44;
        searchButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        discoveryButtons.Children.Add(searchButton);
        var cancelSearchButton = ActionButton("Discovery.CancelCommand");
        Grid.SetColumn(cancelSearchButton, 2);
        cancelSearchButton.Bind(ContentControl.ContentProperty, Res("Cancel"));
        cancelSearchButton.MinHeight = 44;
        cancelSearchButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        discoveryButtons.Children.Add(cancelSearchButton);
        discoveryPanel.Children.Add(discoveryButtons);

        var searchProgress = new ProgressBar { IsIndeterminate = true, MinHeight = 4 };
        searchProgress.Bind(Visual.IsVisibleProperty, new Binding("Discovery.IsSearching"));
        discoveryPanel.Children.Add(searchProgress);

        var discoveryStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        discoveryStatus.Bind(TextBlock.TextProperty, new Binding("Discovery.StatusText"));
        discoveryStatus.Bind(Visual.IsVisibleProperty, new Binding("Discovery.HasStatus"));
        discoveryPanel.Children.Add(discoveryStatus);

        var candidates = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ShellyDiscoveryCandidate>((_, _) => BuildDiscoveredDeviceRow()),
        };
        candidates.Bind(ItemsControl.ItemsSourceProperty, new Binding("Discovery.Candidates"));
        discoveryPanel.Children.Add(candidates);

        // Devices
        var devicesPanel = new StackPanel { Spacing = 10 };
        root.Children.Add(new Border { Classes = { "section" }, Child = devicesPanel });

        devicesPanel.Children.Add(ResourceText("AddLightDevice", "section-title"));

        var addDeviceButton = WideTextButton("ShowAddDeviceFormCommand", "AddLightDevice");
        addDeviceButton.Bind(Visual.IsVisibleProperty, new Binding("!IsAddingDevice"));
        devicesPanel.Children.Add(addDeviceButton);

        var editorPanel = new StackPanel { Spacing = 8 };
        var editor = new Border
        {
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            Child = editorPanel,
        };
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsAddingDevice"));
        editor.Bind(InputElement.IsEnabledProperty, new Binding("!IsDeviceEditorBusy"));
        editor.Bind(Border.BackgroundProperty, Res("GhostColor"));
        editor.Bind(Border.CornerRadiusProperty, Res("SmCornerRadius"));
        editor.Bind(Border.BorderBrushProperty, Res("BorderColor"));
        devicesPanel.Children.Add(editor);

        var addTitle = ResourceText("AddNewDevice");
        addTitle.FontWeight = FontWeight.Medium;
        addTitle.FontSize = 12;
        addTitle.Bind(Visual.IsVisibleProperty, new Binding("!IsEditingDevice"));
        editorPanel.Children.Add(addTitle);

        var editTitle = ResourceText("SmartDevices_EditDevice");
        editTitle.FontWeight = FontWeight.Medium;
        editTitle.FontSize = 12;
        editTitle.Bind(Visual.IsVisibleProperty, new Binding("IsEditingDevice"));
        editorPanel.Children.Add(editTitle);

        var deviceNameBox = new TextBox { AcceptsReturn = false, MaxLength = 128, MinHeight = 44 };
        deviceNameBox.Bind(TextBox.TextProperty, new Binding("NewDeviceName"));
        deviceNameBox.Bind(TextBox.PlaceholderTextProperty, Res("DeviceNamePlaceholder"));
        editorPanel.Children.Add(Labeled("DeviceName", deviceNameBox));

        var deviceAddressBox = new TextBox { AcceptsReturn = false, MaxLength = 512, MinHeight = 44 };
        deviceAddressBox.Bind(TextBox.TextProperty, new Binding("NewDeviceIpAddress"));
        deviceAddressBox.Bind(TextBox.PlaceholderTextProperty, Res("IpAddressPlaceholder"));
        editorPanel.Children.Add(Labeled("DeviceIpAddress", deviceAddressBox));

        var groupCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<LightControlViewModel.DeviceGroupItem>((_, _) => BuildItemDisplayNameText()),
        };
        groupCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableDeviceGroups"));
        groupCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("NewDeviceGroup"));
        editorPanel.Children.Add(Labeled("LightGroups", groupCombo));

        var iconCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 44,
            ItemTemplate = new FuncDataTemplate<LightControlViewModel.DeviceIconItem>((_, _) => BuildItemDisplayNameText()),
        };
        iconCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableDeviceIcons"));
        iconCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("NewDeviceIcon"));
        editorPanel.Children.Add(Labeled("SmartDevices_Icon", iconCombo));

        var authCheck = new CheckBox { MinHeight = 44 };
        authCheck.Bind(ContentControl.ContentProperty, Res("SmartDevices_Authentication"));
        authCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("NewDeviceRequiresAuthentication"));
        editorPanel.Children.Add(authCheck);

        var authPanel = new StackPanel { Spacing = 8 };
        authPanel.Bind(Visual.IsVisibleProperty, new Binding("NewDeviceRequiresAuthentication"));

        var userNameBox = new TextBox { MaxLength = 256, MinHeight = 44 };
        userNameBox.Bind(TextBox.TextProperty, new Binding("NewDeviceUserName"));
        userNameBox.Bind(AutomationProperties.NameProperty, Res("SmartDevices_UserName"));
        authPanel.Children.Add(Labeled("SmartDevices_UserName", userNameBox));

        var passwordBox = new TextBox { PasswordChar = '●', MaxLength = 4096, MinHeight = 44 };
        passwordBox.Bind(TextBox.TextProperty, new Binding("NewDevicePassword"));
        passwordBox.Bind(AutomationProperties.NameProperty, Res("SmartDevices_Password"));
        authPanel.Children.Add(Labeled("SmartDevices_Password", passwordBox));

        var passwordHint = ResourceText("SmartDevices_PasswordHint");
        passwordHint.FontSize = 11;
        passwordHint.TextWrapping = TextWrapping.Wrap;
        passwordHint.Bind(TextBlock.ForegroundProperty, Res("MutedColor"));
        authPanel.Children.Add(passwordHint);
        editorPanel.Children.Add(authPanel);

        var editorButtons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        var saveDeviceButton = ActionButton("AddDeviceCommand");
        Grid.SetColumn(saveDeviceButton, 0);
        saveDeviceButton.Bind(ContentControl.ContentProperty, Res("Save"));
        saveDeviceButton.MinHeight = 44;
        saveDeviceButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        saveDeviceButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        editorButtons.Children.Add(saveDeviceButton);
        var cancelDeviceButton = ActionButton("CancelAddDeviceCommand");
        Grid.SetColumn(cancelDeviceButton, 2);
        cancelDeviceButton.Bind(ContentControl.ContentProperty, Res("Cancel"));
        cancelDeviceButton.MinHeight = 44;
        cancelDeviceButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        cancelDeviceButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        editorButtons.Children.Add(cancelDeviceButton);
        editorPanel.Children.Add(editorButtons);

        var deviceList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<LightDevice>((_, _) => BuildLightCard()),
        };
        deviceList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Devices"));
        devicesPanel.Children.Add(deviceList);

        var noDevicesText = ResourceText("NoDevices");
        noDevicesText.Bind(Visual.IsVisibleProperty, new Binding("!Devices.Count"));
        noDevicesText.FontSize = 11;
        noDevicesText.Bind(TextBlock.ForegroundProperty, Res("MutedColor"));
        noDevicesText.TextAlignment = TextAlignment.Center;
        noDevicesText.TextWrapping = TextWrapping.Wrap;
        noDevicesText.Margin = new Thickness(0, 8, 0, 8);
        devicesPanel.Children.Add(noDevicesText);

        Content = settingsScroll;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Dynamic resource bindings let texts and brushes follow later changes to resources.
    /// </summary>
    private static BindingBase Res(string key) => new DynamicResourceExtension(key);

    private static TextBlock ResourceText(string key, string? styleClass = null)
    {
        var text = new TextBlock();
        if (styleClass != null)
            text.Classes.Add(styleClass);
        text.Bind(TextBlock.TextProperty, Res(key));
        return text;
    }

    private static StackPanel Labeled(string labelKey, Control field)
    {
        var panel = new StackPanel();
        panel.Children.Add(ResourceText(labelKey, "field-label"));
        panel.Children.Add(field);
        return panel;
    }

    private static Button ActionButton(string commandPath)
    {
        // ClickMode.Press runs the bound command on pointer press instead of on release.
        var button = new Button { ClickMode = ClickMode.Press };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    private static Button WideTextButton(string commandPath, string textKey)
    {
        var button = ActionButton(commandPath);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.Padding = new Thickness(12, 6, 12, 6);
        var text = ResourceText(textKey);
        text.TextWrapping = TextWrapping.Wrap;
        text.TextAlignment = TextAlignment.Center;
        button.Content = text;
        return button;
    }

    private void SyncExpressFromEngine()
    {
        // Does nothing unless there is a LightControlViewModel with a selected LightDevice.
        if (DataContext is not LightControlViewModel vm)
            return;
        if (vm.SelectedDevice is not LightDevice device)
            return;

        vm.SyncExpressFromEngine_Selected(device);
    }

    private void OnSettingsPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Looks the viewer up by the name InitializeComponent registers, and returns early if it
        // is missing.
        var sv = this.FindControl<ScrollViewer>("SettingsScroll");
        if (sv == null)
            return;

        e.Handled = true;
        // A wheel step of Delta.Y = 1 subtracts 64 from the vertical offset, scrolling the content
        // up.
        var dy = e.Delta.Y * 64;
        sv.Offset = new Avalonia.Vector(sv.Offset.X, sv.Offset.Y - dy);
    }
}
