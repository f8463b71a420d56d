/*
 * Holds the marker settings for drawing: stroke color, thickness, opacity and a smoothing flag,
 * plus a color palette for a picker. Color and opacity are stored apart and merged only in
 * StrokeBrush, so the setters of both also raise a change for StrokeBrush, which lets bound
 * strokes pick up either edit.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CallaVia.Studio.Domain.Draw;

namespace CallaVia.Studio.ViewModels
{
    /// <summary>
    /// View model for drawing tool settings.
    /// </summary>
    public class DrawingSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// These defaults give an initial StrokeBrush of red with alpha 127, because 0.5 times 255
        /// is 127.5 and the byte cast truncates it.
        /// </summary>
        private Color _strokeColor = Colors.Red;
        private double _strokeThickness = 8.0;
        private double _markerOpacity = 0.5;
        private bool _enableSmoothDrawing = true;

        public DrawingSettingsViewModel()
        {
            // Initialize color palette with Fluent Design colors
            ColorPalette = new FluentColorPalette();
        }

        /// <summary>
        /// Fixed to the marker; nothing here changes the tool.
        /// </summary>
        public InkTool CurrentTool => InkTool.Marker;

        public Color StrokeColor
        {
            get => _strokeColor;
            set
            {
                if (_strokeColor != value)
                {
                    _strokeColor = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(StrokeBrush));
                }
            }
        }

        public IBrush StrokeBrush
        {
            // Builds a new brush on each read. The color's own alpha is dropped and replaced by
            // MarkerOpacity scaled to 0–255, so an opacity of 0.1 gives alpha 25.
            get
            {
                // Create brush with current color and opacity
                var adjustedColor = Color.FromArgb(
                    (byte)(255 * _markerOpacity),
                    _strokeColor.R,
                    _strokeColor.G,
                    _strokeColor.B);
                
                return new SolidColorBrush(adjustedColor);
            }
        }

        public double StrokeThickness
        {
            get => _strokeThickness;
            set
            {
                if (_strokeThickness != value)
                {
                    // For example, 100 is stored as 50 and 0.2 as 0.5.
                    _strokeThickness = Math.Max(0.5, Math.Min(50, value)); // Clamp between 0.5 and 50
                    OnPropertyChanged();
                }
            }
        }

        public double MarkerOpacity
        {
            get => _markerOpacity;
            set
            {
                if (_markerOpacity != value)
                {
                    // Clamped to 0.1–1.0, so the brush never becomes fully transparent: 0 is
                    // stored as 0.1 and 1.5 as 1.0.
                    _markerOpacity = Math.Max(0.1, Math.Min(1.0, value));
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(StrokeBrush));
                }
            }
        }

        public bool EnableSmoothDrawing
        {
            get => _enableSmoothDrawing;
            set
            {
                if (_enableSmoothDrawing != value)
                {
                    _enableSmoothDrawing = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets the color palette for the color picker.
        /// </summary>
        public IColorPalette ColorPalette { get; }
    }
}
