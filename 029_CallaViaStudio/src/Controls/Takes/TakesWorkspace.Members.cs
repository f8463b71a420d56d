/*
 * Connects the takes workspace to its view model, the preview controller, the caption preview and
 * the subtitle job coordinator, and builds its layout in code. Selection changes and preview
 * requests go to ShowTakeAsync, which loads a take into the preview and then its captions, with
 * _shownTake telling whether a finished load is still current. Job updates are posted to the UI
 * thread, where they refresh the matching take and, for the shown take once a job completes, its
 * captions. Button actions go through RunTakeActionAsync, which runs one at a time using
 * IsTakeActionBusy, the same property that disables the setup area.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Services.Dubbing;
using CallaVia.Studio.Services.StudyMaterials;
using CallaVia.Studio.Services.Subtitles;
using CallaVia.Studio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CallaVia.Studio.Controls.Takes;

/// <summary>
/// The takes workspace: the list of takes on the left; on the right the preview with its transport,
/// waveform and captions, then the subtitle, dubbing and study-material actions for the selected take.
/// </summary>
public partial class TakesWorkspace
{
    /// <summary>
    /// The take last sent to the preview; it lets a repeated selection of the same take be skipped
    /// and lets a slow load see that it was superseded. SuspendAsync sets it to null so the next
    /// resume reloads.
    /// </summary>
    private RecordedTakeItem? _shownTake;
    /// <summary>
    /// Taken from the app services once; it stays null when there are no services or no
    /// coordinator, and RequireJobs then throws for subtitle actions.
    /// </summary>
    private SubtitleJobCoordinator? _jobs;

    public RecordedTakesViewModel? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public bool AreSubtitlesVisible
    {
        get => GetValue(AreSubtitlesVisibleProperty);
        set => SetValue(AreSubtitlesVisibleProperty, value);
    }

    public TakePreviewController Preview => _playback.Controller;

    public TakeSubtitlePreview Subtitles => _playback.Subtitles;

    /// <summary>
    /// The previous view model is unsubscribed before the switch, so only one view model drives the
    /// workspace; rebinding the same instance leaves it subscribed exactly once.
    /// </summary>
    public void Bind(RecordedTakesViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        if (ViewModel is { } previous)
        {
            previous.PreviewRequested -= OnPreviewRequested;
            previous.PropertyChanged -= OnViewModelPropertyChanged;
        }
        ViewModel = viewModel;
        viewModel.PreviewRequested += OnPreviewRequested;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>Stops the preview and keeps its place; the workspace takes no shortcuts meanwhile.</summary>
    public async Task SuspendAsync()
    {
        Deactivate();
        // Clearing _shownTake makes the next ShowTakeAsync reload even the same take, and
        // selecting no file clears the captions.
        _shownTake = null;
        await Preview.SuspendAsync();
        await Subtitles.SelectAsync(null);
    }

    /// <summary>
    /// Takes shortcuts again and reopens the selected take (the newest when none is selected);
    /// <paramref name="refreshVisibleTakes"/> re-reads each listed take's subtitle files first.
    /// </summary>
    public async Task ResumeAsync(bool refreshVisibleTakes)
    {
        Activate();
        var viewModel = ViewModel;
        if (viewModel == null)
            return;
        // All snapshots are refreshed in parallel and finish before a take is shown, so the shown
        // take reflects the files as re-read.
        if (refreshVisibleTakes)
            await Task.WhenAll(viewModel.Takes.Select(take => take.RefreshArtifactSnapshotAsync()));
        // Assigns only when nothing is selected; an empty list leaves the selection null and
        // nothing is shown. If the property-changed handler already showed the take, the call
        // below returns early because _shownTake matches.
        viewModel.SelectedTake ??= viewModel.Takes.FirstOrDefault();
        if (viewModel.SelectedTake is { } selected)
            await ShowTakeAsync(selected, force: false);
    }

    /// <summary>
    /// Subscribes to position changes and job updates and starts with no caption file selected.
    /// </summary>
    private Task InitializePreviewAsync()
    {
        Preview.PropertyChanged += OnPreviewPropertyChanged;
        _jobs = App.Services?.GetService<SubtitleJobCoordinator>();
        if (_jobs != null)
            _jobs.JobChanged += OnSubtitleJobChanged;
        return Subtitles.SelectAsync(null);
    }

    private void OnPreviewPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every position change is passed on to the caption preview; other preview properties are
        // ignored.
        if (e.PropertyName == nameof(TakePreviewController.Position))
            Subtitles.UpdatePosition(Preview.Position);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Selection changes are ignored while inactive or when the selection is cleared, and force
        // false skips a take already shown.
        if (e.PropertyName == nameof(RecordedTakesViewModel.SelectedTake) && _active
            && ViewModel?.SelectedTake is { } take)
            _ = ShowTakeAsync(take, force: false);
    }

    private void OnPreviewRequested(RecordedTakeItem take)
    {
        // An explicit preview request reloads even the take already shown.
        if (_active)
            _ = ShowTakeAsync(take, force: true);
    }

    /// <summary>Job updates come from the coordinator's worker; they reach the take on the UI thread.</summary>
    private void OnSubtitleJobChanged(SubtitleJobSnapshot snapshot)
        => Dispatcher.UIThread.Post(async () =>
        {
            // Takes are matched by exact, case-sensitive path, and updates for files that aren't
            // listed are dropped.
            var take = ViewModel?.Takes.FirstOrDefault(item =>
                string.Equals(item.FilePath, snapshot.VideoPath, StringComparison.Ordinal));
            if (take == null)
                return;
            try
            {
                await take.ApplyJobSnapshotAsync(snapshot);
                // Captions reload only for the shown take and only once its job has completed,
                // reading embedded streams when the take allows viewing subtitles.
                if (ReferenceEquals(take, _shownTake) && snapshot.State == SubtitleJobState.Completed)
                    await Subtitles.SelectAsync(take.FilePath, readEmbedded: take.CanViewSubtitles);
            }
            catch (Exception exception)
            {
                // The posted lambda has no caller to observe its failures, so they are logged
                // here.
                DiagnosticsLogger.Error(nameof(TakesWorkspace), exception);
            }
        });

    private async Task ShowTakeAsync(RecordedTakeItem take, bool force)
    {
        if (!force && ReferenceEquals(take, _shownTake))
            return;
        _shownTake = take;
        try
        {
            await Preview.SelectAsync(take);
            // Another selection may have replaced _shownTake while the preview was loading; then
            // this call stops, so a slower load cannot put its captions over the newer take.
            if (ReferenceEquals(take, _shownTake))
                await Subtitles.SelectAsync(take.FilePath, readEmbedded: take.CanViewSubtitles);
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(TakesWorkspace), exception);
        }
    }

    /// <summary>
    /// Event handlers must be async void; RunTakeActionAsync catches failures, including
    /// RequireJobs throwing, so none reaches the dispatcher.
    /// </summary>
    private async void OnCreateSubtitlesClick(object? sender, RoutedEventArgs e)
        => await RunTakeActionAsync(take => RequireJobs().GenerateSubtitlesAsync(take.FilePath));

    private async void OnAttachSoftSubsClick(object? sender, RoutedEventArgs e)
        => await RunTakeActionAsync(take => RequireJobs().AttachSoftSubsAsync(take.FilePath));

    /// <summary>
    /// Viewing turns on both the cue list and the caption line and reads embedded streams whatever
    /// CanViewSubtitles says.
    /// </summary>
    private async void OnViewSubtitlesClick(object? sender, RoutedEventArgs e)
        => await RunTakeActionAsync(async take =>
        {
            AreSubtitlesVisible = true;
            Subtitles.ShowCaptions = true;
            await Subtitles.SelectAsync(take.FilePath, readEmbedded: true);
        });

    private async void OnDubbingClick(object? sender, RoutedEventArgs e)
        => await RunTakeActionAsync(take =>
        {
            App.Services.GetRequiredService<DubbingWizardLauncher>().OpenForRecording(MainOwner(), take.FilePath);
            return Task.CompletedTask;
        });

    private async void OnStudyMaterialsClick(object? sender, RoutedEventArgs e)
        => await RunTakeActionAsync(take =>
        {
            App.Services.GetRequiredService<StudyMaterialsWizardLauncher>().OpenForRecording(MainOwner(), take.FilePath);
            return Task.CompletedTask;
        });

    /// <summary>
    /// Runs one action on the selected take; actions don't overlap, and a failure is logged and
    /// left on the take's subtitle status by the job itself.
    /// </summary>
    private async Task RunTakeActionAsync(Func<RecordedTakeItem, Task> action)
    {
        // A click while an action is running, or with nothing selected, does nothing. The take is
        // captured once, so a selection change during the action doesn't redirect it.
        if (GetValue(IsTakeActionBusyProperty) || ViewModel?.SelectedTake is not { } take)
            return;
        SetValue(IsTakeActionBusyProperty, true);
        try
        {
            await action(take);
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(TakesWorkspace), exception);
        }
        finally
        {
            // Reset in finally so that a failed action cannot leave the setup area disabled.
            SetValue(IsTakeActionBusyProperty, false);
        }
    }

    private SubtitleJobCoordinator RequireJobs()
        => _jobs ?? throw new InvalidOperationException("Subtitle jobs are not available.");

    /// <summary>The wizards open as dialogs of the takes window, through the main window that owns it.</summary>
    private static Window MainOwner()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow
           ?? throw new InvalidOperationException("The main window is not open.");

    /// <summary>
    /// Builds the visual tree in a name scope rooted at the workspace, so TakesList and
    /// TakeSeekSlider can be found by name. Bindings name their sources: the workspace for
    /// view-model paths, and the preview controller or caption preview for transport and captions.
    /// The seek slider only receives Position one way, so a drag reaches the preview through the
    /// ValueChanged check. The layout is a 320-pixel list column beside a scrolling column holding
    /// the preview and then the setup area.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        NameScope.SetNameScope(this, nameScope);

        var takesList = new ListBox { Name = "TakesList", ItemTemplate = TakeCardTemplate };
        nameScope.Register(takesList.Name, takesList);
        takesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ViewModel.Takes") { Source = this });
        takesList.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding("ViewModel.SelectedTake") { Source = this, Mode = BindingMode.TwoWay });

        var preview = new StackPanel { Spacing = 8 };
        var player = new ContentControl { MinHeight = 240, Background = Brushes.Black };
        player.Bind(ContentProperty, new Binding(nameof(TakePreviewController.Player)) { Source = Preview });
        preview.Children.Add(player);

        var caption = new TextBlock { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
        caption.Bind(TextBlock.TextProperty, new Binding(nameof(TakeSubtitlePreview.CurrentText)) { Source = Subtitles });
        caption.Bind(IsVisibleProperty, new Binding(nameof(TakeSubtitlePreview.HasCurrentText)) { Source = Subtitles });
        preview.Children.Add(caption);

        var seek = new Slider { Name = "TakeSeekSlider", Minimum = 0 };
        nameScope.Register(seek.Name, seek);
        seek.Bind(RangeBase.MaximumProperty, new Binding(nameof(TakePreviewController.Duration)) { Source = Preview });
        seek.Bind(RangeBase.ValueProperty, new Binding(nameof(TakePreviewController.Position)) { Source = Preview, Mode = BindingMode.OneWay });
        seek.Bind(IsEnabledProperty, new Binding(nameof(TakePreviewController.CanSeek)) { Source = Preview });
        // The preview moves the thumb too; only a value it did not set is a seek.
        seek.ValueChanged += async (_, args) =>
        {
            if (Math.Abs(args.NewValue - Preview.Position) > 0.001)
                await Preview.SeekAsync(args.NewValue);
        };
        preview.Children.Add(seek);

        var transport = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        transport.Children.Add(TransportButton(MaterialIconKind.SkipPrevious, () => Preview.StepAsync(-1)));
        transport.Children.Add(TransportButton(MaterialIconKind.PlayPause, Preview.TogglePlaybackAsync));
        transport.Children.Add(TransportButton(MaterialIconKind.SkipNext, () => Preview.StepAsync(1)));
        var time = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        time.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} / {1}",
            Bindings =
            {
                new Binding(nameof(TakePreviewController.PositionText)) { Source = Preview },
                new Binding(nameof(TakePreviewController.DurationText)) { Source = Preview },
            },
        });
        transport.Children.Add(time);
        preview.Children.Add(transport);

        var waveform = new WaveformStrip { Height = 48 };
        waveform.Bind(WaveformStrip.PeaksProperty, new Binding(nameof(TakePreviewController.Waveform)) { Source = Preview });
        preview.Children.Add(waveform);
        preview.Children.Add(StatusText(nameof(TakePreviewController.WaveformStatus), Preview));
        preview.Children.Add(StatusText(nameof(TakePreviewController.Warning), Preview));
        preview.Children.Add(StatusText(nameof(TakePreviewController.Error), Preview));
        preview.Children.Add(StatusText(nameof(TakeSubtitlePreview.Error), Subtitles));

        var cues = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TakeSubtitleCue>((_, _) =>
            {
                var row = new TextBlock { TextWrapping = TextWrapping.Wrap };
                row.Bind(TextBlock.TextProperty, new MultiBinding
                {
                    StringFormat = "{0}  {1}",
                    Bindings = { new Binding(nameof(TakeSubtitleCue.TimeText)), new Binding(nameof(TakeSubtitleCue.Text)) },
                });
                row.Bind(TextBlock.FontWeightProperty, new Binding(nameof(TakeSubtitleCue.IsCurrent))
                {
                    Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, FontWeight>(current => current ? FontWeight.SemiBold : FontWeight.Normal),
                });
                return row;
            }),
        };
        cues.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(TakeSubtitlePreview.Cues)) { Source = Subtitles });
        cues.Bind(IsVisibleProperty, new Binding(nameof(AreSubtitlesVisible)) { Source = this });
        preview.Children.Add(cues);

        var setup = SetupLayout.BuildSetupView(this, nameScope);
        // The setup's plain bindings read the selected take.
        setup.Bind(DataContextProperty, new Binding("ViewModel.SelectedTake") { Source = this });
        setup.Bind(IsEnabledProperty, new Binding("!IsTakeActionBusy") { Source = this });

        var details = new StackPanel { Spacing = 16, Margin = new Thickness(16) };
        details.Children.Add(preview);
        details.Children.Add(setup);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("320,*") };
        grid.Children.Add(takesList);
        var scroller = new ScrollViewer { Content = details };
        Grid.SetColumn(scroller, 1);
        grid.Children.Add(scroller);
        Content = grid;
    }

    /// <summary>
    /// The transport buttons share the touch class with the take cards, and each click awaits the
    /// given action.
    /// </summary>
    private static Button TransportButton(MaterialIconKind kind, Func<Task> run)
    {
        var button = new Button { Content = new MaterialIcon { Kind = kind, Width = 20, Height = 20 } };
        button.Classes.Add("touch");
        button.Click += async (_, _) => await run();
        return button;
    }

    private static TextBlock StatusText(string path, object source)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Classes.Add("action-description");
        text.Bind(TextBlock.TextProperty, new Binding(path) { Source = source });
        // The line is hidden while its text is null or empty, so an unset status takes no space.
        text.Bind(IsVisibleProperty, new Binding(path) { Source = source, Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
        return text;
    }

    private static partial class SetupLayout
    {
        /// <summary>
        /// Item view for a subtitle model choice, reading the entry's display name from its
        /// DataContext.
        /// </summary>
        static Control BuildSubtitleModelItem()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(nameof(SubtitleModelEntry.DisplayName)));
            return text;
        }
    }

    private static class UiDispatcher
    {
        /// <summary>The workspace binds to UI-thread view models, so it is made on the UI thread only.</summary>
        public static void Initialize() => Dispatcher.UIThread.VerifyAccess();
    }

    private static class RecordingExport
    {
        public enum State { Idle, Running, Cancelled }
    }

    /// <summary>A finished recording handed straight to the workspace.</summary>
    public sealed record RecordingSession(string FilePath, TimeSpan Duration);

    /// <summary>Owns the preview and its captions, and disposes both with the workspace.</summary>
    private sealed class Playback : IAsyncDisposable
    {
        /// <summary>
        /// Both objects are created with the Playback and reached through the workspace's Preview
        /// and Subtitles properties.
        /// </summary>
        public TakePreviewController Controller { get; } = new();
        public TakeSubtitlePreview Subtitles { get; } = new();

        public void Load(RecordingSession session)
        {
            // The file's write time stands in as the recording time, with the current time used
            // when the file doesn't exist yet.
            var take = new RecordedTakeItem(session.FilePath, session.Duration,
                File.Exists(session.FilePath) ? File.GetLastWriteTime(session.FilePath) : DateTime.Now);
            // Loading starts without being awaited; its failures are logged in LoadAsync.
            _ = LoadAsync(take);
        }

        private async Task LoadAsync(RecordedTakeItem take)
        {
            try
            {
                // The preview loads before the captions, the same order ShowTakeAsync uses.
                await Controller.SelectAsync(take);
                await Subtitles.SelectAsync(take.FilePath);
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(TakesWorkspace), exception);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Controller.DisposeAsync();
            await Subtitles.DisposeAsync();
        }
    }

    /// <summary>Draws the preview's waveform peaks (0..1) as mirrored bars.</summary>
    private sealed class WaveformStrip : Control
    {
        public static readonly StyledProperty<float[]?> PeaksProperty =
            AvaloniaProperty.Register<WaveformStrip, float[]?>(nameof(Peaks));

        /// <summary>
        /// Assigning a new peaks array triggers a redraw; changing the contents of the same array
        /// does not.
        /// </summary>
        static WaveformStrip() => AffectsRender<WaveformStrip>(PeaksProperty);

        public float[]? Peaks
        {
            get => GetValue(PeaksProperty);
            set => SetValue(PeaksProperty, value);
        }

        public override void Render(DrawingContext context)
        {
            // Nothing is drawn for a missing or empty array or a control with no width.
            if (Peaks is not { Length: > 0 } peaks || Bounds.Width <= 0)
                return;
            // Pen width equals one bucket's share of the width, at least 1, so bars touch; 300
            // pixels and 100 peaks give 3-pixel bars.
            var pen = new Pen(Brushes.SteelBlue, Math.Max(1, Bounds.Width / peaks.Length));
            var middle = Bounds.Height / 2;
            for (var i = 0; i < peaks.Length; i++)
            {
                // Each bar sits at the centre of its slot, e.g. bucket 0 of 100 on 300 pixels at x
                // = 1.5.
                var x = (i + 0.5) * Bounds.Width / peaks.Length;
                // A bar extends peak × half-height above and below the middle, so peak 0.5 on a
                // 48-pixel strip runs from 12 to 36; the half-pixel minimum keeps silence visible
                // as a thin line.
                var half = Math.Max(0.5, peaks[i] * middle);
                context.DrawLine(pen, new Point(x, middle - half), new Point(x, middle + half));
            }
        }
    }
}
