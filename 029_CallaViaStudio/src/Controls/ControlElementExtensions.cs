using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Extension методы для работы с ControlElement через ElementTypeRegistry
/// </summary>
public static class ControlElementExtensions
{
    /// <summary>
    /// Every method here delegates to this one shared registry instance, so all of them see the
    /// same set of element types.
    /// </summary>
    private static readonly ElementTypeRegistry _registry = ElementTypeRegistry.Instance;

    /// <summary>
    /// Получает тип элемента из ControlElement
    /// </summary>
    public static string GetElementType(this ControlElement element)
    {
        var control = element.GetControl();
        // An element with no control reports "unknown" instead of throwing.
        if (control == null) return "unknown";
        
        return _registry.GetElementType(control);
    }
    
    /// <summary>
    /// Создает текстовый элемент
    /// </summary>
    public static ControlElement CreateTextElement(string text, Rect bounds, string? id = null)
    {
        var properties = new Dictionary<string, object>
        {
            ["text"] = text
        };
        
        // The registry may return null, and here that becomes an exception, unlike CreateElement
        // below, which passes null on to the caller.
        return _registry.CreateElement("text", properties, bounds, id) 
               ?? throw new InvalidOperationException("Не удалось создать текстовый элемент");
    }
    
    /// <summary>
    /// Создает текстовый элемент с дефолтными настройками
    /// </summary>
    public static ControlElement CreateDefaultTextElement(Rect bounds, string? id = null)
    {
        return CreateTextElement("Новый текст", bounds, id);
    }
    
    /// <summary>
    /// Получает свойства элемента в универсальном формате
    /// </summary>
    public static Dictionary<string, object?> GetElementProperties(this ControlElement element)
    {
        var control = element.GetControl();
        // A fresh empty dictionary is returned each time, so callers may modify it.
        if (control == null) return new Dictionary<string, object?>();
        
        return _registry.GetElementProperties(control);
    }
    
    /// <summary>
    /// Устанавливает свойства элемента из универсального формата
    /// </summary>
    public static void SetElementProperties(this ControlElement element, Dictionary<string, object?> properties)
    {
        var control = element.GetControl();
        // With no control, the properties are dropped without any signal.
        if (control == null) return;
        
        _registry.SetElementProperties(control, properties);
    }
    
    /// <summary>
    /// Создает веб-браузер элемент
    /// </summary>
    public static ControlElement CreateBrowserElement(string url, Rect bounds, string? id = null)
    {
        // Browser elements are built directly and do not go through the registry.
        var browserView = new BrowserView();
        
        // Устанавливаем URL в BrowserView
        SetBrowserUrl(browserView, url);
        
        var element = new ControlElement(browserView, bounds);
        // A null or empty id keeps the Id that ControlElement assigned itself.
        if (!string.IsNullOrEmpty(id))
            element.Id = id;
            
        return element;
    }
    
    /// <summary>
    /// Создает элемент по типу и свойствам (главный метод)
    /// </summary>
    public static ControlElement? CreateElement(string elementType, Dictionary<string, object?> properties, Rect bounds, string? id = null)
    {
        // Returns null when the registry cannot build the type, so callers must check.
        return _registry.CreateElement(elementType, properties, bounds, id);
    }
    
    /// <summary>
    /// Устанавливает URL для BrowserView
    /// </summary>
    private static void SetBrowserUrl(BrowserView browserView, string url)
    {
        // Navigation errors are swallowed so the element is still created even if the URL fails to
        // load.
        try
        {
            browserView.ViewModel.NavigateToUrl(url);
        }
        catch (Exception)
        {
            // Игнорируем ошибки, которые могут возникнуть при инициализации
        }
    }
}
