namespace CallaVia.Studio.Controls.Layout;

/// <summary>
/// Finds where a dragged slide would be inserted: before the first row whose middle lies below the
/// pointer, else after the lowest row seen. The indicator sits at the top of that row, or at the
/// bottom of the last one.
/// </summary>
internal struct SlidesPanelDropResolver(double pointerY)
{
    private int _beforeIndex = -1;
    private double _beforeTop = double.MaxValue;
    private int _lastIndex = -1;
    private double _lastBottom;

    internal void Consider(int index, double top, double height)
    {
        if (pointerY < top + height / 2 && top < _beforeTop)
        {
            _beforeIndex = index;
            _beforeTop = top;
        }
        if (index > _lastIndex)
        {
            _lastIndex = index;
            _lastBottom = top + height;
        }
    }

    internal readonly bool TryGetResult(out int targetIndex, out double indicatorY)
    {
        if (_beforeIndex >= 0)
        {
            targetIndex = _beforeIndex;
            indicatorY = _beforeTop;
            return true;
        }
        targetIndex = _lastIndex + 1;
        indicatorY = _lastBottom;
        return _lastIndex >= 0;
    }
}
