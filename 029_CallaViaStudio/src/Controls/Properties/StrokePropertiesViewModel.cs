using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.Models;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using Avalonia.Controls;
using CallaVia.Studio.Infrastructure;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// ViewModel для свойств штриха (рукописи)
/// </summary>
public class StrokePropertiesViewModel : CommonElementPropertiesViewModel
{
    /// <summary>
    /// Задает данные из WritingPanel (выделенные штрихи)
    /// </summary>
    public void UpdateSelectedStrokes(IEnumerable<StrokeElement> strokes)
    {
        // Copies the sequence, so later changes to the caller's collection don't affect the
        // selection.
        _selectedStrokes = strokes.ToList();
        
        // Заполняем базовые свойства (элементы и индексы)
        UpdateSelectedElements(_selectedStrokes.Cast<ISlideElement>());
        
        // Если есть элементы, обновляем свойства из первого элемента
        if (_selectedStrokes.Count > 0)
        {
            // Suppression stops the setters below from writing the first stroke's values back onto
            // every selected stroke.
            _suppressUpdates = true;
            try
            {
                var firstStroke = _selectedStrokes[0];
                
                // Получаем цвет из кисти
                if (firstStroke.Brush is SolidColorBrush brush)
                {
                    StrokeColor = brush.Color;
                }
                else
                {
                    // Non-solid brushes show as black, but nothing is written to the strokes while
                    // suppressed.
                    StrokeColor = Colors.Black; // По умолчанию
                }
                
                Thickness = firstStroke.Thickness;
            }
            finally
            {
                // Reset in finally so a throw while reading the stroke cannot leave edits
                // permanently ignored.
                _suppressUpdates = false;
            }
        }
    }
    
    /// <summary>
    /// Применяет изменение цвета штриха
    /// </summary>
    private void ApplyStrokeColorChange()
    {
        // Applies to all selected strokes, so one colour change overwrites differing colours
        // across the whole selection.
        if (_suppressUpdates || _selectedStrokes.Count == 0)
            return;
            
        // Создаем новую кисть с указанным цветом
        var newBrush = new SolidColorBrush(StrokeColor, 1.0);
        
        foreach (var stroke in _selectedStrokes)
        {
            stroke.UpdateBrush(newBrush);
        }
    }
    
    /// <summary>
    /// Применяет изменение толщины штриха
    /// </summary>
    private void ApplyThicknessChange()
    {
        if (_suppressUpdates || _selectedStrokes.Count == 0)
            return;
            
        foreach (var stroke in _selectedStrokes)
        {
            stroke.UpdateThickness(Thickness);
        }
    }
    
    #region Свойства
    // Выделенные штрихи
    private List<StrokeElement> _selectedStrokes = new();
        
    // Цвет штриха
    private Color _strokeColor = Colors.Black;
    public Color StrokeColor
    {
        get => _strokeColor;
        set
        {
            // Strokes are only touched when the value actually changes; setting the same colour
            // does nothing.
            if (SetProperty(ref _strokeColor, value))
            {
                ApplyStrokeColorChange();
            }
        }
    }
        
    // Толщина штриха
    private double _thickness = 2.0;
    public double Thickness
    {
        get => _thickness;
        set
        {
            // Thickness is passed through without range checks.
            if (SetProperty(ref _thickness, value))
            {
                ApplyThicknessChange();
            }
        }
    }
    #endregion
} 
