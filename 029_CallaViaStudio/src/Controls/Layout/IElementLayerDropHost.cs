/*
 * Element drag host: each pointer event yields a Scene, EndElementDrag finishes the drag, and
 * CaptureOwner can be null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Controls.Layout;

interface IElementLayerDropHost
{
    Control? CaptureOwner { get; }

    Scene UpdateElementDrag(PointerEventArgs e);

    void EndElementDrag();
}
