using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Controls.Layout;

/// <summary>The layer a pinned element takes in every slide (the element's layer hint).</summary>
internal static class SceneSlotKind
{
    public const int Background = SceneElement.LayerHintBackground;
    public const int Content = SceneElement.LayerHintContent;
    public const int Overlay = SceneElement.LayerHintOverlay;
}
