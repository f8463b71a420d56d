using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace CallaVia.Studio.Controls.Layout;

/// <summary>The row of open documents' tabs with a button for a new presentation.</summary>
public class TabBarPanel : UserControl
{
    public TabBarPanel()
    {
        var tabs = new ProjectTabsControl { VerticalAlignment = VerticalAlignment.Bottom };
        tabs.Bind(DataContextProperty, new Binding("Workspace"));
        var add = new Button { Content = "+", Margin = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center };
        add.Bind(Button.CommandProperty, new Binding("NewPresentationCommand"));
        add.Bind(ToolTip.TipProperty, add.GetResourceObservable("FileMenu_New"));
        var row = new DockPanel { Margin = new Thickness(8, 0) };
        DockPanel.SetDock(add, Dock.Right);
        row.Children.Add(add);
        row.Children.Add(tabs);
        Content = row;
    }
}
