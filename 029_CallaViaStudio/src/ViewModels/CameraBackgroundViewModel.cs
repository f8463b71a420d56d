/*
 * Drives the camera-background settings page. The main view model maps the service's effective
 * settings to a mode index from 0 to 4, a colour and a blur strength, and pushes user edits back
 * to the service. Blur and colour edits are debounced by two 50 ms dispatcher timers, only one
 * running at a time. Mode switches, preset picks, file picks and retries cancel both timers before
 * calling the service. Service changes re-read the whole state on the UI thread. Each preset item
 * loads its own thumbnail and forwards its selection to the owner.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Exposes selectable camera-background modes.
/// </summary>
public sealed class CameraBackgroundViewModel : BaseViewModel, IDisposable
{
    private readonly CameraBackgroundService _service;
    private readonly DispatcherTimer _blurCommitTimer;
    private readonly DispatcherTimer _colorCommitTimer;
    private readonly AsyncCommand _selectVideoFileCommand;
    private readonly AsyncCommand _retryCommand;
    private Color _color = Colors.Black;
    private double _blurStrength;
    /// <summary>
    /// The modes are 0 transparent, 1 blur, 2 image (manual or preset), 3 manual media, and 4 solid
    /// colour or any unrecognised kind, as mapped in SynchronizeFromService.
    /// </summary>
    private int _selectedModeIndex;
    /// <summary>
    /// Set to 1 by the first InitializeAsync call so that thumbnails load only once.
    /// </summary>
    private int _initialized;
    private bool _disposed;

    public CameraBackgroundViewModel(CameraBackgroundService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _blurCommitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _blurCommitTimer.Tick += OnBlurCommitTimerTick;
        _colorCommitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _colorCommitTimer.Tick += OnColorCommitTimerTick;
        _selectVideoFileCommand = new AsyncCommand(SelectVideoFileAsync);
        _retryCommand = new AsyncCommand(RetryAsync, () => CanRetry);
        Presets = new ObservableCollection<CameraBackgroundPresetViewModel>(
            CameraBackgroundCatalog.Items.Select(item => new CameraBackgroundPresetViewModel(item, SelectPresetAsync)));
        _service.Changed += OnServiceChanged;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        SynchronizeFromService();
    }

    public ObservableCollection<CameraBackgroundPresetViewModel> Presets { get; }

    public ICommand SelectVideoFileCommand => _selectVideoFileCommand;

    public ICommand RetryCommand => _retryCommand;

    public int SelectedModeIndex
    {
        get => _selectedModeIndex;
        set
        {
            // Values outside 0 to 4, and unchanged values, are ignored with no service call.
            if (value is < 0 or > 4 || !SetProperty(ref _selectedModeIndex, value))
            {
                return;
            }

            // Stops any queued blur or colour commit so it cannot overwrite the mode chosen here
            // 50 ms later.
            CancelPendingCommits();
            // Modes 2 and 3 make no service call here; they take effect only when a preset or file
            // is chosen through the commands.
            switch (value)
            {
                case 0:
                    _service.SetTransparent();
                    break;
                case 1:
                    _service.SetBlur(_blurStrength);
                    break;
                case 4:
                    CommitColor();
                    break;
            }
        }
    }

    public Color Color
    {
        get => _color;
        set
        {
            if (!SetProperty(ref _color, value))
            {
                return;
            }

            // Editing the colour switches to mode 4 by writing the field directly, which skips the
            // SelectedModeIndex setter. The colour is then committed once, through the timer, not
            // immediately as well.
            if (_selectedModeIndex != 4)
            {
                SetProperty(ref _selectedModeIndex, 4, nameof(SelectedModeIndex));
            }

            ScheduleColorCommit();
        }
    }

    public double BlurStrength
    {
        get => _blurStrength;
        set
        {
            // NaN or infinity keeps the current strength; finite values are clamped, so 1.7
            // becomes 1.0 and -0.2 becomes 0.0.
            var clamped = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : _blurStrength;
            // The strength is stored in any mode but committed only while blur is selected;
            // choosing mode 1 later commits the stored value.
            if (!SetProperty(ref _blurStrength, clamped) || _selectedModeIndex != 1)
            {
                return;
            }

            ScheduleBlurCommit();
        }
    }

    public string FileName
    {
        get
        {
            var settings = _service.EffectiveSettings;
            if (settings.Kind == "manualImage")
            {
                // Path.GetFileName returns null for a null path, which becomes an empty name.
                return Path.GetFileName(settings.ManualImagePath) ?? string.Empty;
            }

            if (settings.Kind == "manualMedia")
            {
                return Path.GetFileName(settings.ManualMediaPath) ?? string.Empty;
            }

            if (settings.Kind == "presetImage" &&
                CameraBackgroundCatalog.TryGet(settings.PresetId, out var preset))
            {
                // A preset shows a name built from its id, so id "x" shows as "x.jpg"; an unknown
                // preset id falls through to an empty name.
                return preset.Id + ".jpg";
            }

            return string.Empty;
        }
    }

    public bool HasFile
    {
        get
        {
            var kind = _service.EffectiveSettings.Kind;
            return kind == "manualImage"
                || kind == "manualMedia"
                || kind == "presetImage";
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_service.LastError);

    public bool CanRetry => _service.CanRetry;

    public async Task InitializeAsync()
    {
        // The exchange marks the view model as initialized even when it is already disposed, so no
        // later call loads thumbnails.
        if (Interlocked.Exchange(ref _initialized, 1) != 0 || _disposed)
        {
            return;
        }

        // Loads every preset thumbnail concurrently; a failure that an item does not catch itself
        // faults this task.
        await Task.WhenAll(Presets.Select(option => option.LoadThumbnailAsync())).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unhooks the service, culture and timer handlers, stops both timers, then disposes each
        // preset item along with its thumbnail.
        _service.Changed -= OnServiceChanged;
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        _blurCommitTimer.Tick -= OnBlurCommitTimerTick;
        _colorCommitTimer.Tick -= OnColorCommitTimerTick;
        _blurCommitTimer.Stop();
        _colorCommitTimer.Stop();
        foreach (var option in Presets)
        {
            option.Dispose();
        }
    }

    internal async Task SelectPresetAsync(string presetId)
    {
        CancelPendingCommits();
        await _service.SelectPresetAsync(presetId).ConfigureAwait(false);
    }

    private async Task SelectVideoFileAsync()
    {
        CancelPendingCommits();
        // A classic desktop lifetime with a main window is required; without one the pick does
        // nothing.
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window == null)
        {
            return;
        }

        var files = await window.StorageProvider.OpenFilePickerAsync(CreateVideoFilePickerOptions());
        // A cancelled picker returns no files and leaves the setting unchanged; only the first
        // file is ever used.
        if (files.Count > 0)
        {
            await _service.SelectManualFileAsync(files[0].Path.LocalPath).ConfigureAwait(false);
        }
    }

    internal static FilePickerOpenOptions CreateVideoFilePickerOptions()
    {
        return new FilePickerOpenOptions
        {
            Title = LocalizationManager.Instance.Get("AiBackgroundImageLabel"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(LocalizationManager.Instance.Get("AiBackgroundModeVideo")) { Patterns = CameraBackgroundFileTypes.MediaPatterns } },
        };
    }

    private async Task RetryAsync()
    {
        CancelPendingCommits();
        await _service.RetryLastFailedAsync().ConfigureAwait(false);
    }

    private void OnServiceChanged(object? sender, EventArgs eventArgs)
    {
        // Posting keeps the resync and its change notifications on the UI thread, whatever thread
        // raised Changed.
        Dispatcher.UIThread.Post(SynchronizeFromService);
    }

    private void OnCultureChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var preset in Presets)
            {
                preset.NotifyNameChanged();
            }
        });
    }

    private void SynchronizeFromService()
    {
        if (_disposed)
        {
            return;
        }

        var settings = _service.EffectiveSettings;
        // Fields are written through SetProperty rather than the public setters, so syncing from
        // the service never calls back into it.
        SetProperty(ref _selectedModeIndex, settings.Kind switch
        {
            "transparent" => 0,
            "blur" => 1,
            "manualImage" or "presetImage" => 2,
            "manualMedia" => 3,
            _ => 4,
        }, nameof(SelectedModeIndex));
        SetProperty(ref _blurStrength, settings.BlurStrength, nameof(BlurStrength));
        // Colour is taken from the service only for solid settings; other kinds keep the last
        // colour for when mode 4 is chosen again.
        if (settings.Kind == "solid")
        {
            SetProperty(ref _color, Color.FromArgb(settings.ColorA, settings.ColorR, settings.ColorG, settings.ColorB), nameof(Color));
        }

        foreach (var preset in Presets)
        {
            preset.IsSelected = string.Equals(preset.Id, _service.EffectivePresetId, StringComparison.Ordinal);
        }

        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(CanRetry));
        // CanRetry reads straight from the service, so the retry command has to be told to
        // re-query its can-execute state.
        _retryCommand.RaiseCanExecuteChanged();
    }

    private void ScheduleBlurCommit()
    {
        // Each schedule stops both timers and restarts its own, so only the latest kind of edit
        // commits, 50 ms after its last change. A slider drag therefore produces one SetBlur call.
        _colorCommitTimer.Stop();
        _blurCommitTimer.Stop();
        _blurCommitTimer.Start();
    }

    private void OnBlurCommitTimerTick(object? sender, EventArgs eventArgs)
    {
        // The timer is stopped first so it fires once per scheduled commit instead of repeating
        // every 50 ms.
        _blurCommitTimer.Stop();
        _service.SetBlur(_blurStrength);
    }

    private void ScheduleColorCommit()
    {
        _blurCommitTimer.Stop();
        _colorCommitTimer.Stop();
        _colorCommitTimer.Start();
    }

    private void OnColorCommitTimerTick(object? sender, EventArgs eventArgs)
    {
        _colorCommitTimer.Stop();
        CommitColor();
    }

    private void CommitColor()
    {
        _service.SetSolid(_color.R, _color.G, _color.B, _color.A);
    }

    private void CancelPendingCommits()
    {
        _blurCommitTimer.Stop();
        _colorCommitTimer.Stop();
    }
}

public sealed class CameraBackgroundPresetViewModel : BaseViewModel, IDisposable
{
    private readonly CameraBackgroundPreset _preset;
    private Bitmap? _thumbnail;
    private bool _isSelected;
    private bool _disposed;

    public CameraBackgroundPresetViewModel(CameraBackgroundPreset preset, Func<string, Task> selectAsync)
    {
        _preset = preset;
        // The command passes this preset's id to the owner's selection method.
        SelectCommand = new AsyncCommand(() => selectAsync(Id));
    }

    public string Id => _preset.Id;
    public string Name => LocalizationManager.Instance.Get(_preset.LocalizationKey);
    public ICommand SelectCommand { get; }
    public Bitmap? Thumbnail
    {
        get => _thumbnail;
        private set => SetProperty(ref _thumbnail, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        internal set => SetProperty(ref _isSelected, value);
    }

    internal async Task LoadThumbnailAsync()
    {
        // Skips the load when the item is disposed or a thumbnail is already loaded.
        if (_disposed || Thumbnail != null)
        {
            return;
        }

        try
        {
            // Decodes the image file on the thread pool, then assigns it on the UI thread. If the
            // item was disposed in the meantime, the new bitmap is disposed instead of assigned.
            var bitmap = await Task.Run(() => new Bitmap(_preset.ThumbnailPath)).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_disposed)
                {
                    bitmap.Dispose();
                }
                else
                {
                    Thumbnail = bitmap;
                }
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // I/O, access and argument failures leave the thumbnail null and are logged; other
            // exceptions propagate to InitializeAsync.
            Engine.Diagnostics.DiagnosticsLogger.Warn("CameraBackground", "Thumbnail '" + Id + "' unavailable: " + ex.Message);
        }
    }

    internal void NotifyNameChanged()
    {
        OnPropertyChanged(nameof(Name));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Disposes the bitmap and clears the property, which raises PropertyChanged so bound
        // images release it.
        Thumbnail?.Dispose();
        Thumbnail = null;
    }
}
