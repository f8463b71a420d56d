using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Controls;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Helpers;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Base view model for properties that are common to all elements
/// (opacity, visibility, include in capture, z-index)
/// </summary>
public class CommonElementPropertiesViewModel : BaseViewModel
{
    /// <summary>
    /// While true, property setters only store values for display; every Apply method returns
    /// early, so loading a selection never writes back to the elements it was read from.
    /// </summary>
    protected bool _suppressUpdates;
    protected IEnumerable<ISlideElement> SelectedElements => _selectedElements;
    private List<ISlideElement> _selectedElements = new();
    private double _opacity = 1.0;
    private bool _isVisible = true;
    private bool _isIncludedInCapture = true;
    private int _zIndex;
    private ElementAnimationType _animationType = ElementAnimationType.FadeIn;
    private int _animationDuration = 300;
    private int _animationDelay;
    private bool _animationEnabled = true;

    /// <summary>
    /// Gets / sets the opacity of the element (from 0 to 1)
    /// </summary>
    public double Opacity
    {
        get => _opacity;
        set
        {
            if (SetProperty(ref _opacity, Math.Clamp(value, 0, 1)))
            {
                ApplyOpacityChange();
            }
        }
    }

    /// <summary>
    /// Gets / sets whether the element is visible
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (SetProperty(ref _isVisible, value))
            {
                ApplyVisibilityChange();
            }
        }
    }

    /// <summary>
    /// Gets / sets whether the element is included in capture
    /// </summary>
    public bool IsIncludedInCapture
    {
        get => _isIncludedInCapture;
        set
        {
            if (SetProperty(ref _isIncludedInCapture, value))
            {
                ApplyIncludeInCaptureChange();
            }
        }
    }

    /// <summary>
    /// Gets / sets the Z-index of the element
    /// </summary>
    public int ZIndex
    {
        get => _zIndex;
        set
        {
            if (SetProperty(ref _zIndex, value))
            {
                ApplyZIndexChange();
            }
        }
    }

    /// <summary>
    /// Gets / sets the animation type for the element
    /// </summary>
    public ElementAnimationType AnimationType
    {
        get => _animationType;
        set
        {
            if (SetProperty(ref _animationType, value))
            {
                ApplyAnimationChange();
            }
        }
    }

    /// <summary>
    /// Gets / sets the animation duration in milliseconds
    /// </summary>
    public int AnimationDuration
    {
        get => _animationDuration;
        set
        {
            if (SetProperty(ref _animationDuration, value))
            {
                ApplyAnimationChange();
            }
        }
    }

    /// <summary>
    /// Gets / sets the animation delay in milliseconds
    /// </summary>
    public int AnimationDelay
    {
        get => _animationDelay;
        set
        {
            if (SetProperty(ref _animationDelay, value))
            {
                ApplyAnimationChange();
            }
        }
    }

    /// <summary>
    /// Gets / sets whether animation is enabled
    /// </summary>
    public bool AnimationEnabled
    {
        get => _animationEnabled;
        set
        {
            if (SetProperty(ref _animationEnabled, value))
            {
                ApplyAnimationChange();
            }
        }
    }

    /// <summary>
    /// Gets available animation types for binding
    /// </summary>
    public Array AnimationTypes => Enum.GetValues(typeof(ElementAnimationType));

    /// <summary>
    /// Updates selected elements
    /// </summary>
    public void UpdateSelectedElements(IEnumerable<ISlideElement> elements)
    {
        _suppressUpdates = true;
        try
        {
            // Copies the sequence so later enumeration sees a fixed selection even if the caller's
            // collection changes.
            _selectedElements = elements.ToList();
            
            if(_selectedElements.Count > 0)
            {
                var firstElement = _selectedElements[0];

                // Controls report opacity from the visual itself; non-control elements have no
                // opacity here, so Opacity keeps whatever value the previous selection left.
                if (firstElement is Control control)
                {
                    Opacity = control.Opacity;
                    IsVisible = control.IsVisible;
                    ZIndex = control.ZIndex;
                }
                else
                {
                    // For data elements, use the element properties
                    IsVisible = firstElement.IsVisible;
                    ZIndex = firstElement.ZIndex;
                }
                
                // With several elements selected, only the first one's values are shown; applying
                // a change then writes that value to all of them.
                IsIncludedInCapture = firstElement.IsIncludedInCapture;

                // Initialize animation properties from first element
                if (firstElement is IAnimatableSlideElement animatableElement)
                {
                    AnimationType = animatableElement.AnimationMetadata.AnimationType;
                    AnimationDuration = animatableElement.AnimationMetadata.Duration;
                    AnimationDelay = animatableElement.AnimationMetadata.Delay;
                    AnimationEnabled = animatableElement.AnimationMetadata.IsEnabled;
                }
            }
        }
        finally
        {
            // Reset in finally so an exception while reading an element cannot leave the panel
            // permanently ignoring edits.
            _suppressUpdates = false;
        }
    }

    /// <summary>
    /// Command to increase Z-index
    /// </summary>
    public ICommand BringForwardCommand => _bringForwardCommand ??= new Command(() => ChangeZIndex(1));
    private ICommand? _bringForwardCommand;

    /// <summary>
    /// Command to decrease Z-index
    /// </summary>
    public ICommand SendBackwardCommand => _sendBackwardCommand ??= new Command(() => ChangeZIndex(-1));
    private ICommand? _sendBackwardCommand;

    /// <summary>
    /// Shifts each element by the same delta, keeping their relative order: z-indexes 2 and 5
    /// become 3 and 6. The shown ZIndex then follows the first element; updates are suppressed
    /// while it is set, so the shifted values are kept.
    /// </summary>
    private void ChangeZIndex(int delta)
    {
        foreach (var element in _selectedElements)
        {
            element.ZIndex += delta;
        }

        if(_selectedElements.Count > 0)
        {
            _suppressUpdates = true;
            try
            {
                ZIndex = _selectedElements[0].ZIndex;
            }
            finally
            {
                _suppressUpdates = false;
            }
        }
    }

    private void ApplyOpacityChange()
    {
        if (_suppressUpdates) return;
        
        // Only controls receive opacity; other elements are skipped.
        foreach (var element in _selectedElements)
        {
            if (element is Control control)
            {
                control.Opacity = Opacity;
            }
        }
    }

    private void ApplyVisibilityChange()
    {
        if (_suppressUpdates) return;

        foreach (var element in _selectedElements)
        {
            // Update the element's IsVisible property
            element.IsVisible = IsVisible;

            // For UI elements, also update the visual
            if (element is Control control)
            {
                control.IsVisible = IsVisible;
            }
        }
    }

    private void ApplyIncludeInCaptureChange()
    {
        if (_suppressUpdates) return;
        
        foreach (var element in _selectedElements)
        {
            element.IsIncludedInCapture = IsIncludedInCapture;
        }
    }

    /// <summary>
    /// Unlike ChangeZIndex, this sets an absolute value, so all selected elements end up at the
    /// same z-index.
    /// </summary>
    private void ApplyZIndexChange()
    {
        if (_suppressUpdates) return;

        foreach (var element in _selectedElements)
        {
            element.ZIndex = ZIndex;

            // For UI elements, also update the visual
            if (element is Control control)
            {
                control.ZIndex = ZIndex;
            }
        }
    }

    private void ApplyAnimationChange()
    {
        if (_suppressUpdates) return;

        // Elements that are not animatable are skipped silently.
        foreach (var element in _selectedElements.OfType<IAnimatableSlideElement>())
        {
            // Passing the existing order back means editing type, duration, delay or enabled never
            // reorders the element within the slide's animation sequence.
            var order = element.AnimationMetadata.Order; // Keep existing order

            // Uses the backing fields, so all four current values are written together even when
            // only one of them changed.
            ElementAnimationHelper.SetElementAnimation(
                element,
                _animationType,
                _animationDuration,
                _animationDelay,
                order,
                _animationEnabled
            );
        }
    }
}
