/*
 * Emphasis preset for image, video and audio elements that starts media playback at the beginning
 * of its entry.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets
{
    /// <summary>Запуск воспроизведения встроенного видео или аудио.</summary>
    public sealed class MediaPlayPreset : IAnimationPreset
    {
        public const string PresetId = "media.play";

        public string Id => PresetId;
        public string DisplayName => "Воспроизвести медиа";
        public AnimationPresetKind Kind => AnimationPresetKind.Emphasis;
        public bool AppliesTo(ElementType type) =>
            type is ElementType.Image or ElementType.Video or ElementType.Audio;

        public void Build(
            SceneElement element,
            TimeSpan duration,
            AnimationPresetApplyContext apply,
            Rect2D? boundsOverride = null)
        {
            // A single true keyframe at time zero on Media.Play with hold easing; duration and
            // bounds are ignored, so the track is the same for any entry length.
            apply.AddKeyFrame("Media.Play",
                new KeyFrame<bool>(TimeSpan.Zero, true, HoldEasing.Instance));
        }
    }
}
