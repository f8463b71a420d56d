/*
 * Keeps the ordered list of selected elements and raises SelectionChanged after each mutation that
 * changes it, passing a read-only view of the live list. Set always raises the event, even when
 * the new contents match the old ones. A static helper unions element bounds for group frames.
 */
using Avalonia;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Owns the current selection list and fires <see cref="SelectionChanged"/>
/// after every mutation so the canvas can redraw its overlays.
/// </summary>
public sealed class SceneSelectionManager
{
    private readonly List<SceneElement> _selected = new();
    public IReadOnlyList<SceneElement> Selected => _selected;
    public int Count => _selected.Count;

    public event EventHandler<IEnumerable<SceneElement>>? SelectionChanged;

    public IEnumerable<SceneElement> GetSelected() => _selected.AsReadOnly();

    public void Set(IEnumerable<SceneElement> elements)
    {
        _selected.Clear();
        // A null sequence clears the selection and still raises the event.
        if (elements != null) _selected.AddRange(elements);
        NotifyChanged();
    }

    public void Add(SceneElement element)
    {
        // A duplicate is ignored and raises no event.
        if (_selected.Contains(element)) return;
        _selected.Add(element);
        NotifyChanged();
    }

    public void Remove(SceneElement element)
    {
        // The event fires only when the element was actually in the list.
        if (!_selected.Remove(element)) return;
        NotifyChanged();
    }

    public void Clear()
    {
        // Clearing an empty selection raises nothing.
        if (_selected.Count == 0) return;
        _selected.Clear();
        NotifyChanged();
    }

    public bool Contains(SceneElement element) => _selected.Contains(element);

    public void NotifyChanged()
    {
        // The argument is a read-only wrapper over the live list, so handlers that keep it will
        // see later changes.
        SelectionChanged?.Invoke(this, GetSelected());
    }

    /// <summary>
    /// Axis-aligned scene-space bounds of the given elements, or <c>null</c>
    /// when the sequence is empty.
    /// </summary>
    public static Rect? CalculateBoundingBox(IEnumerable<SceneElement> elements)
    {
        bool any = false;
        // Seeding the minimums with MaxValue and the maximums with MinValue lets the first element
        // set all four edges. For example, bounds (0,0,10,10) and (5,-2,10,4), given as X, Y,
        // width, height, give a rect from (0,-2) to (15,10).
        double minX = double.MaxValue; double minY = double.MaxValue;
        double maxX = double.MinValue; double maxY = double.MinValue;

        foreach (var e in elements)
        {
            any = true;
            var b = e.Bounds;
            if (b.X < minX) minX = b.X;
            if (b.Y < minY) minY = b.Y;
            if (b.Right > maxX) maxX = b.Right;
            if (b.Bottom > maxY) maxY = b.Bottom;
        }

        if (!any) return null;
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }
}
