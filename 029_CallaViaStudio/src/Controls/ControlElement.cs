/*
 * Wraps any Avalonia control in a Border placed on a Canvas and keeps its own canvas-space
 * rectangle, _bounds, as the element's geometry. Hit tests, selection-rectangle intersection and
 * the Bounds property all read _bounds. Move, Scale and UpdateBounds each replace _bounds first
 * and then copy it into Canvas.Left/Top (and Width/Height when the size changes), so the drawn
 * position follows the stored one. Selection is shown as a 2px border, and the interaction flag
 * switches hit testing on the wrapped child.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Interfaces;

namespace CallaVia.Studio.Controls
{
    public class ControlElement : Border, CallaVia.Studio.Domain.Animations.IAnimatableSlideElement, ISlideElement
    {
        /// <summary>
        /// Must stay equal to the Canvas position and Width/Height, because geometric queries read
        /// this field rather than the layout bounds.
        /// </summary>
        private Rect _bounds;
        private bool _interactionEnabled = false;
        /// <summary>
        /// Each instance starts with a new GUID string; the Id setter replaces it without any
        /// check.
        /// </summary>
        private string _id = Guid.NewGuid().ToString();
        public string Id
        {
            get => _id;
            set => _id = value;
        }
        private ElementAnimationMetadata _animationMetadata = new();
        public ElementAnimationMetadata AnimationMetadata
        {
            get => _animationMetadata;
            // Assigning null stores fresh default metadata, so the getter never returns null.
            set => _animationMetadata = value ?? new ElementAnimationMetadata();
        }
        public bool IsSelected { get; private set; } = false;
        public bool IsIncludedInCapture { get; set; } = true;

        public ControlElement(Control control, Rect bounds)
        {
            Child = control;
            _bounds = bounds;
            Width = bounds.Width;
            Height = bounds.Height;
            Canvas.SetLeft(this, bounds.X);
            Canvas.SetTop(this, bounds.Y);
            BorderBrush = null;
            BorderThickness = new Thickness(0);
        }

        public void SetSelection(bool selected)
        {
            IsSelected = selected;
            // While InkCanvas.IsCapturingForRecording is true, a selected element draws no border,
            // but IsSelected still records the selection.
            if (selected && !InkCanvas.IsCapturingForRecording)
            {
                BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#4D87CE"), 1);
                BorderThickness = new Thickness(2);
            }
            else
            {
                BorderBrush = null;
                BorderThickness = new Thickness(0);
            }
        }

        public void SetInteractionEnabled(bool enabled)
        {
            _interactionEnabled = enabled;
            // Only the child's hit-test visibility changes; if the child is not an InputElement,
            // just the flag is stored.
            if (Child is InputElement inputElement)
            {
                inputElement.IsHitTestVisible = enabled;
            }
        }

        public bool IsInteractionEnabled => _interactionEnabled;

        public void ToggleSelection()
        {
            SetSelection(!IsSelected);
        }

        public void ResetSelection()
        {
            SetSelection(false);
        }

        /// <summary>
        /// Draws nothing itself; the requested selection state is shown through the border.
        /// </summary>
        public void Draw(DrawingContext context, bool isSelected)
        {
            SetSelection(isSelected);
        }

        public Rect GetBounds()
        {
            return _bounds;
        }

        public bool Intersects(Rect selectionRect)
        {
            return _bounds.Intersects(selectionRect);
        }

        public bool HitTest(Point point)
        {
            return _bounds.Contains(point);
        }

        public void Move(Vector delta)
        {
            // Size is unchanged, so only Left/Top need updating, not Width/Height.
            _bounds = new Rect(_bounds.Position + delta, _bounds.Size);
            Canvas.SetLeft(this, _bounds.X);
            Canvas.SetTop(this, _bounds.Y);
        }

        public void Scale(Point center, double scaleFactor)
        {
            var topLeft = _bounds.TopLeft;
            var bottomRight = _bounds.BottomRight;

            // Each corner is scaled away from center, e.g. bounds (10,10)-(30,30), center (0,0),
            // factor 2 gives (20,20)-(60,60); a negative factor swaps the corners, and Normalize
            // restores a positive width and height.
            var vectorToTopLeft = (topLeft - center) * scaleFactor;
            var vectorToBottomRight = (bottomRight - center) * scaleFactor;

            topLeft = center + vectorToTopLeft;
            bottomRight = center + vectorToBottomRight;

            _bounds = new Rect(topLeft, bottomRight).Normalize();

            Width = _bounds.Width;
            Height = _bounds.Height;
            Canvas.SetLeft(this, _bounds.X);
            Canvas.SetTop(this, _bounds.Y);
        }

        public Control GetControl()
        {
            return Child;
        }

        public void UpdateBounds(Rect newBounds)
        {
            _bounds = newBounds;
            Width = newBounds.Width;
            Height = newBounds.Height;
            Canvas.SetLeft(this, newBounds.X);
            Canvas.SetTop(this, newBounds.Y);
        }

        // ISlideElement Implementation
        public Rect Bounds => _bounds;

        /// <summary>
        /// These explicit implementations forward to the Visual's own IsVisible and ZIndex, so
        /// setting them through the interface changes rendering directly.
        /// </summary>
        bool ISlideElement.IsVisible
        {
            get => base.IsVisible;
            set => base.IsVisible = value;
        }

        int ISlideElement.ZIndex
        {
            get => base.ZIndex;
            set => base.ZIndex = value;
        }
    }
}
