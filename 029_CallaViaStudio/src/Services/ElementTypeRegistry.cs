/*
 * Maps element types to the handlers that create, export and import them, and answers per-type
 * questions for the rest of the editor. Handlers are kept by lowercased type name for string-keyed
 * creation and property transfer, and also by ElementType when one is given at registration. A
 * handler registered without an ElementType is reachable only by name. Typed queries fall back to
 * fixed defaults when no handler is registered. New-element creation applies optional camera
 * defaults and then the caller's configure callback on top of what the handler builds, and one
 * shared instance is built lazily with the built-in handlers already registered.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Handlers;
using CallaVia.Studio.Services.Handlers;

namespace CallaVia.Studio.Services;

/// <summary>
/// Registry of element type handlers
/// </summary>
public class ElementTypeRegistry
{
    /// <summary>
    /// Lazy's default thread-safety mode builds the shared instance once, and that instance gets
    /// camera defaults only through ConfigureNewCameraDefaults, never from the constructor.
    /// </summary>
    private static readonly Lazy<ElementTypeRegistry> _instance = new(() => new ElementTypeRegistry());
    public static ElementTypeRegistry Instance => _instance.Value;

    /// <summary>
    /// Keyed by the lowercased TypeName so name lookups ignore case; registering another handler
    /// whose name differs only in casing replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, IElementTypeHandler> _handlers = new();
    /// <summary>
    /// Keeps TypeName with its original casing so GetTypeName reports the name exactly as the
    /// handler gives it.
    /// </summary>
    private readonly Dictionary<ElementType, string> _typeToKey = new();
    /// <summary>
    /// Backs every typed query below and is filled only when RegisterHandler receives an
    /// ElementType.
    /// </summary>
    private readonly Dictionary<ElementType, IElementTypeHandler> _byType = new();

    /// <summary>
    /// Written and read through Volatile so a delegate swapped on one thread is seen by
    /// CreateNewElement on another.
    /// </summary>
    private Action<CameraProperties>? _newCameraDefaults;

    internal ElementTypeRegistry(Action<CameraProperties>? newCameraDefaults = null)
    {
        _newCameraDefaults = newCameraDefaults;
        RegisterDefaultHandlers();
    }

    /// <summary>Whether a handler is registered under <paramref name="typeName"/>.</summary>
    internal bool IsRegistered(string typeName) => typeName != null
        && _handlers.ContainsKey(typeName.ToLowerInvariant());

    internal void ConfigureNewCameraDefaults(Action<CameraProperties> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        Volatile.Write(ref _newCameraDefaults, configure);
    }

    public void RegisterHandler(IElementTypeHandler handler, ElementType? elementType = null)
    {
        ArgumentNullException.ThrowIfNull(handler);

        var normalizedExternalTypeKey = handler.TypeName.ToLowerInvariant();
        _handlers[normalizedExternalTypeKey] = handler;

        // Without an ElementType the handler gets no typed entry, so typed queries for that type
        // keep returning their fallbacks.
        if (elementType is { } type)
        {
            _typeToKey[type] = handler.TypeName;
            _byType[type] = handler;
        }
    }

    /// <summary>
    /// For a registered type this returns the handler's TypeName; for an unregistered one it
    /// returns the enum name lowercased.
    /// </summary>
    public string GetTypeName(ElementType type)
        => _typeToKey.TryGetValue(type, out var key) ? key : type.ToString().ToLowerInvariant();

    public SceneElement? CreateElement(string elementType, Dictionary<string, object?> properties, Rect2D bounds, string? id = null)
    {
        if (_handlers.TryGetValue(elementType.ToLowerInvariant(), out var handler))
        {
            return handler.CreateElement(properties, bounds, id);
        }
        return null;
    }

    public SceneElement? CreateNewElement(ElementType elementType, Rect2D bounds,
        Action<IElementProperties>? configureProperties = null)
    {
        if (!_byType.TryGetValue(elementType, out var handler))
        {
            return null;
        }

        // The handler receives an empty property dictionary, so the element starts from what the
        // handler builds with no input properties.
        var element = handler.CreateElement(new Dictionary<string, object?>(), bounds);
        // Camera defaults run before configureProperties, so any value the caller sets overrides
        // them.
        if (element.Properties is CameraProperties camera)
        {
            Volatile.Read(ref _newCameraDefaults)?.Invoke(camera);
        }

        configureProperties?.Invoke(element.Properties);
        return element;
    }

    public SceneElement? CreateElement(string elementType, Dictionary<string, object?> properties, Rect2D bounds, Size2D slideSize, string? id = null)
    {
        if (_handlers.TryGetValue(elementType.ToLowerInvariant(), out var handler))
        {
            return handler.CreateElement(properties, bounds, slideSize, id);
        }
        return null;
    }

    public Dictionary<string, object?> GetElementProperties(SceneElement element)
    {
        // Going from enum to name and then to a lowercased key means an ElementType with no typed
        // entry still reaches a name-only handler whose name matches its lowercased enum name.
        var normalizedExternalTypeKey = GetTypeName(element.Type).ToLowerInvariant();
        if (_handlers.TryGetValue(normalizedExternalTypeKey, out var handler))
        {
            return handler.GetProperties(element);
        }

        // With no handler, the properties object exports itself; SetElementProperties falls back
        // the same way by importing.
        return element.Properties.ExportProperties();
    }

    public void SetElementProperties(SceneElement element, Dictionary<string, object?> properties)
    {
        var normalizedExternalTypeKey = GetTypeName(element.Type).ToLowerInvariant();
        if (_handlers.TryGetValue(normalizedExternalTypeKey, out var handler))
        {
            handler.SetProperties(element, properties);
            return;
        }

        element.Properties.ImportProperties(properties);
    }

    public bool IsCanvasRendered(ElementType type)
        => _byType.TryGetValue(type, out var h) && h.IsCanvasRendered;

    public bool IsErasableByCanvasEraser(ElementType type)
        => _byType.TryGetValue(type, out var h) && h.IsErasableByCanvasEraser;

    public IDirectCanvasRenderer CreateCanvasRenderer(SceneElement element)
    {
        if (_byType.TryGetValue(element.Type, out var h))
            return h.CreateCanvasRenderer(element);
        // There is no fallback renderer, so an unregistered type throws instead of getting a
        // default.
        throw new NotSupportedException($"No handler registered for {element.Type}");
    }

    public MaterialIconKind GetIcon(ElementType type)
        => _byType.TryGetValue(type, out var h) ? h.Icon : MaterialIconKind.CubeOutline;

    public Color GetAccentColor(ElementType type)
        => _byType.TryGetValue(type, out var h) ? h.AccentColor : Color.FromRgb(158, 158, 158);

    /// <summary>
    /// Unlike the interface default, which throws, an unregistered type gets text properties here.
    /// </summary>
    public IElementProperties CreateDefaultProperties(ElementType type)
        => _byType.TryGetValue(type, out var h) ? h.CreateDefaultProperties() : new TextProperties { Text = "Element" };

    public ResizeBehavior GetResizeBehavior(ElementType type)
        => _byType.TryGetValue(type, out var h) ? h.ResizeBehavior : ResizeBehavior.Bounds;

    public ProviderKind GetProviderKind(ElementType type)
        => _byType.TryGetValue(type, out var h) ? h.ProviderKind : ProviderKind.None;

    public bool RequiresSceneItemRecreationOnResourceChange(ElementType type)
        => _byType.TryGetValue(type, out var h) && h.RequiresSceneItemRecreationOnResourceChange;

    /// <summary>
    /// Unregistered types count as ready.
    /// </summary>
    public bool IsContentReady(SceneElement element)
        => !_byType.TryGetValue(element.Type, out var h) || h.IsContentReady(element);

    public ResourceType GetResourceType(ElementType type)
        => _byType.TryGetValue(type, out var h) ? h.ResourceType : ResourceType.None;

    private void RegisterDefaultHandlers()
    {
        // Web elements
        RegisterHandler(new BrowserElementHandler(), ElementType.Browser);
        // Registered by name only, so it serves string-keyed creation and property transfer but
        // answers no typed query.
        RegisterHandler(new WebRTCElementHandler());
        RegisterHandler(new Handlers.WebRtcSourceElementHandler(), ElementType.WebRtcSource);

        // Media elements
        RegisterHandler(new ImageElementHandler(), ElementType.Image);
        RegisterHandler(new GifElementHandler(), ElementType.Gif);
        RegisterHandler(new VideoElementHandler(), ElementType.Video);
        RegisterHandler(new AudioElementHandler(), ElementType.Audio);
        RegisterHandler(new ScreenCaptureElementHandler(), ElementType.ScreenCapture);
        RegisterHandler(new Handlers.CameraElementHandler(), ElementType.Camera);
        RegisterHandler(new Handlers.NdiSourceElementHandler(), ElementType.NdiSource);

        // Text and 3D elements
        RegisterHandler(new TextElementHandler(), ElementType.Text);
        RegisterHandler(new Model3DElementHandler(), ElementType.Model3D);
        RegisterHandler(new Handlers.NativeModel3DElementHandler(), ElementType.Native3D);

        // Domain-specific elements
        RegisterHandler(new PdfPageElementHandler(), ElementType.PdfPage);
        RegisterHandler(new Handlers.StrokeElementHandler(), ElementType.Stroke);

        // Geometric shapes parametrized by shape kind
        RegisterHandler(new Handlers.GeometricElementHandler(ElementType.Arrow, "arrow"), ElementType.Arrow);
        RegisterHandler(new Handlers.GeometricElementHandler(ElementType.Line, "line"), ElementType.Line);
        RegisterHandler(new Handlers.GeometricElementHandler(ElementType.Rectangle, "rectangle"), ElementType.Rectangle);
        RegisterHandler(new Handlers.GeometricElementHandler(ElementType.Circle, "circle"), ElementType.Circle);
    }
}
