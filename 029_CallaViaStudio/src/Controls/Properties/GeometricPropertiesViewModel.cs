/*
 * Mirrors the first selected geometric element's stroke, thickness and fill into bindable
 * properties, and writes edits back to the selected elements: stroke and thickness to all of them,
 * fill only to rectangles and circles. UpdateSelectedElements passes the same elements to the base
 * type for the common properties, then loads the geometric ones while _suppressUpdates is set, so
 * loading a selection does not write values back into it. Each editable setter goes through
 * SetProperty and then an Apply method that returns early when updates are suppressed or nothing
 * is selected. Fill is split in two: the element stores null for no fill, while the view model
 * keeps a HasFill flag plus a color.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Interfaces;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// View model for geometric element properties
/// (lines, rectangles, arrows, and circles)
/// </summary>
public class GeometricPropertiesViewModel : CommonElementPropertiesViewModel
{
    /// <summary>
    /// Holds the same elements the base type receives, typed as GeometricElement for the brush,
    /// thickness and fill calls below.
    /// </summary>
    private List<GeometricElement> _selectedElements = new();
    private Color _strokeColor = Colors.Black;
    private double _thickness = 2.0;
    private Color? _fillColor;
    private bool _hasFill;
    /// <summary>
    /// An empty string means nothing is selected.
    /// </summary>
    private string _elementType = "";

    /// <summary>
    /// Gets / sets the stroke color of the element
    /// </summary>
    public Color StrokeColor
    {
        get => _strokeColor;
        set
        {
            if (SetProperty(ref _strokeColor, value))
            {
                ApplyStrokeColorChange();
            }
        }
    }

    /// <summary>
    /// Gets / sets the line thickness of the element
    /// </summary>
    public double Thickness
    {
        get => _thickness;
        set
        {
            if (SetProperty(ref _thickness, value))
            {
                ApplyThicknessChange();
            }
        }
    }

    /// <summary>
    /// Gets / sets the fill color of the element (for rectangles and circles)
    /// </summary>
    public Color? FillColor
    {
        get => _fillColor;
        set
        {
            if (SetProperty(ref _fillColor, value))
            {
                ApplyFillColorChange();
            }
        }
    }

    /// <summary>
    /// Gets / sets whether the element has a fill
    /// </summary>
    public bool HasFill
    {
        get => _hasFill;
        set
        {
            if (SetProperty(ref _hasFill, value))
            {
                ApplyFillChange();
            }
        }
    }

    /// <summary>
    /// Gets the element type
    /// </summary>
    public string ElementType
    {
        get => _elementType;
        private set => SetProperty(ref _elementType, value);
    }

    /// <summary>
    /// Updates selected elements
    /// </summary>
    public void UpdateSelectedElements(IEnumerable<GeometricElement> elements)
    {
        _selectedElements = elements.ToList();
        // The base call sets and clears _suppressUpdates itself, so the flag is set again below
        // before the geometric properties are loaded.
        base.UpdateSelectedElements(_selectedElements.Cast<ISlideElement>());

        if (_selectedElements.Count > 0)
        {
            _suppressUpdates = true;
            try
            {
                var element = _selectedElements[0];
                // A brush that is not a SolidColorBrush, or a missing brush, is shown as black.
                StrokeColor = (element.Brush as SolidColorBrush)?.Color ?? Colors.Black;
                Thickness = element.Thickness;

                // The first matching arm wins, so ArrowElement is tested before LineElement.
                ElementType = element switch
                {
                    ArrowElement => "Arrow",
                    LineElement => "Line",
                    RectangleElement => "Rectangle",
                    CircleElement => "Circle",
                    _ => "Geometric"
                };

                if (element is RectangleElement rectProps)
                {
                    // A null element fill becomes HasFill false with a transparent color, so
                    // FillColor is non-null after loading.
                    HasFill = rectProps.FillColor.HasValue;
                    FillColor = rectProps.FillColor ?? Colors.Transparent;
                }
                else if (element is CircleElement circleProps)
                {
                    HasFill = circleProps.FillColor.HasValue;
                    FillColor = circleProps.FillColor ?? Colors.Transparent;
                }
                else
                {
                    HasFill = false;
                    FillColor = Colors.Transparent;
                }
            }
            finally
            {
                _suppressUpdates = false;
            }
        }
        else
        {
            // With no selection only ElementType is reset. The other properties keep their last
            // values, and the Apply methods here ignore edits because the list is empty.
            ElementType = "";
        }
    }

    private void ApplyStrokeColorChange()
    {
        if (_suppressUpdates || _selectedElements.Count == 0) return;

        // One brush instance is shared by all selected elements.
        var brush = new SolidColorBrush(StrokeColor);
        
        foreach (var element in _selectedElements)
        {
            element.UpdateBrush(brush);
        }
    }

    private void ApplyThicknessChange()
    {
        if (_suppressUpdates || _selectedElements.Count == 0) return;

        foreach (var element in _selectedElements)
        {
            element.UpdateThickness(Thickness);
        }
    }

    private void ApplyFillColorChange()
    {
        if (_suppressUpdates || _selectedElements.Count == 0) return;

        foreach (var element in _selectedElements)
        {
            // While HasFill is off, a new FillColor is kept only in the view model;
            // ApplyFillChange writes it to the elements once HasFill is turned on.
            if (element is RectangleElement rect && HasFill)
            {
                rect.FillColor = FillColor;
                rect.InvalidateVisual();
            }
            else if (element is CircleElement circle && HasFill)
            {
                circle.FillColor = FillColor;
                circle.InvalidateVisual();
            }
        }
    }

    private void ApplyFillChange()
    {
        if (_suppressUpdates || _selectedElements.Count == 0) return;

        foreach (var element in _selectedElements)
        {
            if (element is RectangleElement rect)
            {
                // Turning fill off stores null on the element; turning it on restores the held
                // color, or transparent if none is held.
                rect.FillColor = HasFill ? (FillColor ?? Colors.Transparent) : null;
                rect.InvalidateVisual();
            }
            else if (element is CircleElement circle)
            {
                circle.FillColor = HasFill ? (FillColor ?? Colors.Transparent) : null;
                circle.InvalidateVisual();
            }
        }
    }
}
