/*
 * Maps browser controls to and from a property dictionary. CreateElement builds an element from a
 * "url" entry. GetProperties reads the address back through the view's BrowserViewModel, and
 * SetProperties navigates that view model to a new "url". Controls that are not a BrowserView get
 * an empty dictionary or are left unchanged.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using CallaVia.Studio.Controls;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// Handler for BrowserView element type
/// </summary>
public class BrowserElementHandler : IElementTypeHandler
{
    public string ElementType => "browser";
    
    public bool CanHandle(Control control)
    {
        return control is BrowserView;
    }
    
    public ControlElement CreateElement(Dictionary<string, object> properties, Rect bounds, string? id = null)
    {
        // A missing "url" key, or a value that is not a string, falls back to the fixed default
        // address.
        var url = GetStringProperty(properties, "url", "https://google.com");
        
        var element = ControlElementExtensions.CreateBrowserElement(url, bounds, id);
        
        return element;
    }
    
    public Dictionary<string, object> GetProperties(Control control)
    {
        if (control is BrowserView browserView)
        {
            // The address is read from the view model, not the control, so a DataContext that is
            // not a BrowserViewModel, or a null Address, gives an empty string.
            var url = (browserView.DataContext as BrowserViewModel)?.Address ?? string.Empty;
            return new Dictionary<string, object>
            {
                ["url"] = url,
                ["title"] = GetBrowserTitle(browserView)
            };
        }
        
        return new Dictionary<string, object>();
    }
    
    public void SetProperties(Control control, Dictionary<string, object> properties)
    {
        if (control is BrowserView browserView)
        {
            // Navigation happens only for a string "url" and only when the DataContext is a
            // BrowserViewModel. Other keys, such as "title", are ignored.
            if (properties.TryGetValue("url", out var urlObj) && urlObj is string url)
            {
                if (browserView.DataContext is BrowserViewModel vm)
                {
                    vm.NavigateToUrl(url);
                }
            }
        }
    }
    
    private static string GetStringProperty(Dictionary<string, object> properties, string key, string defaultValue)
    {
        return properties.TryGetValue(key, out var value) && value is string str ? str : defaultValue;
    }
    
    private static string GetBrowserTitle(BrowserView browserView)
    {
        return "";
    }
}
