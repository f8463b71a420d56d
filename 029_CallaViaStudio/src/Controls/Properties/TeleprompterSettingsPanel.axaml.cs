/*
 * Hosts the teleprompter settings editor and passes its button clicks to the view models in its
 * data context. Horizontal padding slider changes are not written straight to the model. Each
 * change records the target view model and value, then restarts a 50 ms timer, so a drag ends in a
 * single write. The pending value is committed when the timer fires, when the panel leaves the
 * visual tree, or when the panel's or padding editor's data context changes, so an edit is neither
 * lost nor applied to a different model.
 */
namespace CallaVia.Studio.Controls.Properties;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using CallaVia.Studio.ViewModels;

/// <summary>
/// Reusable teleprompter settings editor for the Properties panel.
/// State is owned by the bound teleprompter view model.
/// </summary>
public partial class TeleprompterSettingsPanel : UserControl
{
    public static readonly StyledProperty<bool> IsToolPanelProperty =
        AvaloniaProperty.Register<TeleprompterSettingsPanel, bool>(
            nameof(IsToolPanel),
            defaultValue: false);

    public static readonly StyledProperty<bool> ShowTextEditorProperty =
        AvaloniaProperty.Register<TeleprompterSettingsPanel, bool>(
            nameof(ShowTextEditor),
            defaultValue: true);

    public bool IsToolPanel
    {
        get => GetValue(IsToolPanelProperty);
        set => SetValue(IsToolPanelProperty, value);
    }

    public bool ShowTextEditor
    {
        get => GetValue(ShowTextEditorProperty);
        set => SetValue(ShowTextEditorProperty, value);
    }

    /// <summary>
    /// Restarted on every slider change, so it fires only after 50 ms with no further movement.
    /// </summary>
    private readonly DispatcherTimer _paddingEditTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(50),
    };
    /// <summary>
    /// Model that the pending value belongs to, captured at change time so a later context switch
    /// still writes to the original model; null means nothing is waiting.
    /// </summary>
    private GlobalTeleprompterViewModel? _pendingPaddingTarget;
    private double _pendingPaddingPercent;

    public TeleprompterSettingsPanel()
    {
        InitializeComponent();
        HorizontalPaddingSlider.PropertyChanged += OnPaddingSliderChanged;
        _paddingEditTimer.Tick += OnPaddingEditTick;
        DetachedFromVisualTree += OnPanelDetached;
        DataContextChanged += OnPanelContextChanged;
        HorizontalPaddingEditor.DataContextChanged += OnPanelContextChanged;
    }

    private void OnPaddingSliderChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property != RangeBase.ValueProperty
            || HorizontalPaddingSlider.DataContext is not GlobalTeleprompterViewModel target)
        {
            return;
        }

        // If the slider matches the model again, for example after being dragged back to the
        // stored value, a pending write for that same model is dropped instead of committed.
        if (HorizontalPaddingSlider.Value == target.HorizontalPaddingPercent)
        {
            if (ReferenceEquals(_pendingPaddingTarget, target))
            {
                _paddingEditTimer.Stop();
                _pendingPaddingTarget = null;
            }

            return;
        }

        _pendingPaddingTarget = target;
        _pendingPaddingPercent = HorizontalPaddingSlider.Value;
        // Stopping before starting restarts the full interval instead of keeping the earlier
        // deadline.
        _paddingEditTimer.Stop();
        _paddingEditTimer.Start();
    }

    private void OnPaddingEditTick(object? sender, EventArgs args) => CommitPendingPadding();

    private void OnPanelDetached(object? sender, VisualTreeAttachmentEventArgs args) =>
        CommitPendingPadding();

    private void OnPanelContextChanged(object? sender, EventArgs args) =>
        CommitPendingPadding();

    private void CommitPendingPadding()
    {
        // The timer is stopped and the target cleared before the write, so a second trigger, such
        // as a detach right after a tick, writes nothing.
        _paddingEditTimer.Stop();
        var target = _pendingPaddingTarget;
        _pendingPaddingTarget = null;
        if (target is not null)
        {
            target.HorizontalPaddingPercent = _pendingPaddingPercent;
        }
    }

    internal void FocusTeleprompterSettings()
    {
        // Does nothing while the panel or one of its ancestors is hidden.
        if (!IsEffectivelyVisible)
        {
            return;
        }

        TeleprompterTextEditor.Focus();
        // Keeps the horizontal offset and uses the card's Y bound as the vertical offset.
        SettingsScroller.Offset = new Vector(
            SettingsScroller.Offset.X, GlobalTeleprompterCard.Bounds.Y);
    }

    private void OnTeleprompterPlaybackClick(object? sender, RoutedEventArgs args)
    {
        if (DataContext is ProjectPropertiesViewModel viewModel)
        {
            viewModel.Teleprompter.TogglePlayback();
        }
    }

    private void OnTeleprompterResetClick(object? sender, RoutedEventArgs args)
    {
        if (DataContext is ProjectPropertiesViewModel viewModel)
        {
            viewModel.GlobalTeleprompter.ResetScroll();
        }
    }

    private void OnAlignmentClick(object? sender, RoutedEventArgs args)
    {
        // The alignment comes from the button's Tag. Clicks from buttons without a TextAlignment
        // tag, or not bound to a global teleprompter model, are ignored.
        if (sender is ToggleButton { Tag: TextAlignment alignment} button
            && button.DataContext is GlobalTeleprompterViewModel teleprompter)
        {
            teleprompter.TextAlignment = alignment;
        }
    }
}
