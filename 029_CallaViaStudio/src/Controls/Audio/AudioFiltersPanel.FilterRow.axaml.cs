/*
 * Builds, in code, the row control that the audio filters panel shows for each filter, along with
 * the parameter editor for each filter type. RowServices carries the panel as the root object, and
 * every builder reads the panel back from it to reach handlers and resources. The row is a
 * bordered header with switch, name, reorder, settings and remove controls, above a host that
 * picks a per-type editor. Bindings without a source resolve against the row's data context, and
 * the enable, name and parameter bindings read that context as a filter.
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
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Audio.Filters;

namespace CallaVia.Studio.Controls.Audio;

public partial class AudioFiltersPanel : UserControl
{
    /// <summary>
    /// Hands out a new converter instance on each call and does not read the service provider.
    /// </summary>
    private object BuildDenoiseBackendDisplay(IServiceProvider? _) => new CallaVia.Studio.Converters.DenoiseBackendDisplayConverter();

    private object BuildSidechainSelection(IServiceProvider? _) => new CallaVia.Studio.Converters.SidechainSelectionConverter();

    /// <summary>
    /// The row is built from the panel alone, so filter and scope are not passed on; the row
    /// reaches its filter only through data-context bindings.
    /// </summary>
    private Control BuildFilterRow(IAudioFilter filter, INameScope scope) => (Control)FilterRowBuilders.BuildRow(new RowServices(this));

    /// <summary>Hands the row builders this panel as their root object.</summary>
    private sealed class RowServices(AudioFiltersPanel panel) : IServiceProvider, IRootObjectProvider
    {
        /// <summary>
        /// Both root properties return the same panel, so either one resolves to the panel.
        /// </summary>
        public object RootObject => panel;
        public object IntermediateRootObject => panel;
        /// <summary>
        /// Answers only requests for IRootObjectProvider; any other service type gets null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    private partial class FilterRowBuilders
    {
        /// <summary>
        /// Throws if the provider has no root object or the root is not this panel type, so callers
        /// must pass a RowServices.
        /// </summary>
        private static AudioFiltersPanel Panel(IServiceProvider serviceProvider) =>
            (AudioFiltersPanel)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

        // One parameter editor per filter type.
        private static object BuildGainParams(IServiceProvider serviceProvider) => BuildGainRow();
        private static object BuildNoiseGateParams(IServiceProvider serviceProvider) => BuildNoiseGateSettings();
        private static object BuildCompressorParams(IServiceProvider serviceProvider) => Panel(serviceProvider).BuildCompressorEditor();
        private static object BuildEqParams(IServiceProvider serviceProvider) => BuildEqBands();

        /// <summary>Denoise: backend choice, intensity, and the backend's state with a retry.</summary>
        private static object BuildDenoiseParams(IServiceProvider serviceProvider)
        {
            // The panel is read once here so that the item template and both event hookups below
            // share it.
            var panel = Panel(serviceProvider);
            var editor = new StackPanel { Spacing = 4 };
            var backend = new ComboBox
            {
                ItemsSource = DenoiseFilter.BackendKinds,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = new FuncDataTemplate<CallaVia.Studio.Audio.Denoise.DenoiseBackendKind>((_, _) =>
                {
                    var text = new TextBlock();
                    // The binding has no path, so it binds to the item itself, a
                    // DenoiseBackendKind, through the panel's resource converter. If the resource
                    // is missing or is not a converter, the as-cast yields null and the binding
                    // runs with no converter.
                    text.Bind(TextBlock.TextProperty, new Binding { Converter = panel.FindResource("DenoiseBackendDisplay") as Avalonia.Data.Converters.IValueConverter });
                    return text;
                }),
            };
            // The two-way binding lets a pick in the list write the backend back to the filter,
            // while a change on the filter updates the selection.
            backend.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(DenoiseFilter.BackendKind)) { Mode = BindingMode.TwoWay });
            backend.DropDownOpened += panel.OnDenoiseDropdownOpened;
            editor.Children.Add(backend);
            // Intensity is held to the 0 to 1 range by the slider, so a bound value outside it is
            // clamped on display.
            var intensity = new Slider { Minimum = 0, Maximum = 1 };
            intensity.Bind(RangeBase.ValueProperty, new Binding(nameof(DenoiseFilter.Intensity)) { Mode = BindingMode.TwoWay });
            editor.Children.Add(intensity);
            var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            // With FallbackValue null, a missing FailureReason leaves the text empty instead of
            // showing a binding error.
            status.Bind(TextBlock.TextProperty, new Binding(nameof(DenoiseFilter.FailureReason)) { FallbackValue = null });
            // Status and retry share the IsUnavailable binding, so they appear together and only
            // while the backend is unavailable.
            status.Bind(Visual.IsVisibleProperty, new Binding(nameof(DenoiseFilter.IsUnavailable)));
            editor.Children.Add(status);
            var retry = new Button();
            BindResource(retry, ContentControl.ContentProperty, "AudioFilters_Denoise_Retry");
            retry.Bind(Visual.IsVisibleProperty, new Binding(nameof(DenoiseFilter.IsUnavailable)));
            retry.Click += panel.OnRetryDenoiseClick;
            editor.Children.Add(retry);
            return editor;
        }
    }

	private partial class FilterRowBuilders
	{
		public static object BuildRow(IServiceProvider serviceProvider)
		{
			var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
			var panel = (AudioFiltersPanel)rootProvider.RootObject;

			// Each row gets its own name scope, so every row can register a "ParamsToggle" without
			// the names clashing across rows.
			var nameScope = new NameScope();
			var border = new Border
			{
				Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
				Padding = new Thickness(6.0, 4.0, 6.0, 4.0),
				CornerRadius = new CornerRadius(3.0),
				BorderThickness = new Thickness(1.0),
			};
			NameScope.SetNameScope(border, nameScope);
			BindResource(border, Border.BackgroundProperty, "GhostColor");
			BindResource(border, Border.BorderBrushProperty, "BorderColor60");
			border.Classes.Add("filter-row");
			// The "!" path negates Enabled, so the row carries the bypassed class exactly when its
			// filter is disabled.
			border.BindClass("bypassed", new Binding("!Enabled"), null);

			var stackPanel = new StackPanel { Spacing = 4.0 };
			border.Child = stackPanel;

			// The star column gives the name all the width left after the four auto-sized
			// controls.
			var header = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
				ColumnSpacing = 0.0,
				VerticalAlignment = VerticalAlignment.Center,
			};
			stackPanel.Children.Add(header);

			// Press mode fires on pointer down, not on release, which is also true of every other
			// header button.
			var enableToggle = new ToggleButton
			{
				ClickMode = ClickMode.Press,
				Content = new MaterialIcon { Kind = MaterialIconKind.Power },
			};
			Grid.SetColumn(enableToggle, 0);
			enableToggle.Classes.AddRange(new[] { "icon", "touch", "muted", "filter-enable" });
			// Two-way, so flipping the switch writes Enabled back to the filter and an external
			// change updates the switch.
			enableToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.TwoWay });
			BindResource(enableToggle, ToolTip.TipProperty, "AudioFilters_Enable");
			BindResource(enableToggle, AutomationProperties.NameProperty, "AudioFilters_Enable");
			header.Children.Add(enableToggle);

			var nameText = new TextBlock
			{
				FontSize = 12.0,
				FontWeight = FontWeight.SemiBold,
				Margin = new Thickness(8.0, 0.0, 8.0, 0.0),
				TextTrimming = TextTrimming.CharacterEllipsis,
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(nameText, 1);
			nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
			// The name is trimmed with an ellipsis when too long, so the tooltip is where the full
			// name can be read.
			nameText.Bind(ToolTip.TipProperty, new Binding("DisplayName"));
			header.Children.Add(nameText);

			var reorderPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 0.0,
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(reorderPanel, 2);
			reorderPanel.Children.Add(CreateFilterButton(MaterialIconKind.ArrowUp, "AudioFilters_MoveUp", panel.OnMoveFilterUpClick, "icon", "touch", "muted", "filter-reorder"));
			reorderPanel.Children.Add(CreateFilterButton(MaterialIconKind.ArrowDown, "AudioFilters_MoveDown", panel.OnMoveFilterDownClick, "icon", "touch", "muted", "filter-reorder"));
			header.Children.Add(reorderPanel);

			var paramsToggle = new ToggleButton
			{
				Name = "ParamsToggle",
				ClickMode = ClickMode.Press,
				Content = new MaterialIcon { Kind = MaterialIconKind.Cog, Width = 18.0, Height = 18.0 },
			};
			Grid.SetColumn(paramsToggle, 3);
			// Registering by hand puts the toggle into the row's own scope, which is what lets a
			// name lookup find it inside this row.
			nameScope.Register("ParamsToggle", paramsToggle);
			paramsToggle.Classes.AddRange(new[] { "icon", "touch", "muted", "filter-expand" });
			BindResource(paramsToggle, ToolTip.TipProperty, "Settings");
			BindResource(paramsToggle, AutomationProperties.NameProperty, "Settings");
			header.Children.Add(paramsToggle);

			var removeButton = CreateFilterButton(MaterialIconKind.Close, "AudioFilters_Remove", panel.OnRemoveFilterClick, "icon", "touch", "muted", "danger", "filter-remove");
			Grid.SetColumn(removeButton, 4);
			header.Children.Add(removeButton);

			var paramsHost = new ContentControl { Margin = new Thickness(0.0, 2.0, 0.0, 0.0) };
			// An empty binding makes the host's content the data context itself, so the data
			// templates below choose an editor by the runtime type of the filter.
			paramsHost.Bind(ContentControl.ContentProperty, new Binding());
			// The editor shows only while the settings toggle is checked; it binds to the toggle
			// directly, not to the data context.
			paramsHost.Bind(Visual.IsVisibleProperty, new Binding(nameof(ToggleButton.IsChecked)) { Source = paramsToggle });
			paramsHost.DataTemplates.Add(new FuncDataTemplate<GainFilter>((_, _) => (Control)BuildGainParams(serviceProvider)));
			paramsHost.DataTemplates.Add(new FuncDataTemplate<NoiseGateFilter>((_, _) => (Control)BuildNoiseGateParams(serviceProvider)));
			paramsHost.DataTemplates.Add(new FuncDataTemplate<CompressorFilter>((_, _) => (Control)BuildCompressorParams(serviceProvider)));
			paramsHost.DataTemplates.Add(new FuncDataTemplate<ThreeBandEqFilter>((_, _) => (Control)BuildEqParams(serviceProvider)));
			paramsHost.DataTemplates.Add(new FuncDataTemplate<DenoiseFilter>((_, _) => (Control)BuildDenoiseParams(serviceProvider)));
			stackPanel.Children.Add(paramsHost);

			return border;
		}

		private static Button CreateFilterButton(MaterialIconKind kind, string resourceKey, EventHandler<RoutedEventArgs> onClick, params string[] classes)
		{
			var button = new Button
			{
				ClickMode = ClickMode.Press,
				Content = new MaterialIcon { Kind = kind },
			};
			button.Classes.AddRange(classes);
			button.Click += onClick;
			// The Tag carries the row's data context, so a click handler reading Tag from the
			// sender gets the item of the row that was clicked.
			button.Bind(Control.TagProperty, new Binding());
			BindResource(button, ToolTip.TipProperty, resourceKey);
			BindResource(button, AutomationProperties.NameProperty, resourceKey);
			return button;
		}

		private static void BindResource(Control target, AvaloniaProperty property, string key)
		{
			// A resource observable pushes a new value whenever the resolved resource changes, so
			// text and brushes follow resource changes without the row being rebuilt.
			target.Bind(property, target.GetResourceObservable(key));
		}
	}
}
