/*
 * Drives a teleprompter panel from a TeleprompterViewModel. Button clicks call view-model methods.
 * The view listens to the model's PropertyChanged to redraw the play/pause icon, the mirror flip,
 * the mirror button colour and the scroll offset. While IsPlaying is true, a 50 ms DispatcherTimer
 * advances the ScrollViewer and writes each new offset back to ScrollPosition, so the view and the
 * model share one position. Spacer heights track the control's height on every resize, and
 * subscriptions are added on data-context change and on load, then dropped with the timer on
 * unload.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.ComponentModel;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

public partial class TeleprompterView : UserControl
{
    /// <summary>
    /// Created lazily by the first StartScrollAnimation and set to null on unload, so the next
    /// start after a reload builds a fresh timer.
    /// </summary>
    private DispatcherTimer? _animationTimer;

    public TeleprompterView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        SizeChanged += OnSizeChanged;
    }

    public TeleprompterView(TeleprompterViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Only a TeleprompterViewModel context is wired up; any other context leaves the view as
        // it was.
        if (DataContext is TeleprompterViewModel vm)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
            UpdateVisualState();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties affect the view; changes to any other property are ignored
        // here.
        if (e.PropertyName == nameof(TeleprompterViewModel.IsPlaying))
        {
            UpdatePlayPauseIcon();
            UpdateScrollAnimation();
        }
        else if (e.PropertyName == nameof(TeleprompterViewModel.IsMirrored))
        {
            UpdateMirrorTransform();
            UpdateMirrorButtonBackground();
        }
        else if (e.PropertyName == nameof(TeleprompterViewModel.ScrollPosition))
        {
            UpdateScrollPosition();
        }
    }

    /// <summary>
    /// Pushes every piece of model state into the controls at once, used whenever a model is first
    /// attached or the control is loaded.
    /// </summary>
    private void UpdateVisualState()
    {
        UpdatePlayPauseIcon();
        UpdateMirrorTransform();
        UpdateMirrorButtonBackground();
        UpdateScrollAnimation();
        UpdateScrollPosition();
        UpdateSpacerSizes();
    }

    private void UpdatePlayPauseIcon()
    {
        if (DataContext is TeleprompterViewModel vm && PlayPauseIcon != null)
        {
            // One geometry is shown while playing and the other while stopped, so the icon always
            // reflects the current state.
            PlayPauseIcon.Data = vm.IsPlaying
                ? Geometry.Parse("M6 19h4V5H6v14zm8-14v14h4V5h-4z")
                : Geometry.Parse("M8 5v14l11-7z");
        }
    }

    private void UpdateMirrorTransform()
    {
        if (DataContext is TeleprompterViewModel vm && TeleprompterText != null)
        {
            if (vm.IsMirrored)
            {
                // Используем горизонтальную трансформацию для отзеркаливания текста слева направо
                var transform = new ScaleTransform(-1, 1); // Отражаем по X, оставляем по Y без изменений
                TeleprompterText.RenderTransform = transform;
                TeleprompterText.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            }
            else
            {
                // Clearing the transform removes the flip; the origin is left set, which has no
                // effect without a transform.
                TeleprompterText.RenderTransform = null;
            }
        }
    }

    private void UpdateMirrorButtonBackground()
    {
        if (DataContext is TeleprompterViewModel vm && MirrorButton != null)
        {
            // Меняем цвет фона кнопки зеркального отображения в зависимости от состояния
            MirrorButton.Background = vm.IsMirrored
                ? new SolidColorBrush(Color.FromRgb(70, 130, 180), 1) // SteelBlue - активное состояние
                : new SolidColorBrush(Color.FromArgb(34, 255, 255, 255), 1); // Полупрозрачный белый - обычное состояние
        }
    }

    private void UpdateScrollAnimation()
    {
        if (DataContext is TeleprompterViewModel vm)
        {
            if (vm.IsPlaying)
            {
                StartScrollAnimation();
            }
            else
            {
                StopScrollAnimation();
            }
        }
    }

    private void StartScrollAnimation()
    {
        // The timer and its Tick handler are made only once, so repeated starts do not add extra
        // handlers.
        if (_animationTimer == null)
        {
            _animationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _animationTimer.Tick += OnAnimationTick;
        }
        _animationTimer.Start();
    }

    private void StopScrollAnimation()
    {
        _animationTimer?.Stop();
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        if (DataContext is TeleprompterViewModel vm && ScrollViewer != null)
        {
            // Прокручиваем на основе скорости
            var offset = ScrollViewer.Offset;
            // The step is twice ScrollSpeed per tick; with ScrollSpeed 3 that is 6 units every 50
            // ms, or 120 units per second.
            var newOffset = offset.Y + (vm.ScrollSpeed * 2);
            ScrollViewer.Offset = new Vector(ScrollViewer.Offset.X, newOffset);
            // Writing back keeps the model's position in step; if the model raises PropertyChanged
            // for it, UpdateScrollPosition sets the same offset again.
            vm.ScrollPosition = newOffset;
        }
    }

    private void UpdateScrollPosition()
    {
        if (DataContext is TeleprompterViewModel vm && ScrollViewer != null)
        {
            // Only the vertical offset comes from the model; the horizontal offset is kept.
            ScrollViewer.Offset = new Vector(ScrollViewer.Offset.X, vm.ScrollPosition);
        }
    }

    /// <summary>
    /// Like the other click handlers, this only forwards to the model, and the view then updates
    /// through PropertyChanged.
    /// </summary>
    private void OnPlayPauseClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TeleprompterViewModel vm)
        {
            vm.TogglePlay();
        }
    }

    private void OnResetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TeleprompterViewModel vm)
        {
            vm.ResetScroll();
        }
    }

    private void OnIncreaseSpeedClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TeleprompterViewModel vm)
        {
            vm.IncreaseSpeed();
        }
    }

    private void OnDecreaseSpeedClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TeleprompterViewModel vm)
        {
            vm.DecreaseSpeed();
        }
    }

    private void OnIncreaseFontClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TeleprompterViewModel vm)
        {
            vm.IncreaseFontSize();
        }
    }

    private void OnDecreaseFontClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TeleprompterViewModel vm)
        {
            vm.DecreaseFontSize();
        }
    }

    private void OnMirrorClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TeleprompterViewModel vm)
        {
            vm.ToggleMirror();
        }
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateSpacerSizes();
    }

    private void UpdateSpacerSizes()
    {
        if (TopSpacer != null && BottomSpacer != null)
        {
            // Используем фиксированные пропорции независимо от длины текста
            var parentHeight = this.Bounds.Height;
            // Bounds.Height is 0 before the first layout, so sizing waits for a real height.
            if (parentHeight > 0)
            {
                // For a 1000-unit control this gives 400 top and 600 bottom; for 200 it gives 100
                // and 120, because the minimum is 100.
                TopSpacer.Height = Math.Max(100, parentHeight * 0.4); // 40% высоты
                BottomSpacer.Height = Math.Max(100, parentHeight * 0.6); // 60% высоты для нижней границы
            }
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Removing before adding keeps a single handler, since the constructor already attached
        // one and a reload attaches again.
        SizeChanged -= OnSizeChanged;
        SizeChanged += OnSizeChanged;

        if (DataContext is TeleprompterViewModel vm)
        {
            // The constructor path may already have subscribed through OnDataContextChanged, so
            // the handler is removed first to avoid running it twice per change.
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.PropertyChanged += OnViewModelPropertyChanged;
            UpdateVisualState();
        }
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        StopScrollAnimation();
        _animationTimer?.Stop();
        // Dropping the reference means the stopped timer is not reused; OnLoaded can later start a
        // new one through UpdateVisualState.
        _animationTimer = null;
        SizeChanged -= OnSizeChanged;

        if (DataContext is TeleprompterViewModel vm)
        {
            vm.PropertyChanged -= OnViewModelPropertyChanged;
        }
    }
}
