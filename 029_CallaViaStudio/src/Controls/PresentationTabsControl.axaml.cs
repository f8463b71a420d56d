/*
 * Tab strip click handling: pressing a tab's Border activates that tab through the
 * PresentationTabManager in this control's DataContext, and a close button removes the tab held in
 * its Tag.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

public partial class PresentationTabsControl : UserControl
{
    public PresentationTabsControl()
    {
        InitializeComponent();
    }
    
    private void OnTabClick(object? sender, PointerPressedEventArgs e)
    {
        // Don't activate if clicking on the close button
        if (e.Source is Control control)
        {
            var parent = control;
            // Walk up from the pressed element toward the Border; reaching a Button first means
            // the close button was pressed, so activation is skipped.
            while (parent != null)
            {
                if (parent is Button)
                    return; // Don't handle if it's from the button
                if (parent == sender)
                    break;
                parent = parent.Parent as Control;
            }
        }
        
        // If any of these casts fails, the press is ignored.
        if (sender is Border border && border.DataContext is PresentationTab tab && DataContext is PresentationTabManager manager)
        {
            manager.ActivateTab(tab);
        }
    }
    
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // Marks the routed click as handled so it stops bubbling to ancestor handlers.
        e.Handled = true;
        if (sender is Button button && button.Tag is PresentationTab tab && DataContext is PresentationTabManager manager)
        {
            manager.RemoveTab(tab);
        }
    }
}
