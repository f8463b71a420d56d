/*
 * Runs a two-way sync: view-model changes to the offset or text push a clamped offset into the
 * scroller, and user scrolling reports the new vertical offset back. A guard flag marks
 * programmatic scrolls so they are not echoed back as reports. Size changes, attachment to the
 * visual tree and data-context changes re-apply the offset, because extent and viewport are only
 * meaningful after layout; size and view-model changes also recompute padding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Teleprompter view for Kiosk mode.
/// Keeps the scroll position of KioskScrollViewer in sync with the view model's session offset
/// and adapts the horizontal text padding to the available width.
/// </summary>
public partial class StudioModeTeleprompter : UserControl
{
    private StudioModePanelViewModel? _viewModel;
    private ScrollViewer? _scrollViewer;
    /// <summary>
    /// True only while ApplySessionOffset sets the scroller offset, so OnScrollChanged skips
    /// reporting that programmatic scroll.
    /// </summary>
    private bool _isApplyingSessionOffset;

    public StudioModeTeleprompter()
    {
        InitializeComponent();
        _scrollViewer = this.FindControl<ScrollViewer>("KioskScrollViewer");
        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged += OnScrollChanged;
            _scrollViewer.SizeChanged += OnSizeChanged;
        }
        DataContextChanged += OnDataContextChanged;
        SizeChanged += OnSizeChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        // Picks up any data context already present; later changes arrive through
        // OnDataContextChanged.
        AttachToViewModel(DataContext as StudioModePanelViewModel);
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        UpdateHorizontalPadding();
        ApplySessionOffset();
    }

    private void UpdateHorizontalPadding()
    {
        if (_viewModel is null || _scrollViewer is null) return;
        var pad = _viewModel.KioskTeleprompterAppearance
            .ResolveHorizontalPadding(_scrollViewer.Bounds.Width);
        var textBlock = this.FindControl<TextBlock>("KioskTeleprompterText");
        if (textBlock is not null)
            textBlock.Margin = new Thickness(pad, 24, pad, 24);
    }

    private void OnDataContextChanged(object? sender, EventArgs eventArgs)
    {
        AttachToViewModel(DataContext as StudioModePanelViewModel);
    }

    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs eventArgs)
    {
        ApplySessionOffset();
    }

    private void AttachToViewModel(StudioModePanelViewModel? viewModel)
    {
        // Same instance, so there is no re-subscription; only the offset is re-applied.
        if (ReferenceEquals(_viewModel, viewModel))
        {
            ApplySessionOffset();
            return;
        }

        // Unsubscribe first so the previous view model no longer drives this control.
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        _viewModel = viewModel;
        if (_viewModel is not null)
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        ApplySessionOffset();
        UpdateHorizontalPadding();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName == nameof(StudioModePanelViewModel.KioskTeleprompterTextMargin))
        {
            UpdateHorizontalPadding();
            return;
        }
        // Any other property is ignored. A text change alters the extent, so the offset must be
        // re-clamped.
        if (eventArgs.PropertyName is not nameof(StudioModePanelViewModel.KioskTeleprompterOffset)
            and not nameof(StudioModePanelViewModel.KioskTeleprompterText))
            return;

        ApplySessionOffset();
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs eventArgs)
    {
        if (_isApplyingSessionOffset || _viewModel is null || _scrollViewer is null) return;
        _viewModel.ReportKioskTeleprompterOffset(_scrollViewer.Offset.Y);
    }

    private void ApplySessionOffset()
    {
        if (_viewModel is null || _scrollViewer is null) return;

        var desired = _viewModel.KioskTeleprompterOffset;
        // Before layout the viewport height is 0, so a positive offset would clamp to 0 and be
        // reported back, losing the stored position. A desired offset of 0 still proceeds.
        if (desired > 0 && _scrollViewer.Viewport.Height <= 0) return;

        // Example: extent 1000 and viewport 400 give a max of 600, so a desired 750 clamps to 600.
        var maxOffset = Math.Max(0, _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height);
        var clamped = Math.Clamp(desired, 0, maxOffset);

        _isApplyingSessionOffset = true;
        try { _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, clamped); }
        finally { _isApplyingSessionOffset = false; }

        // When clamping moved the value, for example 750 to 600, report the clamped value so the
        // view model matches what is shown.
        if (Math.Abs(clamped - desired) > 0.01)
            _viewModel.ReportKioskTeleprompterOffset(clamped);
    }
}
