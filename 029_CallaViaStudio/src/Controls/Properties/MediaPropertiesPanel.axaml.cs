/*
 * Drives the media playback controls for the selected scene element: play/pause, stop, a seek
 * slider, an elapsed/total time readout and a button to replace the media file. Playback binds
 * only while the control is attached and its DataContext is the same object as the selected
 * element's Properties. It then follows that element's ElementChanged and, through BindTransport,
 * the IMediaTransport exposed by its MediaSource. RefreshPlaybackUi recomputes every control and
 * starts or stops a 250 ms polling timer. Slider gestures set a scrubbing flag, seeks are awaited,
 * and _transportVersion, bumped on every unbind or transport swap, discards results from a
 * transport that is no longer current.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Material.Icons;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.MediaPicker;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class MediaPropertiesPanel : UserControl
{
    /// <summary>
    /// Polls the transport every 250 ms so the slider and time text advance. RefreshPlaybackUi
    /// starts it only while the transport reports playing and stops it otherwise.
    /// </summary>
    private readonly DispatcherTimer _playbackTimer;
    /// <summary>
    /// Kept so the ElementChanged handler is removed from the same instance it was added to, even
    /// after the selection has moved on.
    /// </summary>
    private SceneElement? _observedElement;
    private IMediaTransport? _transport;
    /// <summary>
    /// Set and cleared by the visual tree events. Rebinding, posted callbacks and button handlers
    /// all check it, so a detached panel does not bind or act on a transport.
    /// </summary>
    private bool _isAttached;
    /// <summary>
    /// True while the user drags the slider or holds a seek key. RefreshPlaybackUi then stops
    /// writing Value, so polling does not pull the thumb away from the user.
    /// </summary>
    private bool _isScrubbing;
    /// <summary>
    /// True while a SeekAsync is in flight. It disables the buttons and the slider and makes
    /// SeekFromSliderAsync reject a second seek.
    /// </summary>
    private bool _isSeeking;

    /// <summary>
    /// Version de transporte vigente. Permite invalidar operaciones iniciadas
    /// sobre un transporte cuando selección, clip, panel u origen cambian
    /// durante la espera.
    /// </summary>
    private long _transportVersion;

    public MediaPropertiesPanel()
    {
        InitializeComponent();

        if (this.FindControl<ComboBox>("StretchCombo") is { } stretchCombo)
        {
            stretchCombo.ItemsSource = DomainConverters.StretchOptions;
        }

        _playbackTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _playbackTimer.Tick += OnPlaybackTick;

        // Tunnel routing runs this before the slider's own pointer handling. handledEventsToo
        // keeps all four handlers firing even when the slider marks the event handled.
        PlaybackSeek.AddHandler(
            PointerPressedEvent,
            OnSeekPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        PlaybackSeek.AddHandler(
            PointerReleasedEvent,
            OnSeekPointerReleased,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        PlaybackSeek.AddHandler(
            KeyDownEvent,
            OnSeekKeyDown,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        PlaybackSeek.AddHandler(
            KeyUpEvent,
            OnSeekKeyUp,
            RoutingStrategies.Bubble,
            handledEventsToo: true);

        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private MediaProperties? Props => DataContext as MediaProperties;

    /// <summary>
    /// Resolved through the ancestor ElementPropertiesPanel's view model. It is null when the panel
    /// sits outside one or that view model has another type.
    /// </summary>
    private SceneElement? Element
        => (this.FindAncestorOfType<ElementPropertiesPanel>())?.DataContext
            is ElementPropertiesViewModel vm
            ? vm.SelectedElement
            : null;

    private void RefreshElementSpecificVisibility()
    {
        // A null element compares unequal to Camera, so the stretch section stays visible when no
        // element is resolved.
        StretchSection.IsVisible = Element?.Type != ElementType.Camera;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        RefreshElementSpecificVisibility();
        RebindPlayback();
    }

    private void OnAttachedToVisualTree(
        object? sender,
        VisualTreeAttachmentEventArgs e)
    {
        _isAttached = true;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        RefreshElementSpecificVisibility();
        RebindPlayback();
    }

    private void OnDetachedFromVisualTree(
        object? sender,
        VisualTreeAttachmentEventArgs e)
    {
        _isAttached = false;
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        UnbindPlayback();
    }

    /// <summary>
    /// The culture event may arrive off the UI thread. Refreshing re-reads the localized Play/Pause
    /// label.
    /// </summary>
    private void OnCultureChanged()
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            RefreshPlaybackUi();
            return;
        }

        Dispatcher.UIThread.Post(RefreshPlaybackUi);
    }

    private void RebindPlayback()
    {
        // Always unbinding first means a rebind never stacks a second ElementChanged or
        // TransportStateChanged subscription.
        UnbindPlayback();

        var element = Element;
        // The reference check binds only when this panel's DataContext really belongs to the
        // selected element, not some other element's properties.
        if (_isAttached && element is not null &&
            ReferenceEquals(element.Properties, Props))
        {
            _observedElement = element;
            element.ElementChanged += OnElementChanged;
            BindTransport();
            return;
        }

        // With nothing bound, the refresh shows disabled controls and "0:00 / 0:00".
        RefreshPlaybackUi();
    }

    private void UnbindPlayback()
    {
        // Bumping the version orphans any in-flight seek. Its finally block then skips resetting
        // _isSeeking, so the flags are reset here instead.
        _transportVersion++;
        _isScrubbing = false;
        _isSeeking = false;
        _playbackTimer.Stop();

        if (_observedElement is not null)
        {
            _observedElement.ElementChanged -= OnElementChanged;
        }
        _observedElement = null;

        if (_transport is not null)
        {
            _transport.TransportStateChanged -= OnTransportStateChanged;
        }
        _transport = null;
        PlaybackError.IsVisible = false;
        PlaybackError.Text = string.Empty;
    }

    private void OnElementChanged(
        SceneElement element,
        string property)
    {
        if (property != nameof(SceneElement.MediaSource))
        {
            return;
        }

        // Posted to the UI thread. By the time it runs the panel may be detached or observing
        // another element, so both are checked again.
        Dispatcher.UIThread.Post(() =>
        {
            if (_isAttached && ReferenceEquals(element, _observedElement))
            {
                BindTransport();
            }
        });
    }

    private void BindTransport()
    {
        // A MediaSource that does not implement IMediaTransport yields null, which drops the old
        // transport and leaves the controls disabled.
        var transport = _observedElement?.MediaSource as IMediaTransport;
        // When the transport is unchanged, flags and any shown error are kept and only the UI is
        // refreshed.
        if (!ReferenceEquals(_transport, transport))
        {
            _transportVersion++;
            _isScrubbing = false;
            _isSeeking = false;

            if (_transport is not null)
            {
                _transport.TransportStateChanged -= OnTransportStateChanged;
            }

            _transport = transport;

            if (_transport is not null)
            {
                _transport.TransportStateChanged += OnTransportStateChanged;
            }

            PlaybackError.IsVisible = false;
            PlaybackError.Text = string.Empty;
        }

        RefreshPlaybackUi();
    }

    private void OnTransportStateChanged()
    {
        Dispatcher.UIThread.Post(RefreshPlaybackUi);
    }

    private void OnPlaybackTick(object? sender, EventArgs e)
    {
        RefreshPlaybackUi();
    }

    /// <summary>
    /// Worked example: with duration 90 s and position 95 s, position is clamped to 90, the slider
    /// gets Maximum 90, and the text reads "1:30 / 1:30".
    /// </summary>
    private void RefreshPlaybackUi()
    {
        var transport = _transport;
        var available = _isAttached && transport is not null;

        PlayPauseButton.IsEnabled = available && !_isSeeking;
        StopButton.IsEnabled = available && !_isSeeking;

        // The null-forgiving accesses are sound because available implies transport is not null.
        var playing = available && transport!.IsPlaying;
        PlayPauseIcon.Kind = playing
            ? MaterialIconKind.Pause
            : MaterialIconKind.Play;
        PlayPauseText.Text = LocalizationManager.Instance.Get(
            playing ? "MediaPauseAction" : "MediaPlayAction");

        if (playing && !_playbackTimer.IsEnabled)
        {
            _playbackTimer.Start();
        }
        else if (!playing && _playbackTimer.IsEnabled)
        {
            _playbackTimer.Stop();
        }

        var duration = available ? transport!.Duration : TimeSpan.Zero;
        var position = available ? transport!.Position : TimeSpan.Zero;

        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }
        if (position < TimeSpan.Zero)
        {
            position = TimeSpan.Zero;
        }
        // Position is capped only when a positive duration is known. With zero duration the slider
        // is disabled anyway.
        if (duration > TimeSpan.Zero && position > duration)
        {
            position = duration;
        }

        PlaybackSeek.IsEnabled = available &&
                                 duration > TimeSpan.Zero &&
                                 !_isSeeking;

        if (!_isScrubbing && !_isSeeking)
        {
            // The lower bound of 1 keeps a positive slider range when duration is zero.
            PlaybackSeek.Maximum = Math.Max(1, duration.TotalSeconds);
            PlaybackSeek.Value = position.TotalSeconds;
        }

        // During a gesture or seek the text follows the slider thumb rather than the transport.
        var displayedPosition = _isScrubbing || _isSeeking
            ? TimeSpan.FromSeconds(PlaybackSeek.Value)
            : position;
        PlaybackTime.Text = string.Concat(
            FormatTime(displayedPosition),
            " / ",
            FormatTime(duration));
    }

    private void OnSeekPointerPressed(
        object? sender,
        PointerPressedEventArgs e)
    {
        if (PlaybackSeek.IsEnabled)
        {
            _isScrubbing = true;
        }
    }

    private void OnSeekPointerReleased(
        object? sender,
        PointerReleasedEventArgs e)
    {
        // A release with no matching press on an enabled slider does nothing.
        if (!_isScrubbing)
        {
            return;
        }

        _isScrubbing = false;
        _ = SeekFromSliderAsync();
    }

    private void OnSeekKeyUp(
        object? sender,
        KeyEventArgs e)
    {
        // Key up seeks even if key down did not set scrubbing. SeekFromSliderAsync applies its own
        // guards.
        if (e.Key is not (Key.Left or Key.Right or Key.PageUp or Key.PageDown or
                          Key.Home or Key.End))
        {
            return;
        }

        _isScrubbing = false;
        _ = SeekFromSliderAsync();
    }

    private void OnSeekKeyDown(
        object? sender,
        KeyEventArgs e)
    {
        if (e.Key is not (Key.Left or Key.Right or Key.PageUp or Key.PageDown or
                          Key.Home or Key.End))
        {
            return;
        }

        if (PlaybackSeek.IsEnabled)
        {
            _isScrubbing = true;
        }
    }

    /// <summary>
    /// Losing focus ends a gesture that never got a release or key up, so the pending position is
    /// committed.
    /// </summary>
    private void OnSeekLostFocus(
        object? sender,
        RoutedEventArgs e)
    {
        if (!_isScrubbing)
        {
            return;
        }

        _isScrubbing = false;
        _ = SeekFromSliderAsync();
    }

    private async Task SeekFromSliderAsync()
    {
        // The transport is captured locally so the await and its result stay tied to this instance
        // if the field is swapped.
        var transport = _transport;
        if (!_isAttached ||
            _isSeeking ||
            transport is null ||
            transport.Duration <= TimeSpan.Zero)
        {
            return;
        }

        // The version snapshot is compared after the await to detect a rebind, a detach or a
        // transport change in the meantime.
        var version = _transportVersion;
        // A slider value of 120 with a 90 s duration seeks to 90 s.
        var seconds = Math.Clamp(
            PlaybackSeek.Value,
            0,
            transport.Duration.TotalSeconds);

        // Setting the flag before awaiting disables the controls and blocks re-entrant seeks.
        _isSeeking = true;
        RefreshPlaybackUi();

        try
        {
            await transport.SeekAsync(TimeSpan.FromSeconds(seconds));

            if (version == _transportVersion)
            {
                PlaybackError.IsVisible = false;
                PlaybackError.Text = string.Empty;
            }
        }
        catch (Exception ex)
        {
            if (version == _transportVersion)
            {
                PlaybackError.Text = ex.Message;
                PlaybackError.IsVisible = true;
            }
        }
        finally
        {
            // When the version has moved on, the flags and error text already belong to the new
            // binding and are left alone.
            if (version == _transportVersion)
            {
                _isSeeking = false;
                RefreshPlaybackUi();
            }
        }
    }

    /// <summary>
    /// Examples: 75 s gives "1:15", and 3725 s gives "1:02:05". Under one hour, minutes are shown
    /// unpadded.
    /// </summary>
    private static string FormatTime(TimeSpan time)
        => time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:D2}:{time.Seconds:D2}"
            : $"{(int)time.TotalMinutes}:{time.Seconds:D2}";

    /// <summary>
    /// Exceptions from Play or Pause are shown in PlaybackError instead of propagating, and a
    /// successful call clears an earlier message.
    /// </summary>
    private void OnPlayPauseClick(object? sender, RoutedEventArgs e)
    {
        var transport = _transport;
        if (!_isAttached || transport is null)
        {
            return;
        }

        try
        {
            if (transport.IsPlaying)
            {
                transport.Pause();
            }
            else
            {
                transport.Play();
            }

            PlaybackError.IsVisible = false;
            PlaybackError.Text = string.Empty;
        }
        catch (Exception ex)
        {
            PlaybackError.Text = ex.Message;
            PlaybackError.IsVisible = true;
        }

        RefreshPlaybackUi();
    }

    private void OnStopClick(object? sender, RoutedEventArgs e)
    {
        var transport = _transport;
        if (!_isAttached || transport is null)
        {
            return;
        }

        try
        {
            transport.Stop();
            PlaybackError.IsVisible = false;
            PlaybackError.Text = string.Empty;
        }
        catch (Exception ex)
        {
            PlaybackError.Text = ex.Message;
            PlaybackError.IsVisible = true;
        }

        RefreshPlaybackUi();
    }

    private void OnSelectMediaFileClick(object? sender, RoutedEventArgs e)
    {
        var properties = Props;
        // App.Services may be null, in which case no view model is resolved and the click does
        // nothing.
        var provider = App.Services;
        var viewModel = provider?.GetService<MainViewModel>();
        if (properties is null || viewModel is null)
        {
            return;
        }

        var scene = viewModel.Project?.Project?.CurrentScene;
        // The target is looked up among the selected elements by matching its Properties to this
        // panel's DataContext.
        var element = viewModel.Selection.SelectedElements
            .FirstOrDefault(candidate => ReferenceEquals(candidate.Properties, properties));
        if (scene is null || element is null)
        {
            return;
        }

        // The owner is this control's top-level when that is a Window, otherwise the desktop main
        // window. It can be null.
        var owner = TopLevel.GetTopLevel(this) as Window ??
                    (Application.Current?.ApplicationLifetime as
                        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        var launcher = provider?.GetService<MediaPickerLauncher>();
        // Only Video and Camera elements open the picker, and only when a launcher is registered.
        // Otherwise the click has no effect.
        if (element.Type is ElementType.Video or ElementType.Camera &&
            launcher is not null)
        {
            launcher.OpenForReplace(
                viewModel,
                scene,
                element,
                properties,
                owner);
        }
    }
}
