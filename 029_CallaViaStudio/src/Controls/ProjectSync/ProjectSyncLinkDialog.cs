/*
 * Builds the link dialog in code from a request: a warning line, an optional publish section with
 * a title box and one button per home, and an optional list of existing projects shown as large
 * buttons. Each button stores its home or project in Tag, and the click handlers read that Tag to
 * close the window with a publish or link-existing selection. The cancel button, Escape and
 * external cancellation all close with null, which ShowDialog hands back to the caller. Styles
 * added in the constructor map the class names used on the controls to theme resources.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.ViewModels.ProjectSync;

namespace CallaVia.Studio.Controls.ProjectSync;

internal sealed partial class ProjectSyncLinkDialog : Window
{
    /// <summary>
    /// Hidden until a publish click finds the trimmed title empty or longer than 200 characters.
    /// </summary>
    private readonly TextBlock _validationText;
    private readonly TextBox _titleTextBox;
    /// <summary>
    /// Focused when the window opens: the title box if publishing is offered, otherwise the first
    /// project button. Stays null if there is neither, for example OpenExisting with no projects.
    /// </summary>
    private Control? _initialFocus;

    /// <summary>
    /// Publishing (a title and one button per home) is offered unless the request only opens an
    /// existing project; existing projects are listed unless it only publishes a new one.
    /// </summary>
    internal ProjectSyncLinkDialog(ProjectSyncLinkDialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Any purpose other than OpenExisting and PublishNew shows both sections.
        var openExisting = request.Purpose == ProjectSyncLinkDialogPurpose.OpenExisting;
        Title = Localize(openExisting ? "ProjectSync_Open_Title" : "ProjectSync_Link_Title");
        Width = 640;
        // The width is fixed, and the height follows the content up to 800; past that, the
        // ScrollViewer scrolls.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 800;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ConfigureStyles();

        // MaxLength matches the 200-character upper bound that OnPublishClick checks after
        // trimming.
        _titleTextBox = new TextBox { Name = "ProjectTitleTextBox", Text = request.DefaultTitle, MaxLength = 200 };
        _validationText = new TextBlock
        {
            Text = Localize("ProjectSync_Link_TitleRequired"),
            Classes = { "cloud-error" },
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        var content = new StackPanel { Spacing = 16, Margin = new Thickness(24) };
        content.Children.Add(CreateWarning(request));
        if (!openExisting)
        {
            var publish = new StackPanel { Spacing = 8 };
            publish.Children.Add(CreateSectionTitle("ProjectSync_Link_PublishTitle"));
            publish.Children.Add(CreateDescription("ProjectSync_Link_PublishDescription"));
            publish.Children.Add(_titleTextBox);
            publish.Children.Add(_validationText);
            foreach (var home in request.Homes)
                publish.Children.Add(CreatePublishButton(home));
            content.Children.Add(CreateSection(publish));
            _initialFocus = _titleTextBox;
        }
        if (request.Purpose != ProjectSyncLinkDialogPurpose.PublishNew)
        {
            var existing = new StackPanel { Spacing = 8 };
            existing.Children.Add(CreateSectionTitle(openExisting ? "ProjectSync_Open_ExistingTitle" : "ProjectSync_Link_ExistingTitle"));
            // An empty list still gets a section, with a message in place of buttons.
            if (request.Projects.Count == 0)
                existing.Children.Add(CreateDescription("ProjectSync_Link_NoProjects"));
            foreach (var project in request.Projects)
            {
                // Uses the home option whose Home matches the project, else the first one; Homes
                // must hold at least one entry whenever projects are listed.
                var homeOption = request.Homes.FirstOrDefault(home => home.Home == project.Home) ?? request.Homes[0];
                var button = CreateProjectButton(project, homeOption, openExisting);
                // The ??= keeps the title box as the focus target when the publish section exists.
                _initialFocus ??= button;
                existing.Children.Add(button);
            }
            content.Children.Add(CreateSection(existing));
        }
        var cancel = new Button
        {
            Name = "CancelButton",
            Content = Localize("Cancel"),
            MinHeight = 44,
            MinWidth = 96,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        cancel.Click += OnCancelClick;
        content.Children.Add(cancel);
        Content = new ScrollViewer { Content = content };
        // Focus is set on Opened, once the controls are attached to the window.
        Opened += OnOpened;
        KeyDown += OnDialogKeyDown;
    }

    /// <summary>
    /// A null result tells the service's caller that nothing was chosen.
    /// </summary>
    internal void Cancel() => Close(null);

    private Button CreatePublishButton(ProjectSyncHomeOption option)
    {
        var home = option.Home;
        var textKey = home.IsPersonal
            ? "ProjectSync_Link_PublishPersonal"
            : "ProjectSync_Link_PublishOrganization";
        // Organization buttons read "<localized text>: <OrganizationName>", and the personal
        // button uses only the localized text.
        var label = home.IsPersonal
            ? Localize(textKey)
            : $"{Localize(textKey)}: {option.OrganizationName}";
        var button = new Button
        {
            Name = home.IsPersonal
                ? "PublishPersonalButton"
                : $"PublishOrganizationButton_{AutomationToken(home.OwnerId)}",
            Content = label,
            Tag = home,
            MinHeight = 44,
            MinWidth = 44,
            ClickMode = ClickMode.Press,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(button, label);
        AutomationProperties.SetAutomationId(
            button,
            home.IsPersonal
                ? "ProjectSync.Link.Publish.Personal"
                : $"ProjectSync.Link.Publish.Organization.{AutomationToken(home.OwnerId)}");
        button.Click += OnPublishClick;
        return button;
    }

    private Button CreateProjectButton(
        ProjectSyncLinkProjectOption project,
        ProjectSyncHomeOption homeOption,
        bool openExisting)
    {
        // An empty HomeLabel is shown as the localized personal-home label.
        var homeLabel = project.HomeLabel.Length > 0
            ? project.HomeLabel
            : Localize("ProjectSync_Link_HomePersonal");
        // Used for the tooltip and accessible name, so screen readers hear the title together with
        // its home.
        var recognizableLabel = string.Format(
            Localize("ProjectSync_Link_ExistingProjectFormat"),
            project.Title,
            homeLabel);
        var title = new TextBlock
        {
            Text = project.Title,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2
        };
        // The tooltip gives the full title when two lines are not enough and it is trimmed with an
        // ellipsis.
        ToolTip.SetTip(title, project.Title);

        var details = new StackPanel { Spacing = 8 };
        details.Children.Add(title);
        details.Children.Add(new TextBlock
        {
            Text = string.Format(
                CultureInfo.CurrentCulture,
                Localize("ProjectSync_Link_ProjectMetadataFormat"),
                homeLabel,
                project.UpdatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                project.RoleLabel),
            Classes = { "cloud-caption" },
            TextWrapping = TextWrapping.Wrap
        });

        var action = new TextBlock
        {
            Text = Localize(openExisting
                ? "ProjectSync_Open_ProjectAction"
                : "ProjectSync_Link_ProjectAction"),
            FontSize = 14,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        content.Children.Add(details);
        content.Children.Add(action);
        // The action text sits in the Auto column, and the details take the remaining width.
        Grid.SetColumn(action, 1);

        var button = new Button
        {
            Name = $"ExistingProject_{project.ProjectId:N}",
            Content = content,
            Tag = project,
            MinHeight = 84,
            MinWidth = 44,
            Padding = new Thickness(16),
            ClickMode = ClickMode.Press,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        ToolTip.SetTip(button, recognizableLabel);
        AutomationProperties.SetName(button, recognizableLabel);
        AutomationProperties.SetAutomationId(
            button,
            $"ProjectSync.Link.Project.{project.ProjectId:N}");
        button.Click += OnProjectClick;
        return button;
    }

    private static TextBlock CreateWarning(ProjectSyncLinkDialogRequest request)
    {
        // Matching problems each add a sentence, and the sentences are joined with single spaces
        // into one line.
        var warnings = new List<string>();
        if (request.OrganizationIdentityInvalid)
            warnings.Add(Localize("ProjectSync_Link_OrganizationUnavailable"));
        if (request.Problems.Contains("studio_sign_in_required"))
            warnings.Add(Localize("ProjectSync_Link_StudioSignInRequired"));
        if (request.Problems.Contains("primary_cloud_unavailable"))
            warnings.Add(Localize("ProjectSync_Problem_primary_cloud_unavailable"));
        // Any problem code other than the two handled above adds the library warning and recovery
        // text once, however many such codes appear.
        if (request.Problems.Any(problem =>
            problem != "studio_sign_in_required" &&
            problem != "primary_cloud_unavailable"))
        {
            warnings.Add(Localize("ProjectSync_Link_LibraryWarning"));
            warnings.Add(Localize("ProjectSync_Link_LibraryRecovery"));
        }
        return new TextBlock
        {
            Name = "LibraryWarningText",
            Text = warnings.Count == 0 ? string.Empty : string.Join(" ", warnings),
            Classes = { "cloud-error" },
            TextWrapping = TextWrapping.Wrap,
            IsVisible = warnings.Count > 0
        };
    }

    private static TextBlock CreateSectionTitle(string resourceKey) => new()
    {
        Text = Localize(resourceKey),
        FontWeight = FontWeight.SemiBold,
        FontSize = 16,
        TextWrapping = TextWrapping.Wrap
    };

    private static TextBlock CreateDescription(string resourceKey) => new()
    {
        Text = Localize(resourceKey),
        Classes = { "cloud-description" },
        TextWrapping = TextWrapping.Wrap
    };

    private static Border CreateSection(Control content) => new()
    {
        Classes = { "cloud-section" },
        Padding = new Thickness(16),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Child = content
    };

    private static string AutomationToken(string ownerId)
    {
        // Every non-ASCII-alphanumeric character becomes an underscore: "org-42.x" gives
        // "org_42_x". A null id gives an empty token.
        return new string((ownerId ?? string.Empty)
            .Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_')
            .ToArray());
    }

    private void ConfigureStyles()
    {
        // DynamicResourceExtension looks up the brush at runtime, so a theme change recolors the
        // open dialog.
        Styles.Add(new Style(selector => selector.OfType<Window>())
        {
            Setters =
            {
                new Setter(
                        BackgroundProperty,
                        new DynamicResourceExtension("WindowBackgroundColor")),
                new Setter(
                        ForegroundProperty,
                        new DynamicResourceExtension("ForegroundColor"))
            }
        });
        Styles.Add(new Style(selector => selector.OfType<TextBlock>()
                .Class("cloud-description"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.LineHeightProperty, 21d),
                new Setter(
                    TextBlock.ForegroundProperty,
                    new DynamicResourceExtension("MutedColor"))
            }
        });
        Styles.Add(new Style(selector => selector.OfType<TextBlock>()
                .Class("cloud-caption"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(
                    TextBlock.ForegroundProperty,
                    new DynamicResourceExtension("MutedColor"))
            }
        });
        Styles.Add(new Style(selector => selector.OfType<TextBlock>()
                .Class("cloud-error"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(
                    TextBlock.ForegroundProperty,
                    new DynamicResourceExtension("ErrorColor"))
            }
        });
        Styles.Add(new Style(selector => selector.OfType<Border>().Class("cloud-section"))
        {
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    new DynamicResourceExtension("CardBackgroundColor")),
                new Setter(
                    Border.BorderBrushProperty,
                    new DynamicResourceExtension("BorderColor"))
            }
        });
        Styles.Add(new Style(selector => selector.OfType<Border>().Class("cloud-footer"))
        {
            Setters =
            {
                new Setter(
                    Border.BorderBrushProperty,
                    new DynamicResourceExtension("BorderColor"))
            }
        });
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        _initialFocus?.Focus(NavigationMethod.Tab);
    }

    private void OnDialogKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        // Marking the event handled stops Escape from being handled again further up.
        e.Handled = true;
        Cancel();
    }

    private void OnPublishClick(object? sender, RoutedEventArgs e)
    {
        // Only publish buttons carry a home in Tag; anything else is ignored.
        if (sender is not Button {
            Tag: ProjectSyncCloudHome home
        })
            return;

        // Surrounding whitespace is dropped, so "  Plan  " is saved as "Plan", and a title of only
        // spaces counts as empty.
        var rootName = _titleTextBox.Text?.Trim() ?? string.Empty;
        if (rootName.Length is < 1 or > 200)
        {
            _validationText.IsVisible = true;
            // The failed click leaves the dialog open and sends the user back to the title.
            _titleTextBox.Focus(NavigationMethod.Unspecified);
            return;
        }

        _validationText.IsVisible = false;
        // Only a valid title closes the window, returning the chosen home and the trimmed title.
        Close(new ProjectSyncPublishSelection(home, rootName));
    }

    private void OnProjectClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button {
            Tag: ProjectSyncLinkProjectOption project
        })
            return;

        // The selection takes the project's own home, id and title from Tag, not the fallback home
        // option chosen when the list was built.
        Close(new ProjectSyncLinkExistingSelection(
            project.Home,
            project.ProjectId,
            project.Title));
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Cancel();

    /// <summary>
    /// Each text is fetched once, when its control is built.
    /// </summary>
    private static string Localize(string resourceKey) =>
        Localization.LocalizationManager.Instance.Get(resourceKey);
}
