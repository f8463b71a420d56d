/*
 * Contract for element property sets: change events, plus defaults that accept any in-bounds hit,
 * export an empty dictionary, ignore imports and report no resource keys.
 */
using System.ComponentModel;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>元素属性接口。</summary>
public interface IElementProperties : INotifyPropertyChanged
{
    event Action? Changed;
    bool PreciseHitTest(Point2D point, Rect2D elementBounds) => true;
    Dictionary<string, object?> ExportProperties() => new Dictionary<string, object?>();
    void ImportProperties(Dictionary<string, object?> properties) { }
    IReadOnlyList<string> ResourcePropertyKeys => Array.Empty<string>();
}
