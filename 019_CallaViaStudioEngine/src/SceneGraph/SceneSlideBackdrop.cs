namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// Static slide backdrop used during a scene transition.
/// </summary>
/// <param name="Color">Background color, or null for transparent black.</param>
/// <param name="Image">The slide's background-image item, or null if the slide has no image.</param>
public readonly record struct SceneSlideBackdrop(
    SceneBackgroundColor? Color,
    SceneItem? Image)
{
    /// <summary>
    /// Returns the slide's background-image item from the slide's <c>BackgroundItems</c>, or null if the
    /// slide has no image backdrop.
    /// </summary>
    public static SceneItem? FindImage(SceneItem[] backgroundItems)
    {
        ArgumentNullException.ThrowIfNull(backgroundItems);

        foreach (SceneItem item in backgroundItems)
        {
            // Only the first backdrop item is returned; any further ones are ignored.
            if (item.IsSlideBackdrop)
            {
                return item;
            }
        }

        return null;
    }
}
