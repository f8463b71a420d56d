/*
 * Builds the setup view of the takes workspace in code: a bordered subtitle section with a status
 * line, a model picker, and create, view and attach buttons, then two clickable cards for dubbing
 * and study materials. BuildSetupView puts it all together, hooks each button's Click to a handler
 * on the owning TakesWorkspace, and registers the named controls in the given name scope. Text
 * comes from resource keys through BindResource, or from bindings. ViewModelBinding reaches
 * ViewModel.Subtitles on the nearest TakesWorkspace ancestor, while plain Bindings resolve against
 * the inherited DataContext.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Engine.Subtitles.Registry;
using Avalonia.Input;

namespace CallaVia.Studio.Controls.Takes;

public partial class TakesWorkspace : UserControl, IAsyncDisposable
{
    /// <summary>Setup view: subtitle section (model picker, create / view / attach) followed by the Dubbing and Study Materials cards.</summary>
    private static partial class SetupLayout
    {
        /// <summary>
        /// Returns a vertical stack holding the subtitle section and then the two cards. Six
        /// controls go into nameScope: the model selector and five buttons.
        /// </summary>
        public static Control BuildSetupView(TakesWorkspace owner, INameScope nameScope)
        {
            var root = new StackPanel { Spacing = 12 };

            // The "section" class lets a style selector give this border its look.
            var section = new Border();
            section.Classes.Add("section");
            var sectionContent = new StackPanel { Spacing = 12 };
            section.Child = sectionContent;

            // Section header
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            header.Children.Add(MutedIcon(MaterialIconKind.Subtitles, 22));
            var headerText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindResource(headerText, TextBlock.TextProperty, "TakesSubtitlesSection");
            header.Children.Add(headerText);
            sectionContent.Children.Add(header);

            var status = new TextBlock();
            // A plain Binding has no RelativeSource, so SubtitleStatusText and HasSubtitleStatus
            // are looked up on the DataContext, not on ViewModel.Subtitles.
            status.Bind(TextBlock.TextProperty, new Binding("SubtitleStatusText"));
            status.Classes.Add("action-description");
            status.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitleStatus"));
            sectionContent.Children.Add(status);

            // Model picker + create
            var modelPanel = new StackPanel { Spacing = 6 };
            // Disabling this panel also disables the selector and the create button inside it,
            // whatever the create button's own HasSelectedModel binding says.
            modelPanel.Bind(InputElement.IsEnabledProperty, new Binding("IsGenerateSubtitlesEnabled"));

            var modelLabel = new TextBlock();
            BindResource(modelLabel, TextBlock.TextProperty, "Subtitles_ModelLabel");
            modelPanel.Children.Add(modelLabel);

            var modelSelector = new ComboBox
            {
                Name = "TakeSubtitleModelSelector",
                MinHeight = 44,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            nameScope.Register("TakeSubtitleModelSelector", modelSelector);
            modelSelector.Bind(ItemsControl.ItemsSourceProperty, ViewModelBinding("Models"));
            var selectedModel = ViewModelBinding("SelectedModel");
            // TwoWay means a pick in the ComboBox is written back to SelectedModel, and a change
            // in the view model moves the selection.
            selectedModel.Mode = BindingMode.TwoWay;
            modelSelector.Bind(SelectingItemsControl.SelectedItemProperty, selectedModel);
            BindResource(modelSelector, AutomationProperties.NameProperty, "Subtitles_ModelLabel");
            // The template only applies to SubtitleModelEntry items. The lambda ignores both of
            // its arguments, so the built control gets its item through the DataContext the
            // presenter assigns.
            modelSelector.ItemTemplate = new FuncDataTemplate<SubtitleModelEntry>((_, _) => BuildSubtitleModelItem());
            modelPanel.Children.Add(modelSelector);

            var modelRequired = new TextBlock();
            BindResource(modelRequired, TextBlock.TextProperty, "TakesSubtitleModelRequired");
            modelRequired.Classes.Add("action-description");
            // With negate the path becomes "!ViewModel.Subtitles.HasSelectedModel". The hint
            // therefore shows only while the create button below is disabled for lack of a model.
            modelRequired.Bind(Visual.IsVisibleProperty, ViewModelBinding("HasSelectedModel", negate: true));
            modelPanel.Children.Add(modelRequired);

            // The third argument is a style class; the three buttons use "Primary", "Outline" and
            // "ghost".
            var createButton = RowAction("CreateSubtitlesButton", nameScope, "Primary");
            createButton.Bind(ContentControl.ContentProperty, new Binding("SubtitleActionText"));
            createButton.Click += owner.OnCreateSubtitlesClick;
            createButton.Bind(InputElement.IsEnabledProperty, ViewModelBinding("HasSelectedModel"));
            modelPanel.Children.Add(createButton);

            sectionContent.Children.Add(modelPanel);

            var viewButton = RowAction("ViewSubtitlesButton", nameScope, "Outline");
            BindResource(viewButton, ContentControl.ContentProperty, "TakesSubtitlesView");
            viewButton.Click += owner.OnViewSubtitlesClick;
            viewButton.Bind(InputElement.IsEnabledProperty, new Binding("CanViewSubtitles"));
            sectionContent.Children.Add(viewButton);

            var attachButton = RowAction("AttachSoftSubsButton", nameScope, "ghost");
            attachButton.Bind(ContentControl.ContentProperty, new Binding("SoftSubsActionText"));
            attachButton.Click += owner.OnAttachSoftSubsClick;
            attachButton.Bind(InputElement.IsEnabledProperty, new Binding("IsAttachSoftSubsEnabled"));
            sectionContent.Children.Add(attachButton);

            root.Children.Add(section);

            // Follow-up cards
            var dubbingButton = BuildCard("DubbingButton", nameScope, MaterialIconKind.Translate, "Dub_TakesButton", "TakesDubbingDescription");
            dubbingButton.Click += owner.OnDubbingClick;
            root.Children.Add(dubbingButton);

            var studyButton = BuildCard("StudyMaterialsButton", nameScope, MaterialIconKind.BookOpenPageVariant, "StudyMat_TakesButton", "TakesStudyDescription");
            studyButton.Click += owner.OnStudyMaterialsClick;
            root.Children.Add(studyButton);

            return root;
        }

        /// <summary>
        /// Example: ViewModelBinding("Models") binds to "ViewModel.Subtitles.Models", and negate
        /// adds Avalonia's "!" boolean negation in front. The FindAncestor source resolves only
        /// once the control sits in the visual tree under a TakesWorkspace.
        /// </summary>
        static Binding ViewModelBinding(string path, bool negate = false) =>
            new((negate ? "!" : string.Empty) + "ViewModel.Subtitles." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TakesWorkspace) },
            };

        /// <summary>
        /// GetResourceObservable delivers the resource's current value and every later change, so
        /// the text follows the resource without the view being rebuilt.
        /// </summary>
        static void BindResource(Control target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));

        static MaterialIcon MutedIcon(MaterialIconKind kind, double size)
        {
            var icon = new MaterialIcon { Kind = kind, Width = size, Height = size };
            // Every icon built here takes its foreground from the "MutedColor" resource.
            BindResource(icon, TemplatedControl.ForegroundProperty, "MutedColor");
            return icon;
        }

        static Button RowAction(string name, INameScope nameScope, string style)
        {
            var button = new Button { Name = name, HorizontalContentAlignment = HorizontalAlignment.Center };
            nameScope.Register(name, button);
            // Each row action gets the "row-action" and "touch" classes plus the caller's style
            // class.
            button.Classes.AddRange(["row-action", "touch", style]);
            return button;
        }

        /// <summary>
        /// Builds a card as an outlined button with extra "takes-card" styling. The title key also
        /// sets the automation name, so assistive tools announce the card by its title.
        /// </summary>
        static Button BuildCard(string name, INameScope nameScope, MaterialIconKind kind, string titleKey, string descriptionKey)
        {
            var button = new Button { Name = name, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            nameScope.Register(name, button);
            button.Classes.AddRange(["row-action", "touch", "Outline", "takes-card"]);
            BindResource(button, AutomationProperties.NameProperty, titleKey);

            // The Auto columns fit the icon and the chevron, and * gives the text the rest.
            // Because of the Stretch content alignment above, the grid fills the button and the
            // chevron sits at the right edge.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };

            var icon = MutedIcon(kind, 22);
            // Top alignment lines the icon up with the title line instead of centring it across
            // title and description.
            icon.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(icon);

            var text = new StackPanel { Spacing = 5 };
            // The icon stays in column 0 by default, so only the text and the chevron need their
            // columns set.
            Grid.SetColumn(text, 1);
            var title = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
            BindResource(title, TextBlock.TextProperty, titleKey);
            text.Children.Add(title);
            var description = new TextBlock();
            BindResource(description, TextBlock.TextProperty, descriptionKey);
            description.Classes.Add("action-description");
            text.Children.Add(description);
            grid.Children.Add(text);

            var chevron = MutedIcon(MaterialIconKind.ChevronRight, 16);
            Grid.SetColumn(chevron, 2);
            grid.Children.Add(chevron);

            button.Content = grid;
            return button;
        }
    }
}
