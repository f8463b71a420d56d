namespace CallaVia.Studio.Animations.SlideTransitions;

/// <summary>
/// Types of slide transitions.
/// </summary>
public enum SlideTransitionType
{
    /// <summary>
    /// Slide transition - current slide slides out, new slide slides in.
    /// </summary>
    Slide,

    /// <summary>
    /// Fade transition - cross-fade between slides.
    /// </summary>
    Fade,

    /// <summary>
    /// Zoom transition - zoom out old slide, zoom in new slide.
    /// </summary>
    Zoom,

    /// <summary>
    /// Flip transition - 3D flip animation.
    /// </summary>
    Flip
}
