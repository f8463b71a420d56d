/*
 * Builds, in code, the control tree for one label row of the animation timeline, binding every
 * part to properties of the row's DataContext. A Border carrying the selection class and row
 * height holds a five-column Grid: an indent, an expand chevron or an equal-width spacer, a kind
 * icon, the name and detail text, and a count badge. Column 2 stacks a folder icon, an
 * element-type icon and a phase marker, each shown only while its own flag (IsGroup, IsElement,
 * IsAnimation) is true. Pointer presses go to OnLabelPressed and expander clicks to OnExpandClick.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Converters;
using CallaVia.Studio.Core;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Controls.Animation {
	public partial class AnimationTimelinePanel : UserControl {
		/// <summary>
		/// Returns a detached row; the relative binding paths resolve only once the row gets or
		/// inherits a DataContext with these properties.
		/// </summary>
		private Control BuildTrackLabelRow() {
			var row = new Border();
			row.Classes.Add("timeline-row");
			row.BindClass("selected", new Binding("IsSelected"), null);
			row.Bind(HeightProperty, new Binding("RowHeight"));
			// AddHandler is called without handledEventsToo, so presses that a child, such as the
			// expand button, has already marked handled never reach OnLabelPressed.
			row.AddHandler(PointerPressedEvent, OnLabelPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

			// Columns are indent, expander, kind icon, title (takes the remaining width) and
			// badge. The Auto columns size to whichever of their children are visible.
			var grid = new Grid {
				ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
				Margin = new Thickness(4, 0, 6, 0)
			};
			row.Child = grid;

			var indent = new Border();
			Grid.SetColumn(indent, 0);
			// The empty Border only reserves horizontal space, shifting everything after it right
			// by IndentWidth.
			indent.Bind(WidthProperty, new Binding("IndentWidth"));
			grid.Children.Add(indent);

			// ClickMode.Press raises Click on pointer down rather than on release.
			var expandButton = new Button {
				Width = 20,
				ClickMode = ClickMode.Press
			};
			Grid.SetColumn(expandButton, 1);
			expandButton.Classes.Add("icon");
			expandButton.Classes.Add("row");
			expandButton.Click += OnExpandClick;
			expandButton.Bind(IsVisibleProperty, new Binding("HasChildren"));
			// The resource observable updates the automation name and the tooltip whenever the
			// TimelineExpandHint resource changes.
			expandButton.Bind(AutomationProperties.NameProperty, expandButton.GetResourceObservable("TimelineExpandHint"));
			expandButton.Bind(ToolTip.TipProperty, expandButton.GetResourceObservable("TimelineExpandHint"));
			grid.Children.Add(expandButton);

			// Both chevrons share one Panel cell, and their opposite IsExpanded bindings keep
			// exactly one of them visible.
			var chevrons = new Panel();
			expandButton.Content = chevrons;

			var expandedIcon = new MaterialIcon { Kind = MaterialIconKind.ChevronDown };
			expandedIcon.Bind(IsVisibleProperty, new Binding("IsExpanded"));
			chevrons.Children.Add(expandedIcon);

			var collapsedIcon = new MaterialIcon { Kind = MaterialIconKind.ChevronRight };
			collapsedIcon.Bind(IsVisibleProperty, new Binding("!IsExpanded"));
			chevrons.Children.Add(collapsedIcon);

			// The spacer fills column 1 at the button's 20-pixel width when HasChildren is false,
			// so the icon and title columns line up with rows that do show an expander.
			var expandSpacer = new Border { Width = 20 };
			Grid.SetColumn(expandSpacer, 1);
			expandSpacer.Bind(IsVisibleProperty, new Binding("!HasChildren"));
			grid.Children.Add(expandSpacer);

			var groupIcon = new MaterialIcon {
				Kind = MaterialIconKind.Folder,
				Width = 15,
				Height = 15,
				Margin = new Thickness(2, 0, 6, 0)
			};
			Grid.SetColumn(groupIcon, 2);
			groupIcon.Bind(IsVisibleProperty, new Binding("IsGroup"));
			grid.Children.Add(groupIcon);

			// The element icon ignores hit testing, so presses on it reach the row.
			var elementIcon = new MaterialIcon {
				Width = 15,
				Height = 15,
				Margin = new Thickness(2, 0, 6, 0),
				VerticalAlignment = VerticalAlignment.Center,
				IsHitTestVisible = false
			};
			Grid.SetColumn(elementIcon, 2);
			elementIcon.Bind(IsVisibleProperty, new Binding("IsElement"));
			// Kind and foreground both come from Element.Type, through separate converters.
			elementIcon.Bind(MaterialIcon.KindProperty, new Binding("Element.Type") { Converter = ElementTypeToIconConverter.Instance });
			elementIcon.Bind(MaterialIcon.ForegroundProperty, new Binding("Element.Type") { Converter = ElementTypeToColorConverter.Instance });
			grid.Children.Add(elementIcon);

			var phasePanel = new StackPanel {
				Orientation = Orientation.Horizontal,
				Spacing = 4,
				Margin = new Thickness(2, 0, 6, 0),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(phasePanel, 2);
			phasePanel.Bind(IsVisibleProperty, new Binding("IsAnimation"));
			grid.Children.Add(phasePanel);

			var phaseMarker = new Border {
				Width = 3,
				Height = 14,
				CornerRadius = new CornerRadius(1)
			};
			// The marker has no fill of its own; its look depends on which of the three phase
			// classes is set.
			phaseMarker.BindClass("phase-entry", new Binding("IsEntryPhase"), null);
			phaseMarker.BindClass("phase-emphasis", new Binding("IsEmphasisPhase"), null);
			phaseMarker.BindClass("phase-exit", new Binding("IsExitPhase"), null);
			phasePanel.Children.Add(phaseMarker);

			var phaseText = new TextBlock {
				FontSize = 11,
				MinWidth = 12
			};
			phaseText.Bind(TextBlock.TextProperty, new Binding("PhaseLabel"));
			phaseText.Bind(TextBlock.ForegroundProperty, phaseText.GetResourceObservable("MutedColor"));
			phasePanel.Children.Add(phaseText);

			// In the DockPanel the name text docks left and the detail text, as last child, fills
			// what remains. Both trim with an ellipsis when the column is narrow.
			var titlePanel = new DockPanel {
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(titlePanel, 3);
			grid.Children.Add(titlePanel);

			var nameText = new TextBlock {
				FontSize = 12,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
			nameText.BindClass("Muted", new Binding("IsMuted"), null);
			titlePanel.Children.Add(nameText);

			var detailText = new TextBlock {
				FontSize = 11,
				Margin = new Thickness(6, 0, 0, 0),
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
			detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("MutedColor"));
			detailText.Bind(IsVisibleProperty, new Binding("IsAnimation"));
			titlePanel.Children.Add(detailText);

			var badge = new Border {
				CornerRadius = new CornerRadius(8),
				Padding = new Thickness(6, 0, 6, 0),
				MinWidth = 18,
				VerticalAlignment = VerticalAlignment.Center
			};
			// The badge uses the right-hand Auto column and appears only on element rows, showing
			// BadgeText.
			Grid.SetColumn(badge, 4);
			badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("SecondaryColor"));
			badge.Bind(IsVisibleProperty, new Binding("IsElement"));
			grid.Children.Add(badge);

			var badgeText = new TextBlock {
				FontSize = 10,
				HorizontalAlignment = HorizontalAlignment.Center
			};
			badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
			badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("ForegroundLeadColor"));
			badge.Child = badgeText;

			return row;
		}
	}
}
