using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

/// <summary>
/// One tab per open document of the presentation workspace (its DataContext): a click activates
/// the document, the cross closes it. While slides are dragged over the bar, the tab under the
/// pointer is marked as the drop target.
/// </summary>
public class ProjectTabsControl : UserControl
{
    private readonly ItemsControl _tabs;
    private PresentationDocumentSession? _slideDropTarget;

    public ProjectTabsControl()
    {
        _tabs = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 }),
            ItemTemplate = new FuncDataTemplate<PresentationDocumentSession>(BuildTab),
        };
        _tabs.Bind(ItemsControl.ItemsSourceProperty, new Binding("Documents"));
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _tabs,
        };
    }

    /// <summary>Ctrl+Tab moves to the next tab and Ctrl+Shift+Tab to the previous one.</summary>
    public static bool TryResolveCycleDirection(Key key, KeyModifiers modifiers, out bool reverse)
    {
        reverse = modifiers.HasFlag(KeyModifiers.Shift);
        return key == Key.Tab && modifiers.HasFlag(KeyModifiers.Control);
    }

    /// <summary>The document whose tab lies under a point given in this control's coordinates.</summary>
    public PresentationDocumentSession? DocumentAtPoint(Point point)
    {
        if (this.InputHitTest(point) is not Visual hit) return null;
        for (Visual? v = hit; v is not null && v != this; v = v.GetVisualParent())
        {
            if (v is Border { DataContext: PresentationDocumentSession document } border && border.Classes.Contains("project-tab"))
                return document;
        }
        return null;
    }

    public void SetSlideDropTarget(PresentationDocumentSession? document)
    {
        if (ReferenceEquals(_slideDropTarget, document)) return;
        _slideDropTarget = document;
        foreach (var border in _tabs.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("project-tab")))
            border.Classes.Set("slide-drop-target", document is not null && ReferenceEquals(border.DataContext, document));
    }

    private Control BuildTab(PresentationDocumentSession document, INameScope scope)
    {
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(PresentationDocumentSession.Title)));
        var dirty = new TextBlock { Text = "•", VerticalAlignment = VerticalAlignment.Center };
        dirty.Bind(IsVisibleProperty, new Binding(nameof(PresentationDocumentSession.IsDirty)));
        var close = new Button { Content = "×", Padding = new Thickness(4, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        close.Click += async (_, e) =>
        {
            e.Handled = true;
            if (DataContext is PresentationWorkspace workspace) await workspace.CloseAsync(document);
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(dirty);
        row.Children.Add(title);
        row.Children.Add(close);

        var tab = new Border { Padding = new Thickness(10, 4), CornerRadius = new CornerRadius(6, 6, 0, 0), Child = row };
        tab.Classes.Add("project-tab");
        tab.Bind(BackgroundProperty, tab.GetResourceObservable("CardBackgroundColor"));
        tab.Bind(Border.OpacityProperty, new Binding(nameof(PresentationDocumentSession.IsActive)) { Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, double>(active => active ? 1.0 : 0.7) });
        tab.PointerPressed += async (_, e) =>
        {
            if (!e.GetCurrentPoint(tab).Properties.IsLeftButtonPressed || !document.CanActivate) return;
            if (DataContext is PresentationWorkspace workspace) await workspace.ActivateAsync(document);
        };
        return tab;
    }
}
