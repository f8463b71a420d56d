/*
 * A properties model with no settings: export gives an empty dictionary, import ignores its input,
 * hit tests accept every point, and this class raises neither event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Elements;

public sealed class ContentProperties : IElementProperties, INotifyPropertyChanged
{
    public event Action? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool PreciseHitTest(Point2D point, Rect2D elementBounds)
    {
        return true;
    }

    public Dictionary<string, object?> ExportProperties() => new();
    public void ImportProperties(Dictionary<string, object?> properties) { }
}
