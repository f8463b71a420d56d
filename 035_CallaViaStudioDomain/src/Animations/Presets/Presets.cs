using System;
using System.Linq;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets;

public enum AnimationPresetKind
{
    Entry,
    Exit,
    Emphasis,
    Custom,
    Pptx,
    Unknown,
    Entrance = Entry,
    In = Entry,
    Out = Exit,
}
public enum SlideDirection { Top, Bottom, Left, Right }
public enum ColorEmphasisTarget { Fill, Line, Font }

    public interface IAnimationPreset
    {
        string Id { get; }
        string DisplayName { get; }
        AnimationPresetKind Kind { get; }
        /// <summary>
        /// Check AppliesTo before Build; a preset is only meant for the element types it accepts.
        /// </summary>
        bool AppliesTo(ElementType type);
        /// <summary>
        /// Installs complete preset behavior into the supplied authoritative
        /// timelines. An optional bounds override lets composite elements
        /// calculate one preset from their logical group rather than a member's
        /// fixed-size default descriptor.
        /// </summary>
        void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null);
    }
