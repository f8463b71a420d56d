/*
 * Maps screen capture elements to ScreenCaptureView controls backed by a ScreenCaptureViewModel
 * whose only stored property is ScreenIndex. CreateElement and SetProperties share
 * SetViewModelProperties, and GetProperties returns that index under "screenIndex".
 */
using System.Collections.Generic;
using Avalonia.Controls;
using CallaVia.Studio.Controls;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// Handler for screen capture elements.
/// </summary>
public class ScreenCaptureElementHandler : IElementTypeHandler
{
    public string ElementType => "screenCapture";
    
    public bool CanHandle(Control control)
    {
        return control is ScreenCaptureView;
    }
    
    public ControlElement CreateElement(Dictionary<string, object?> properties, Avalonia.Rect bounds, string? id = null)
    {
        var viewModel = new ScreenCaptureViewModel(AppServices.CompatibilityService);
        SetViewModelProperties(viewModel, properties);
        
        // Properties are set on the view model before the view is constructed around it.
        var control = new ScreenCaptureView(viewModel);
        var element = new ControlElement(control, bounds);
        if (!string.IsNullOrEmpty(id))
        {
            element.Id = id;
        }
        return element;
    }
    
    public Dictionary<string, object?> GetProperties(Control control)
    {
        // Any other control or DataContext yields an empty dictionary.
        if (control is ScreenCaptureView screenCaptureView && screenCaptureView.DataContext is ScreenCaptureViewModel viewModel)
        {
            return new Dictionary<string, object?>
            {
                ["screenIndex"] = viewModel.ScreenIndex
            };
        }
        
        return new Dictionary<string, object?>();
    }
    
    public void SetProperties(Control control, Dictionary<string, object?> properties)
    {
        if (control is ScreenCaptureView screenCaptureView && screenCaptureView.DataContext is ScreenCaptureViewModel viewModel)
        {
            SetViewModelProperties(viewModel, properties);
        }
    }
    
    private void SetViewModelProperties(ScreenCaptureViewModel viewModel, Dictionary<string, object?> properties)
    {
        // The key is optional, and a null or non-integer value such as "1.5" leaves ScreenIndex as
        // it was.
        if (properties.TryGetValue("screenIndex", out var screenIndex))
        {
            // A boxed int is used directly; anything else is parsed from its text in the current
            // culture, so a boxed long 2 or the string "2" both give 2.
            if (screenIndex is int intValue)
            {
                viewModel.ScreenIndex = intValue;
            }
            else if (int.TryParse(screenIndex?.ToString(), out var parsedInt))
            {
                viewModel.ScreenIndex = parsedInt;
            }
        }
    }
}
