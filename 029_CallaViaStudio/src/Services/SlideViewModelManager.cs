using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CallaVia.Studio.Domain.Presentation;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>
/// Manages SlideItemViewModel instances and handles updates when presentation changes
/// </summary>
public class SlideViewModelManager : IDisposable
{
    private CallaVia.Studio.Domain.Presentation.Presentation? _presentation;
    /// <summary>
    /// Keyed by slide id, so a view model survives reordering and only its index and selection are
    /// refreshed.
    /// </summary>
    private readonly Dictionary<Guid, SlideItemViewModel> _slideViewModels = new();
    
    /// <summary>
    /// Sets the presentation to track
    /// </summary>
    public void SetPresentation(CallaVia.Studio.Domain.Presentation.Presentation? presentation)
    {
        // Unsubscribe from old presentation
        if (_presentation != null)
        {
            _presentation.SlideNavigated -= OnSlideNavigated;
            _presentation.PropertyChanged -= OnPresentationPropertyChanged;
        }
        
        _presentation = presentation;
        
        // Subscribe to new presentation
        if (_presentation != null)
        {
            _presentation.SlideNavigated += OnSlideNavigated;
            _presentation.PropertyChanged += OnPresentationPropertyChanged;
            
            // Initial sync
            InitializeSlideViewModels();
        }
        else
        {
            ClearCache();
        }
    }
    
    /// <summary>
    /// Gets all slide item view models (cached)
    /// </summary>
    public IEnumerable<SlideItemViewModel> GetSlideItems()
    {
        if (_presentation == null)
            return Enumerable.Empty<SlideItemViewModel>();
            
        // ToList forces every entry to be created or refreshed now, not lazily on each later
        // enumeration.
        return _presentation.Slides
            .Select((slide, index) => GetOrCreateSlideViewModel(slide, index))
            .ToList();
    }
    
    /// <summary>
    /// Gets or creates a SlideItemViewModel for the given slide
    /// </summary>
    private SlideItemViewModel GetOrCreateSlideViewModel(Slide slide, int index)
    {
        // Try to get existing ViewModel
        if (_slideViewModels.TryGetValue(slide.Metadata.Id, out var existingViewModel))
        {
            // Update existing ViewModel
            existingViewModel.UpdateState(
                index,
                index == (_presentation?.CurrentSlideIndex ?? -1),
                string.IsNullOrEmpty(slide.Metadata.Title) ? $"Слайд {index + 1}" : slide.Metadata.Title,
                slide.Elements.Count
            );
            return existingViewModel;
        }
        
        // Create new ViewModel
        var newViewModel = new SlideItemViewModel(slide)
        {
            Index = index,
            IsSelected = index == (_presentation?.CurrentSlideIndex ?? -1),
            Title = string.IsNullOrEmpty(slide.Metadata.Title) ? $"Слайд {index + 1}" : slide.Metadata.Title,
            ElementCount = slide.Elements.Count
        };
        
        // Cache it
        _slideViewModels[slide.Metadata.Id] = newViewModel;
        
        return newViewModel;
    }
    
    /// <summary>
    /// Initializes all slide view models
    /// </summary>
    private void InitializeSlideViewModels()
    {
        // Cleared first so view models of slides from a previous presentation never leak into this
        // one.
        ClearCache();
        
        // Null-conditional also covers a cleared presentation; Slides itself being null leaves the
        // cache empty.
        if (_presentation?.Slides == null) return;
        
        foreach (var (slide, index) in _presentation.Slides.Select((s, i) => (s, i)))
        {
            GetOrCreateSlideViewModel(slide, index);
        }
    }
    
    /// <summary>
    /// Called when slide navigation occurs
    /// </summary>
    private void OnSlideNavigated(object? sender, SlideNavigationEvent e)
    {
        // Update selection states
        if (e.PreviousIndex >= 0 && _presentation?.Slides.Count > e.PreviousIndex)
        {
            var previousSlide = _presentation.Slides[e.PreviousIndex];
            // A slide that has not had a view model created yet is skipped; its selection is set
            // when it is next built by GetSlideItems.
            if (_slideViewModels.TryGetValue(previousSlide.Metadata.Id, out var previousViewModel))
            {
                previousViewModel.IsSelected = false;
            }
        }
        
        if (e.CurrentIndex >= 0 && _presentation?.Slides.Count > e.CurrentIndex)
        {
            var currentSlide = _presentation.Slides[e.CurrentIndex];
            if (_slideViewModels.TryGetValue(currentSlide.Metadata.Id, out var currentViewModel))
            {
                currentViewModel.IsSelected = true;
            }
        }
    }
    
    /// <summary>
    /// Called when presentation property changes
    /// </summary>
    private void OnPresentationPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }
    
    /// <summary>
    /// Clears the ViewModel cache
    /// </summary>
    private void ClearCache()
    {
        _slideViewModels.Clear();
    }
    
    /// <summary>
    /// Cleanup resources
    /// </summary>
    public void Dispose()
    {
        // Detaches both handlers from the current presentation so it no longer keeps this manager
        // alive.
        SetPresentation(null);
        ClearCache();
    }
}
