namespace CallaVia.Studio.Domain.Project;

/// <summary>
/// Native transition kinds; the numbers are the stored <see cref="SceneTransitionSettings.Type"/> values.
/// </summary>
public enum SceneTransitionKind
{
    Slide = 0,
    Fade = 1,
    Zoom = 2,
    Wipe = 3,
    ZoomAndSlide = 4,
    Scale = 5,
    Crossfade = Fade,
}

/// <summary>
/// One transition: native kind, duration (0 is a cut), easing and direction, in the ranges the
/// project settings use (kind 0-5, easing 0-17, direction 0-3). Values outside them are refused.
/// </summary>
public sealed record SceneTransitionSettings
{
    public static SceneTransitionSettings Cut { get; } = new(0, 0, 0, 0);

    /// <summary>The settings of a new project, whose transition fields are all zero.</summary>
    public static SceneTransitionSettings ProjectDefault { get; } = new(0, 0, 0, 0);

    public SceneTransitionSettings(int type, int durationMs, int easing, int direction)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(type, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(type, 5);
        ArgumentOutOfRangeException.ThrowIfNegative(durationMs);
        ArgumentOutOfRangeException.ThrowIfLessThan(easing, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(easing, 17);
        ArgumentOutOfRangeException.ThrowIfLessThan(direction, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(direction, 3);
        Type = type;
        DurationMs = durationMs;
        Easing = easing;
        Direction = direction;
    }

    public int Type { get; }
    public int DurationMs { get; }
    public int Easing { get; }
    public int Direction { get; }

    /// <summary>
    /// The destination scene owns the transition; a destination without one, or an index outside
    /// the list, uses <paramref name="fallback"/>.
    /// </summary>
    public static SceneTransitionSettings Resolve(
        IReadOnlyList<Scene> scenes, SceneTransitionSettings fallback, int fromIndex, int toIndex, NavigationKind kind)
    {
        ArgumentNullException.ThrowIfNull(scenes);
        ArgumentNullException.ThrowIfNull(fallback);
        if (toIndex < 0 || toIndex >= scenes.Count)
        {
            return fallback;
        }

        return scenes[toIndex].Metadata.Transition ?? fallback;
    }
}
