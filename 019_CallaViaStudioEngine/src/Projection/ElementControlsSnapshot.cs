/*
 * Describes one frame of the element control overlay as an immutable value and defines the fixed
 * 416 by 196 design layout that the painter and the hit test share. Derived properties center the
 * button row horizontally. HitTest maps a design-space point to a button index, or to one of two
 * slider codes placed just past the button indices.
 */
using System;
using System.Collections.Immutable;

namespace CallaVia.Studio.Engine.Projection
{
    /// <summary>
    /// IconPath is SVG path data that the painter parses into geometry.
    /// </summary>
    public sealed record ElementControlButton(string IconPath, string Label, bool Enabled = true);

    public sealed record ElementControlsSnapshot(
        float X,
        float Y,
        float Width,
        float Height,
        ImmutableArray<ElementControlButton> Buttons,
        int HoveredIndex,
        string Tooltip,
        double Progress,
        bool ShowProgress,
        bool ShowVolume = false,
        double Volume = 1)
    {
        public const int DesignWidth = 416;
        public const int DesignHeight = 196;
        public const int PanelTop = 40;
        public const int ButtonSize = 64;
        public const int ButtonInset = 16;
        public const int ProgressTop = 120;
        public const int VolumeTop = 164;
        public const int VolumeWidth = 328;

        /// <summary>
        /// Left edge of the first button. Three buttons give (416 - 3 * 64) / 2 = 112, a background
        /// left of 96 and a background width of 224.
        /// </summary>
        public int ButtonsInset => GetButtonsInset(Buttons.Length);
        public int BackgroundLeft => ButtonsInset - ButtonInset;
        public int BackgroundWidth => Buttons.Length * ButtonSize + ButtonInset * 2;

        private static int GetButtonsInset(int count) => (DesignWidth - count * ButtonSize) / 2;

        /// <summary>
        /// The background grows by one slider row at a time. The volume row always includes the
        /// progress row's height.
        /// </summary>
        public int BackgroundHeight => ShowVolume ? 156 : ShowProgress ? 112 : 72;

        /// <summary>
        /// Checks run in order: the volume region returns count + 1, the progress region returns
        /// count, and otherwise the result is a button index or -1. For example, with count 3, the
        /// point (200, 60) gives (200 - 112) / 64 = 1.
        /// </summary>
        public static int HitTest(double x, double y, int count, bool progress, bool volume = false)
        {
            if (volume && y is >= 152 and <= DesignHeight && x is >= ButtonInset and <= 344)
                return count + 1;

            // The progress band covers y 108 up to 152, which is where the volume band begins.
            if (progress && y is >= PanelTop + 68 and < PanelTop + 112 && x is >= ButtonInset and <= 400)
                return count;

            var left = GetButtonsInset(count);
            if (y is < PanelTop or >= PanelTop + ButtonSize || x < left)
                return -1;
            var index = (int)((x - left) / ButtonSize);
            return index >= count ? -1 : index;
        }
    }
}
