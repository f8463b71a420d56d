/*
 * Runs external control commands, from Stream Deck key bindings and from mapped keyboard
 * shortcuts, against the attached MainViewModel on the UI thread. Each command returns a result
 * with a short code and message instead of throwing. Most commands go through ExecuteAsync, which
 * passes them one at a time through a single-slot gate and sends them to the UI thread. There,
 * ExecuteOnUiThreadAsync picks a handler by ActionId. After every command, and whenever an
 * observed view model or service raises a change event, PublishSnapshot rebuilds a
 * StudioControlSnapshot and raises SnapshotChanged. Attach must run once before commands can do
 * anything, and Dispose cancels pending commands and removes every subscription.
 */
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Services.LightControl;
using CallaVia.Studio.ViewModels;
using System.ComponentModel;
using System.Collections.Immutable;
using System.Globalization;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Единственная точка выполнения внешних команд. Привязанная к ней операция
/// выполняется на UI-потоке в текущем контексте проекта, режима студии и выбора.
/// </summary>
public sealed partial class StudioCommandDispatcher : IStudioCommandDispatcher, IDisposable, IAsyncDisposable
{
    private readonly IRecordingService _recording;
    private readonly ISlideNavigator _slideNavigator;
    private readonly IKeyBindingService _keyBindings;
    private readonly ChromakeyControlService _chromakey;
    private readonly LightControlViewModel _lightControl;
    private readonly AppSettings _appSettings;
    private readonly StreamDeckSettingsSave _shapeSettingsSave;
    private readonly WakeOnLanSettingsViewModel? _wakeOnLan;
    private readonly AndroidTvSettingsViewModel? _androidTv;
    /// <summary>
    /// Single-slot gate, so only one ExecuteAsync command runs at a time and later callers wait
    /// asynchronously. The tool-select and thickness keyboard shortcuts handled in
    /// OnKeyBindingActionTriggered do not pass through it.
    /// </summary>
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into every command's token, so commands waiting at the gate
    /// or still running see the shutdown as cancellation.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Null until Attach and set back to null by Dispose. Every command path reads it and rejects
    /// or throws when it is missing.
    /// </summary>
    private MainViewModel? _main;
    /// <summary>
    /// Starts as Detached, is replaced by PublishSnapshot and is reset to Detached on Dispose.
    /// Volatile access lets readers on other threads see the latest published instance.
    /// </summary>
    private StudioControlSnapshot _currentSnapshot = StudioControlSnapshot.Detached;
    /// <summary>
    /// The undo manager whose PropertyChanged is currently hooked. It is kept so RewireUndoManager
    /// can unhook the previous manager when the project's effective one changes.
    /// </summary>
    private IUndoRedoManager? _subscribedUndoManager;
    /// <summary>
    /// 0/1 flag that collapses any number of off-UI-thread publish requests into one posted UI
    /// callback until that callback runs.
    /// </summary>
    private int _snapshotRefreshQueued;
    /// <summary>
    /// 0/1 flag set once by Interlocked.Exchange in Dispose; every entry point checks it.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// True only while SelectTool applies a shape tool. During that time OnObservedPropertyChanged
    /// ignores the burst of property notifications, and one snapshot is published after the command
    /// instead.
    /// </summary>
    private bool _applyingShape;

    /// <summary>
    /// Required services throw ArgumentNullException when missing, while the Wake-on-LAN and
    /// Android TV view models are optional and simply not subscribed when null. Every service event
    /// handler subscribed here only republishes the snapshot, and Dispose removes each of these
    /// subscriptions.
    /// </summary>
    public StudioCommandDispatcher(
        IRecordingService recording,
        ISlideNavigator slideNavigator,
        IKeyBindingService keyBindings,
        ChromakeyControlService chromakey,
        LightControlViewModel lightControl,
        AppSettings appSettings,
        WakeOnLanSettingsViewModel? wakeOnLan = null,
        AndroidTvSettingsViewModel? androidTv = null)
    {
        _recording = recording ?? throw new ArgumentNullException(nameof(recording));
        _slideNavigator = slideNavigator ?? throw new ArgumentNullException(nameof(slideNavigator));
        _keyBindings = keyBindings ?? throw new ArgumentNullException(nameof(keyBindings));
        _chromakey = chromakey ?? throw new ArgumentNullException(nameof(chromakey));
        _lightControl = lightControl ?? throw new ArgumentNullException(nameof(lightControl));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        // The save object calls the application settings' SaveAsync when triggered.
        // ScheduleShapeSettingsSave stops using it after disposal.
        _shapeSettingsSave = new(() => _appSettings.SaveAsync());

        _keyBindings.ActionTriggered += OnKeyBindingActionTriggered;
        _recording.StatusChanged += OnRecordingStatusChanged;
        _recording.ProgressUpdated += OnRecordingProgressUpdated;
        _recording.StreamingStateChanged += OnStreamingStateChanged;
        _recording.OutputSessionsChanged += OnOutputSessionsChanged;
        _chromakey.StateChanged += OnChromakeyStateChanged;
        _lightControl.StateChanged += OnLightStateChanged;
        _wakeOnLan = wakeOnLan;
        _androidTv = androidTv;
        // Android TV and Wake-on-LAN changes reuse the light handler, because all three only need
        // the snapshot refreshed.
        if (_androidTv is not null) _androidTv.StateChanged += OnLightStateChanged;
        if (_wakeOnLan is not null) _wakeOnLan.StateChanged += OnLightStateChanged;
    }

    private void OnLightStateChanged(object? sender, EventArgs eventArgs) => PublishSnapshot();

    /// <summary>
    /// Lock-free read of the last snapshot written by PublishSnapshot, or Detached after disposal.
    /// </summary>
    public StudioControlSnapshot CurrentSnapshot => Volatile.Read(ref _currentSnapshot);

    /// <summary>
    /// Raised by PublishSnapshot on the UI thread. Each subscriber is called separately, so an
    /// exception in one is logged and does not stop the others.
    /// </summary>
    public event EventHandler<StudioControlSnapshot>? SnapshotChanged;

    /// <summary>
    /// Binds the dispatcher to the main view model exactly once. Attaching the same instance again
    /// does nothing, and a different instance throws. Fill flags still stored in the Stream Deck
    /// settings are copied into DrawingSettings only where those are null, then cleared from the
    /// settings and saved, so afterwards the drawing settings hold them. Subscriptions are added
    /// next, then the undo manager is hooked and an initial snapshot is published.
    /// </summary>
    public void Attach(MainViewModel main)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ArgumentNullException.ThrowIfNull(main);
        if (ReferenceEquals(_main, main)) return;
        if (_main is not null) throw new InvalidOperationException("Диспетчер уже привязан к MainViewModel.");
        _main = main;
        // Example: if DrawingSettings.RectangleHasFill is null and the settings hold true, it
        // becomes true; if it is already false, the stored value is ignored but still cleared
        // below.
        main.DrawingSettings.RectangleHasFill ??= _appSettings.StreamDeck.RectangleHasFill;
        main.DrawingSettings.CircleHasFill ??= _appSettings.StreamDeck.CircleHasFill;
        if (_appSettings.StreamDeck.RectangleHasFill is not null
            || _appSettings.StreamDeck.CircleHasFill is not null)
        {
            _appSettings.StreamDeck.RectangleHasFill = null;
            _appSettings.StreamDeck.CircleHasFill = null;
            // Re-applies the current tool to the drawing settings after the per-shape fill flags
            // changed.
            main.DrawingSettings.SetActiveTool(main.CurrentTool);
            ScheduleShapeSettingsSave();
        }
        main.PropertyChanged += OnObservedPropertyChanged;
        main.Project.PropertyChanged += OnObservedPropertyChanged;
        // Both create and delete availability changes use the same handler, since either can
        // change what the slide keys should show.
        main.Project.CreateSlideCommand.CanExecuteChanged += OnCreateSlideAvailabilityChanged;
        main.Project.DeleteSlideCommand.CanExecuteChanged += OnCreateSlideAvailabilityChanged;
        main.RecordingStatus.PropertyChanged += OnObservedPropertyChanged;
        main.StreamingStatus.PropertyChanged += OnObservedPropertyChanged;
        main.StreamingSettings.PropertyChanged += OnObservedPropertyChanged;
        main.Teleprompter.GlobalTeleprompter.PropertyChanged += OnObservedPropertyChanged;
        main.Teleprompter.PropertyChanged += OnObservedPropertyChanged;
        main.DrawingSettings.PropertyChanged += OnObservedPropertyChanged;
        main.Selection.PropertyChanged += OnObservedPropertyChanged;
        RewireUndoManager();
        PublishSnapshot();
    }

    /// <summary>
    /// The command is rejected without waiting when the dispatcher is already disposed. The
    /// disposed flag is checked again after the gate is entered, because Dispose can run while a
    /// caller waits. Cancellation from either the caller's token or the lifetime token becomes
    /// command.cancelled. Any other exception, including a cancellation that did not come from
    /// these tokens, is logged and returned as command.failed with the exception message. Only a
    /// null binding makes this method throw.
    /// </summary>
    public async ValueTask<StudioCommandResult> ExecuteAsync(
        StreamDeckKeyBinding binding,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (Volatile.Read(ref _disposed) != 0)
            return StudioCommandResult.Rejected("command.cancelled", "Команда отменена.");

        using var commandCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);
        // Tracks whether WaitAsync actually took the slot, so a wait cancelled before entry never
        // releases a slot it does not own.
        var gateAcquired = false;
        try
        {
            await _commandGate.WaitAsync(commandCancellation.Token).ConfigureAwait(false);
            gateAcquired = true;
            if (Volatile.Read(ref _disposed) != 0)
                return StudioCommandResult.Rejected("command.cancelled", "Команда отменена.");
            if (_main is null)
                return StudioCommandResult.Rejected("studio.not-ready", "CallaVia ещё не завершил запуск.");
            // The gate stays held across the UI-thread hop and the whole awaited command, so a
            // second key press cannot interleave with navigation or streaming changes still in
            // progress.
            return await InvokeOnUiThreadAsync(() => ExecuteAndRefreshOnUiThreadAsync(binding, commandCancellation.Token)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (commandCancellation.IsCancellationRequested)
        {
            return StudioCommandResult.Rejected("command.cancelled", "Команда отменена.");
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("StreamDeck", exception);
            return StudioCommandResult.Rejected("command.failed", exception.Message);
        }
        finally
        {
            if (gateAcquired) _commandGate.Release();
        }
    }

    public void Dispose()
    {
        // Idempotent: only the first call gets 0 back from the exchange and does the cleanup.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling first makes commands waiting at the gate, or awaiting cancellable work, end
        // as command.cancelled.
        _lifetime.Cancel();
        // Observers reading CurrentSnapshot after disposal see Detached instead of stale studio
        // state.
        Volatile.Write(ref _currentSnapshot, StudioControlSnapshot.Detached);
        _keyBindings.ActionTriggered -= OnKeyBindingActionTriggered;
        _recording.StatusChanged -= OnRecordingStatusChanged;
        _recording.ProgressUpdated -= OnRecordingProgressUpdated;
        _recording.StreamingStateChanged -= OnStreamingStateChanged;
        _recording.OutputSessionsChanged -= OnOutputSessionsChanged;
        _chromakey.StateChanged -= OnChromakeyStateChanged;
        _lightControl.StateChanged -= OnLightStateChanged;
        if (_wakeOnLan is not null) _wakeOnLan.StateChanged -= OnLightStateChanged;
        if (_androidTv is not null) _androidTv.StateChanged -= OnLightStateChanged;
        if (_main is not null)
        {
            _main.PropertyChanged -= OnObservedPropertyChanged;
            _main.Project.PropertyChanged -= OnObservedPropertyChanged;
            _main.Project.CreateSlideCommand.CanExecuteChanged -= OnCreateSlideAvailabilityChanged;
            _main.Project.DeleteSlideCommand.CanExecuteChanged -= OnCreateSlideAvailabilityChanged;
            _main.RecordingStatus.PropertyChanged -= OnObservedPropertyChanged;
            _main.StreamingStatus.PropertyChanged -= OnObservedPropertyChanged;
            _main.StreamingSettings.PropertyChanged -= OnObservedPropertyChanged;
            _main.Teleprompter.GlobalTeleprompter.PropertyChanged -= OnObservedPropertyChanged;
            _main.Teleprompter.PropertyChanged -= OnObservedPropertyChanged;
            _main.DrawingSettings.PropertyChanged -= OnObservedPropertyChanged;
            _main.Selection.PropertyChanged -= OnObservedPropertyChanged;
            _main = null;
        }
        if (_subscribedUndoManager is not null)
        {
            _subscribedUndoManager.PropertyChanged -= OnObservedPropertyChanged;
            _subscribedUndoManager = null;
        }
        _shapeSettingsSave.Dispose();
    }

    /// <summary>
    /// Skips scheduling after disposal, since Dispose has already disposed the save object.
    /// </summary>
    private void ScheduleShapeSettingsSave()
    {
        if (_disposed == 0) _shapeSettingsSave.Schedule();
    }

    /// <summary>
    /// Runs the synchronous cleanup, then awaits the save object's asynchronous disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Dispose();
        await _shapeSettingsSave.DisposeAsync();
    }

    /// <summary>
    /// Publishes a fresh snapshot in finally, so key states are refreshed after every attempt,
    /// including rejected and throwing commands.
    /// </summary>
    private async Task<StudioCommandResult> ExecuteAndRefreshOnUiThreadAsync(
        StreamDeckKeyBinding binding,
        CancellationToken cancellationToken)
    {
        try
        {
            return await ExecuteOnUiThreadAsync(binding, cancellationToken);
        }
        finally
        {
            PublishSnapshot();
        }
    }

    /// <summary>
    /// Chooses the handler by an exact ActionId match; any unknown id returns command.unknown.
    /// Handlers that need the current scene, selection or tool read them from the attached view
    /// model at call time. Throws if Dispose cleared the view model in the meantime, and
    /// ExecuteAsync turns that into command.failed.
    /// </summary>
    private async Task<StudioCommandResult> ExecuteOnUiThreadAsync(
        StreamDeckKeyBinding binding,
        CancellationToken cancellationToken)
    {
        var main = _main ?? throw new InvalidOperationException("MainViewModel не привязан.");
        switch (binding.ActionId)
        {
            case "callavia.none":
                // A key bound to the disabled action is reported as rejected, not as a silent
                // success.
                return StudioCommandResult.Rejected("command.disabled", "Клавиша отключена.");
            case "callavia.page.open":
                // Opening a page changes nothing in the studio here and is always reported as
                // success.
                return StudioCommandResult.Success();
            case "callavia.slide.previous":
                // Previous and next share NavigateAsync and differ only in the sign of the step.
                return await NavigateAsync(main, -1, cancellationToken);
            case "callavia.slide.next":
                return await NavigateAsync(main, 1, cancellationToken);
            case "callavia.slide.create":
                return await CreateSlideAsync(main.Project.CreateSlideCommand);
            case "callavia.slide.delete":
                return await DeleteSlideAsync(main.Project.DeleteSlideCommand);
            case "callavia.edit.undo":
                return ExecuteUndo(main);
            case "callavia.edit.redo":
                return ExecuteRedo(main);
            case "callavia.output.record.toggle":
                return ExecuteToggleRecording(main, binding.Argument);
            case "callavia.output.stream.toggle":
                return await ToggleStreamingAsync();
            case "callavia.camera.chromakey.toggle":
                _chromakey.Toggle();
                return StudioCommandResult.Success();
            case "callavia.teleprompter.projection.toggle":
                main.Teleprompter.GlobalTeleprompter.ToggleProjectionVisibility();
                return StudioCommandResult.Success();
            case "callavia.light.toggle":
                return await ToggleLightAsync(binding.Argument, cancellationToken);
            case "callavia.wol.send":
                // The null-coalescing operator binds tighter than the conditional, so the code
                // reads as (RequestSend() ?? false) ? success : rejection. When Wake-on-LAN is not
                // configured the result is false and the command is rejected.
                return _wakeOnLan?.RequestSend() ?? false
                    ? StudioCommandResult.Success()
                    : StudioCommandResult.Rejected("wol.send.failed", "Не удалось отправить пакеты всем устройствам. Проверьте адреса в настройках WOL.");
            case "callavia.androidtv.power.on":
            case "callavia.androidtv.power.off":
                // The power direction comes from which of the two ActionIds matched; a missing
                // Android TV view model is rejected the same way as a failed request.
                return _androidTv?.RequestPower(binding.ActionId == "callavia.androidtv.power.on") ?? false
                    ? StudioCommandResult.Success()
                    : StudioCommandResult.Rejected("androidtv.power.unavailable", "Проверьте подключение телевизоров в настройках Android TV.");
            case "callavia.studio.toggle":
                main.RequestStudioModeToggle();
                return StudioCommandResult.Success();
            case "callavia.studio.exit":
                main.RequestStudioModeExit();
                return StudioCommandResult.Success();
            case "callavia.tool.select":
                // Passes true so a repeated press of the same shape key toggles fill or line
                // routing. The keyboard shortcut path passes false.
                return SelectTool(main, binding.Argument, true);
            case "callavia.annotations.clear":
                return ClearAnnotations(main);
            case "callavia.drawing.preset.apply":
                return ApplyDrawingPreset(main.DrawingSettings, main.SetToolCommand, binding.Argument);
            case "callavia.drawing.color.set":
                return SetDrawingColor(main.DrawingSettings, main.CurrentTool, binding.Argument);
            case "callavia.drawing.shape.outline-color.set":
            case "callavia.drawing.shape.fill-color.set":
                // One handler serves both shape color actions; the flag tells it whether the
                // argument is the fill or the outline color.
                return SetShapeColor(main.DrawingSettings, binding.Argument, binding.ActionId == "callavia.drawing.shape.fill-color.set");
            case "callavia.color.transparency.change":
                return ChangeColorTransparency(main, binding.Argument);
            case "callavia.drawing.thickness.change":
                return ChangeDrawingThickness(main, binding.Argument);
            case "callavia.drawing.thickness.set":
                return SetDrawingThickness(main.DrawingSettings, binding.Argument);
            case "callavia.drawing.shape.fill.toggle":
                // Flips fill directly; the resulting ShapeHasFill notification reaches
                // OnObservedPropertyChanged, which remembers the shape and schedules a settings
                // save.
                main.DrawingSettings.ShapeHasFill = !main.DrawingSettings.ShapeHasFill;
                return StudioCommandResult.Success();
            case "callavia.selection.layer.move":
                return MoveSelectionLayer(main, binding.Argument);
            case "callavia.selection.duplicate":
                return DuplicateSelection(main);
            case "callavia.selection.rotate.clockwise45":
                // Rotates the unlocked selection, expanded by groups, inside one transform
                // operation scope from the project.
                return RotateSelection(main.Project.Project.CurrentScene, main.Selection.SelectedElements, main.Project.OperationScopes);
            case "callavia.selection.delete":
                return DeleteSelection(main);
            case "callavia.selection.pin":
                return PinSelection(main);
            case "callavia.selection.front":
                return MoveSelectionToBoundary(main, true);
            case "callavia.selection.back":
                return MoveSelectionToBoundary(main, false);
            case "callavia.selection.group":
                return GroupSelection(main);
            case "callavia.selection.ungroup":
                return UngroupSelection(main);
            case "callavia.teleprompter.playback.toggle":
                return ToggleTeleprompterPlayback(main.Teleprompter);
            case "callavia.teleprompter.position.reset":
                return ResetTeleprompter(main.Teleprompter);
            case "callavia.teleprompter.speed.change":
                return ChangeTeleprompterSpeed(main, binding.Argument);
            case "callavia.teleprompter.scroll":
                return ScrollTeleprompter(main.Teleprompter, binding.Argument);
            case "callavia.teleprompter.font-size.change":
                return ChangeTeleprompterFontSize(main, binding.Argument);
            case "callavia.teleprompter.mirror.toggle":
                main.Teleprompter.GlobalTeleprompter.ToggleMirror();
                return StudioCommandResult.Success();
            case "callavia.teleprompter.bold.toggle":
                ToggleTeleprompterBold(main);
                return StudioCommandResult.Success();
            case "callavia.teleprompter.italic.toggle":
                ToggleTeleprompterItalic(main);
                return StudioCommandResult.Success();
            case "callavia.teleprompter.underline.toggle":
                main.Teleprompter.GlobalTeleprompter.IsUnderlined = !main.Teleprompter.GlobalTeleprompter.IsUnderlined;
                return StudioCommandResult.Success();
            case "callavia.teleprompter.text-color.set":
                return SetTeleprompterColor(main, binding.Argument, false);
            case "callavia.teleprompter.background-color.set":
                return SetTeleprompterColor(main, binding.Argument, true);
            case "callavia.teleprompter.alignment.set":
                return SetTeleprompterAlignment(main, binding.Argument);
            case "callavia.teleprompter.padding.change":
                return ChangeTeleprompterPadding(main, binding.Argument);
            case "callavia.teleprompter.background-opacity.change":
                return ChangeTeleprompterBackgroundOpacity(main, binding.Argument);
            default:
                return StudioCommandResult.Rejected("command.unknown", $"Команда '{binding.ActionId}' не поддерживается.");
        }
    }

    /// <summary>
    /// Adjusts the alpha of one of five colors. The argument names a target and a delta, which
    /// StreamDeckColorTransparency parses. Any target other than the four matched names falls
    /// through to the teleprompter background. The source color is read as text and parsed with
    /// Color.TryParse. The adjusted color is then written back: drawing and shape targets go
    /// through SetDrawingColor or SetShapeColor, so the related colors change exactly as with a
    /// direct color key. Teleprompter colors are assigned directly.
    /// </summary>
    private static StudioCommandResult ChangeColorTransparency(MainViewModel main, string? argument)
    {
        if (!StreamDeckColorTransparency.TryParse(argument, out var target, out var delta))
            return StudioCommandResult.Rejected("color.transparency.invalid", "Некорректное изменение прозрачности.");
        var teleprompter = main.Teleprompter.GlobalTeleprompter;
        var sourceColor = target switch
        {
            "drawing" => GetToolColor(main.DrawingSettings, main.CurrentTool),
            "shape-outline" => main.DrawingSettings.ShapeOutlineColorHex,
            "shape-fill" => GetShapeFillColor(main.DrawingSettings),
            "text" => teleprompter.Color.ToString(),
            _ => teleprompter.BackgroundColor.ToString()
        };
        // Rejects when the stored text for the chosen target cannot be parsed as a color.
        if (!Color.TryParse(sourceColor, out var color))
            return StudioCommandResult.Rejected("color.transparency.invalid", "Не удалось изменить прозрачность выбранного цвета.");
        var adjusted = StreamDeckColorTransparency.Apply(color, delta);
        // For the drawing target, GetToolColor read the slot for the current tool and
        // SetDrawingColor writes the same slot back, so a rectangle with fill changes its fill
        // color and opacity.
        if (target == "drawing")
            return SetDrawingColor(main.DrawingSettings, main.CurrentTool, adjusted.ToString());
        if (target is "shape-outline" or "shape-fill")
            return SetShapeColor(main.DrawingSettings, adjusted.ToString(), target == "shape-fill");
        if (target == "text") teleprompter.Color = adjusted;
        else teleprompter.BackgroundColor = adjusted;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Forward steps go to the navigator's AdvanceAsync whenever it reports CanAdvance. All other
    /// steps compute an absolute scene index and check it against the scene count. Example with
    /// five scenes: current index 4 plus 1 gives 5, which equals the count and is rejected as
    /// slide.boundary; index 0 minus 1 gives -1, rejected the same way.
    /// </summary>
    private async Task<StudioCommandResult> NavigateAsync(
        MainViewModel main,
        int delta,
        CancellationToken cancellationToken)
    {
        if (delta > 0 && _slideNavigator.CanAdvance)
        {
            await _slideNavigator.AdvanceAsync(NavigationKind.UserNext, cancellationToken);
            return StudioCommandResult.Success();
        }

        var targetIndex = main.Project.Project.CurrentSceneIndex + delta;
        if (targetIndex < 0 || targetIndex >= main.Project.Project.Scenes.Count)
            return StudioCommandResult.Rejected("slide.boundary", "Достигнута граница презентации.");

        await _slideNavigator.NavigateAsync(targetIndex, NavigationKind.UserNext, cancellationToken);
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Flushes the history recorder before CanUndo is checked, so both the check and Undo see what
    /// the recorder had pending.
    /// </summary>
    private static StudioCommandResult ExecuteUndo(MainViewModel main)
    {
        main.Project.HistoryRecorder.Flush();
        if (!main.Project.CanUndo)
            return StudioCommandResult.Rejected("undo.unavailable", "Нет операции для отмены.");
        main.Project.Undo();
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Same sequence as undo: flush first, then check CanRedo, then redo.
    /// </summary>
    private static StudioCommandResult ExecuteRedo(MainViewModel main)
    {
        main.Project.HistoryRecorder.Flush();
        if (!main.Project.CanRedo)
            return StudioCommandResult.Rejected("redo.unavailable", "Нет операции для повтора.");
        main.Project.Redo();
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Rejects when the recording service is already changing state, except during a countdown. In
    /// that case the toggle is handed on to the command even though the service reports a state
    /// change. The "touch-menu" argument uses the view model's touch-menu path. Its returned task
    /// is not awaited, so success here means only that the toggle was started.
    /// </summary>
    private StudioCommandResult ExecuteToggleRecording(MainViewModel main, string? commandArgument)
    {
        if (_recording.IsChangingState && !main.RecordingStatus.IsCountingDown)
            return StudioCommandResult.Rejected("recording.busy", "Состояние записи уже изменяется.");
        if (!main.ToggleRecordingCommand.CanExecute(null))
            return StudioCommandResult.Rejected("recording.unavailable", "Команда записи сейчас недоступна.");
        if (string.Equals(commandArgument, "touch-menu", StringComparison.Ordinal))
            main.ToggleRecordingFromTouchMenuAsync();
        else
            main.ToggleRecordingCommand.Execute(null);
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Stopping is allowed whenever primary streaming is active, even if the streaming settings now
    /// say streaming is unavailable. Starting needs CanStream. Example: with streaming on and
    /// CanStream false, the press stops the stream; with streaming off and CanStream false, it is
    /// rejected as streaming.unavailable.
    /// </summary>
    private async Task<StudioCommandResult> ToggleStreamingAsync()
    {
        if (_main?.StreamingStatus.IsChangingState == true)
            return StudioCommandResult.Rejected("streaming.busy", "Состояние трансляции уже изменяется.");
        if (!_recording.IsPrimaryStreaming && _main?.StreamingSettings.CanStream != true)
            return StudioCommandResult.Rejected("streaming.unavailable", "Трансляция отключена или настроена не полностью.");
        if (_recording.IsPrimaryStreaming)
            await _recording.StopPrimaryStreamingAsync();
        else
            await _recording.StartStreamingAsync();
        return StudioCommandResult.Success();
    }

    private StudioCommandResult SelectTool(
        MainViewModel main,
        string? argument,
        bool toggleShapeFill = false)
    {
        // The round trip through the declared name rejects numeric strings and other spellings that
        // Enum.TryParse would accept, such as "3" or a different case of the name.
        if (!Enum.TryParse<InkTool>(argument, false, out var tool)
            || !string.Equals(argument, tool.Name(), StringComparison.Ordinal)
            || !main.SetToolCommand.CanExecute(tool))
        {
            return StudioCommandResult.Rejected("tool.unavailable", $"Инструмент '{argument}' недоступен.");
        }
        // Pressing Selection while Selection is already active switches to Interact, so the same
        // key alternates between the two.
        if (tool == InkTool.Selection && main.CurrentTool == InkTool.Selection) tool = InkTool.Interact;
        // Shape tools run with _applyingShape set, so the many property notifications from
        // ApplyShapeSelection and the tool change do not each republish; the finally block clears
        // the flag even if a step throws.
        if (StreamDeckSettings.IsShapeTool(tool.Name()))
        {
            _applyingShape = true;
            try
            {
                // For Rectangle, the repeat-press toggle applies only when the shape kind is
                // already Rectangle. A first press while another shape kind is set switches the
                // kind without flipping fill.
                ApplyShapeSelection(
                    main.DrawingSettings,
                    _appSettings.StreamDeck,
                    main.CurrentTool,
                    tool,
                    toggleShapeFill && (tool != InkTool.Rectangle || main.DrawingSettings.ShapeKind == GeometricShapeKind.Rectangle));
                if (tool == InkTool.Rectangle) main.DrawingSettings.ShapeKind = GeometricShapeKind.Rectangle;
                main.SetToolCommand.Execute(tool);
                ScheduleShapeSettingsSave();
            }
            finally
            {
                _applyingShape = false;
            }
            return StudioCommandResult.Success();
        }
        // Drawing goes through the preset path, so the currently selected preset is applied
        // together with the tool.
        if (tool == InkTool.Drawing) return ActivateDrawing(main.DrawingSettings, main.SetToolCommand);
        main.SetToolCommand.Execute(tool);
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Clears the current scene's annotations through the undoable operations, so the clear can be
    /// undone; with no current scene it is rejected.
    /// </summary>
    private static StudioCommandResult ClearAnnotations(MainViewModel main)
    {
        var scene = main.Project.Project.CurrentScene;
        if (scene is null) return StudioCommandResult.Rejected("scene.unavailable", "Текущий слайд недоступен.");
        main.Project.UndoableOps.ClearAnnotations(scene);
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// AsyncCommand instances are awaited, so the result and the snapshot published afterwards
    /// reflect the finished creation; any other ICommand runs synchronously.
    /// </summary>
    internal static async Task<StudioCommandResult> CreateSlideAsync(ICommand command)
    {
        if (!command.CanExecute(null))
            return StudioCommandResult.Rejected("slide.create.unavailable", "Создание слайда недоступно.");
        if (command is AsyncCommand asyncCommand) await asyncCommand.ExecuteAsync();
        else command.Execute(null);
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Same flow as slide creation, gated on the delete command's CanExecute.
    /// </summary>
    internal static async Task<StudioCommandResult> DeleteSlideAsync(ICommand command)
    {
        if (!command.CanExecute(null))
            return StudioCommandResult.Rejected("slide.delete.unavailable", "Удаление слайда недоступно.");
        if (command is AsyncCommand asyncCommand) await asyncCommand.ExecuteAsync();
        else command.Execute(null);
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Reuses the preset path with the preset currently selected in the drawing settings. If that
    /// id is not in the catalog, the tool is not switched.
    /// </summary>
    internal static StudioCommandResult ActivateDrawing(
        DrawingSettings settings,
        ICommand selectToolCommand)
    {
        return ApplyDrawingPreset(settings, selectToolCommand, settings.SelectedPresetId);
    }

    /// <summary>
    /// Checks run in order: the preset must exist in the catalog, then the drawing tool must be
    /// selectable. Only then is the tool switched and the preset applied. Because the switch
    /// happens first, a rejection from ApplyPreset leaves the drawing tool active.
    /// </summary>
    internal static StudioCommandResult ApplyDrawingPreset(
        DrawingSettings settings,
        ICommand selectToolCommand,
        string? argument)
    {
        if (!DrawingQuickSettingsCatalog.TryGetToolPreset(argument, out _))
            return StudioCommandResult.Rejected("drawing.preset.unknown", $"Пресет '{argument}' не найден.");
        if (!selectToolCommand.CanExecute(InkTool.Drawing))
            return StudioCommandResult.Rejected("tool.unavailable", "Инструмент рисования недоступен.");
        selectToolCommand.Execute(InkTool.Drawing);
        // ApplyPreset receives an empty string for a null argument. A null argument is expected to
        // have been rejected by the catalog check above.
        if (!settings.ApplyPreset(argument ?? string.Empty))
            return StudioCommandResult.Rejected("drawing.preset.unknown", $"Пресет '{argument}' не найден.");
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Adds the parsed delta to the scroll speed; zero is accepted here and no range check is done
    /// in this method.
    /// </summary>
    private static StudioCommandResult ChangeTeleprompterSpeed(MainViewModel main, string? argument)
    {
        if (!TryParseDouble(argument, out var delta))
            return StudioCommandResult.Rejected("teleprompter.speed.invalid", "Некорректное изменение скорости.");
        main.Teleprompter.GlobalTeleprompter.ScrollSpeed += delta;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Zero deltas are rejected, so a key with argument "0" reports failure instead of a no-op
    /// success.
    /// </summary>
    private static StudioCommandResult ChangeTeleprompterFontSize(MainViewModel main, string? argument)
    {
        if (!TryParseDouble(argument, out var delta) || delta == 0)
            return StudioCommandResult.Rejected("teleprompter.font-size.invalid", "Некорректное изменение размера шрифта.");
        main.Teleprompter.GlobalTeleprompter.FontSize += delta;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Any weight other than Bold, for example SemiBold, becomes Bold; only Bold goes back to
    /// Normal.
    /// </summary>
    private static void ToggleTeleprompterBold(MainViewModel main)
    {
        var teleprompter = main.Teleprompter.GlobalTeleprompter;
        teleprompter.FontWeight = teleprompter.FontWeight == FontWeight.Bold
            ? FontWeight.Normal
            : FontWeight.Bold;
    }

    private static void ToggleTeleprompterItalic(MainViewModel main)
    {
        var teleprompter = main.Teleprompter.GlobalTeleprompter;
        teleprompter.FontStyle = teleprompter.FontStyle == FontStyle.Italic
            ? FontStyle.Normal
            : FontStyle.Italic;
    }

    /// <summary>
    /// Accepts only "#RRGGBB" or "#AARRGGBB" that Color.TryParse also accepts. The six-digit form
    /// keeps the alpha of the color being replaced. Example: background alpha 0x80 and argument
    /// "#FF0000" give a red background that stays at alpha 0x80. A nine-digit argument replaces
    /// alpha as well.
    /// </summary>
    private static StudioCommandResult SetTeleprompterColor(
        MainViewModel main,
        string? argument,
        bool background)
    {
        if (argument is null || argument.Length is not (7 or 9) || argument[0] != '#'
            || !Color.TryParse(argument, out var color))
        {
            return StudioCommandResult.Rejected("teleprompter.color.invalid", "Некорректный цвет телесуфлёра.");
        }
        var teleprompter = main.Teleprompter.GlobalTeleprompter;
        if (argument.Length == 7)
        {
            color = Color.FromArgb(
                background ? teleprompter.BackgroundColor.A : teleprompter.Color.A,
                color.R,
                color.G,
                color.B);
        }
        if (background) teleprompter.BackgroundColor = color;
        else teleprompter.Color = color;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// The round trip through ToString rejects numeric strings and other spellings, and only Left,
    /// Center and Right pass. Justify, for example, is rejected even though it parses.
    /// </summary>
    private static StudioCommandResult SetTeleprompterAlignment(MainViewModel main, string? argument)
    {
        if (!Enum.TryParse<TextAlignment>(argument, false, out var alignment)
            || !string.Equals(alignment.ToString(), argument, StringComparison.Ordinal)
            || alignment is not (TextAlignment.Left or TextAlignment.Center or TextAlignment.Right))
        {
            return StudioCommandResult.Rejected("teleprompter.alignment.invalid", "Некорректное выравнивание телесуфлёра.");
        }
        main.Teleprompter.GlobalTeleprompter.TextAlignment = alignment;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// The delta is scaled by one tenth: an argument of "5" adds 0.5 to the horizontal padding
    /// percent, and "-10" removes 1.
    /// </summary>
    private static StudioCommandResult ChangeTeleprompterPadding(MainViewModel main, string? argument)
    {
        if (!TryParseDouble(argument, out var delta) || delta == 0)
            return StudioCommandResult.Rejected("teleprompter.padding.invalid", "Некорректное изменение отступа телесуфлёра.");
        main.Teleprompter.GlobalTeleprompter.HorizontalPaddingPercent += delta / 10.0;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Adds the raw delta to the background opacity; zero is rejected and no range check is done
    /// here.
    /// </summary>
    private static StudioCommandResult ChangeTeleprompterBackgroundOpacity(MainViewModel main, string? argument)
    {
        if (!TryParseDouble(argument, out var delta) || delta == 0)
            return StudioCommandResult.Rejected("teleprompter.background-opacity.invalid", "Некорректное изменение прозрачности фона.");
        main.Teleprompter.GlobalTeleprompter.BackgroundOpacity += delta;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// The argument must be '#' followed by six or eight hex digits that parse as an unsigned
    /// integer. Line and Marker write LineColorHex, and every tool not matched below writes
    /// DrawingColorHex. Rectangle and Circle write the fill color when ShapeHasFill is set,
    /// otherwise the outline color.
    /// </summary>
    internal static StudioCommandResult SetDrawingColor(
        DrawingSettings settings,
        InkTool tool,
        string? argument)
    {
        if (argument is null || argument.Length is not (7 or 9) || argument[0] != '#'
            || !uint.TryParse(argument.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
        {
            return StudioCommandResult.Rejected("drawing.color.invalid", "Некорректный цвет рисования.");
        }
        switch (tool)
        {
            case InkTool.Line or InkTool.Marker:
                settings.LineColorHex = argument;
                break;
            case InkTool.Rectangle or InkTool.Circle:
                if (settings.ShapeHasFill)
                {
                    settings.FillColorHex = argument;
                    // With a nine-character fill color, the alpha digits also set Opacity.
                    // Example: "#80FF0000" gives 0x80 = 128, and 128 / 255 ≈ 0.502.
                    if (argument.Length == 9)
                        settings.Opacity = byte.Parse(argument.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
                }
                else
                {
                    settings.ShapeOutlineColorHex = argument;
                }
                break;
            default:
                settings.DrawingColorHex = argument;
                break;
        }
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Adds a nonzero finite delta to the thickness; the keyboard shortcuts send "-5" and "5"
    /// through this method, and no clamping is done here.
    /// </summary>
    private static StudioCommandResult ChangeDrawingThickness(MainViewModel main, string? argument)
    {
        if (!TryParseDouble(argument, out var delta) || !double.IsFinite(delta) || delta == 0)
            return StudioCommandResult.Rejected("drawing.thickness.invalid", "Некорректное изменение толщины.");
        main.DrawingSettings.Thickness += delta;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Sets an absolute thickness, accepted only from 0.5 to 50 inclusive. Example: "0.4" and "51"
    /// are rejected, while "0.5" and "50" pass.
    /// </summary>
    internal static StudioCommandResult SetDrawingThickness(DrawingSettings settings, string? argument)
    {
        if (!TryParseDouble(argument, out var thickness) || !double.IsFinite(thickness)
            || thickness is < 0.5 or > 50.0)
        {
            return StudioCommandResult.Rejected("drawing.thickness.invalid",
                $"Толщина рисования должна быть от 0,5 до {50.0}.");
        }
        settings.Thickness = thickness;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Only the sign of the integer argument matters: positive moves up, negative moves down, and
    /// zero is rejected. Unlocked selected elements are expanded by ExpandSelectedGroups. The
    /// scene's elements are ordered by ZIndex and shifted one step, and the whole new order is
    /// applied as one undoable layer-order operation. Rejects when nothing could move.
    /// </summary>
    private static StudioCommandResult MoveSelectionLayer(MainViewModel main, string? argument)
    {
        if (!int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out var direction) || direction == 0)
            return StudioCommandResult.Rejected("selection.layer.direction.invalid", "Некорректное направление изменения слоя.");
        var scene = main.Project.Project.CurrentScene;
        if (scene is null) return StudioCommandResult.Rejected("scene.unavailable", "Текущий слайд недоступен.");
        var seeds = main.Selection.SelectedElements.Where(element => !element.IsLocked).ToArray();
        var selected = ExpandSelectedGroups(scene, seeds);
        if (selected.Count == 0)
            return StudioCommandResult.Rejected("selection.empty", "Нет выделенных элементов.");
        var order = scene.Elements.OrderBy(element => element.ZIndex).ToList();
        var selectedSet = new HashSet<SceneElement>(selected);
        var moved = direction > 0 ? MoveLayerUp(order, selectedSet) : MoveLayerDown(order, selectedSet);
        if (!moved) return StudioCommandResult.Rejected("selection.layer.boundary", "Выделение уже находится на границе слоя.");
        main.Project.UndoableOps.SetElementsLayerOrder(scene, order);
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Duplicates the distinct, unlocked selected elements that belong to the current scene. The
    /// copies then become the selection, so the next command acts on them. If the operation
    /// produces no copies, the command is rejected.
    /// </summary>
    private static StudioCommandResult DuplicateSelection(MainViewModel main)
    {
        var scene = main.Project.Project.CurrentScene;
        if (scene is null) return StudioCommandResult.Rejected("scene.unavailable", "Текущий слайд недоступен.");
        var seeds = main.Selection.SelectedElements.Where(element => scene.Elements.Contains(element) && !element.IsLocked).Distinct().ToArray();
        if (seeds.Length == 0) return StudioCommandResult.Rejected("selection.empty", "Нет выделенных элементов.");
        var duplicates = main.Project.UndoableOps.DuplicateElements(main.Project.Project.AudioRouting, scene, seeds);
        if (duplicates.Count == 0) return StudioCommandResult.Rejected("selection.duplicate.unavailable", "Выделение нельзя дублировать.");
        main.Selection.SelectedElements = duplicates;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Removes the distinct, unlocked selected elements in the current scene through the undoable
    /// operations, then clears the selection.
    /// </summary>
    private static StudioCommandResult DeleteSelection(MainViewModel main)
    {
        var scene = main.Project.Project.CurrentScene;
        if (scene is null) return StudioCommandResult.Rejected("scene.unavailable", "Текущий слайд недоступен.");
        var elements = main.Selection.SelectedElements.Where(element => scene.Elements.Contains(element) && !element.IsLocked).Distinct().ToArray();
        if (elements.Length == 0) return StudioCommandResult.Rejected("selection.empty", "Нет выделенных элементов.");
        main.Project.UndoableOps.RemoveElements(scene, elements);
        main.Selection.SelectedElements = [];
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Pins each eligible element by its own PinElement call and then clears the selection. With no
    /// current scene nothing is eligible, so the rejection is selection.pin.unavailable instead of
    /// scene.unavailable.
    /// </summary>
    private static StudioCommandResult PinSelection(MainViewModel main)
    {
        var elements = main.Selection.SelectedElements
            .Where(element => main.Project.Project.CurrentScene?.Elements.Contains(element) == true && !element.IsLocked)
            .Distinct()
            .ToArray();
        if (elements.Length == 0) return StudioCommandResult.Rejected("selection.pin.unavailable", "Выделение нельзя закрепить.");
        foreach (var element in elements) main.Project.UndoableOps.PinElement(main.Project.Project, element, 2);
        main.Selection.SelectedElements = [];
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// The boundary check uses the selection expanded by groups and checked against the ZIndex
    /// order, but the front and back operations receive the unexpanded selected elements. Example:
    /// with the selection already at the top of the order, moving to the front is rejected as
    /// selection.layer.boundary.
    /// </summary>
    private static StudioCommandResult MoveSelectionToBoundary(MainViewModel main, bool moveToFront)
    {
        var scene = main.Project.Project.CurrentScene;
        if (scene is null) return StudioCommandResult.Rejected("scene.unavailable", "Текущий слайд недоступен.");
        var seeds = main.Selection.SelectedElements.Where(element => scene.Elements.Contains(element) && !element.IsLocked).Distinct().ToArray();
        if (seeds.Length == 0) return StudioCommandResult.Rejected("selection.empty", "Нет доступных выделенных элементов.");
        var selected = ExpandSelectedGroups(scene, seeds);
        var order = scene.Elements.OrderBy(element => element.ZIndex).ToList();
        var selectedSet = new HashSet<SceneElement>(selected);
        if (moveToFront ? !CanMoveLayerUp(order, selectedSet) : !CanMoveLayerDown(order, selectedSet))
            return StudioCommandResult.Rejected("selection.layer.boundary", "Выделение уже находится на границе слоя.");
        if (moveToFront) main.Project.UndoableOps.BringElementsToFront(scene, seeds);
        else main.Project.UndoableOps.SendElementsToBack(scene, seeds);
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Grouping needs at least two distinct, unlocked elements from the current scene; a single
    /// element is rejected.
    /// </summary>
    private static StudioCommandResult GroupSelection(MainViewModel main)
    {
        var scene = main.Project.Project.CurrentScene;
        if (scene is null) return StudioCommandResult.Rejected("scene.unavailable", "Текущий слайд недоступен.");
        var elements = main.Selection.SelectedElements.Where(element => scene.Elements.Contains(element) && !element.IsLocked).Distinct().ToArray();
        if (elements.Length < 2) return StudioCommandResult.Rejected("selection.group.unavailable", "Для группы нужны минимум два доступных элемента.");
        main.Project.UndoableOps.GroupElements(elements);
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Passes only elements in the scene that carry a GroupId; lock state is not checked here.
    /// </summary>
    private static StudioCommandResult UngroupSelection(MainViewModel main)
    {
        var scene = main.Project.Project.CurrentScene;
        if (scene is null) return StudioCommandResult.Rejected("scene.unavailable", "Текущий слайд недоступен.");
        var elements = main.Selection.SelectedElements.Where(element => scene.Elements.Contains(element) && element.GroupId is not null).Distinct().ToArray();
        if (elements.Length == 0) return StudioCommandResult.Rejected("selection.ungroup.unavailable", "В выделении нет группы.");
        main.Project.UndoableOps.UngroupElements(scene, elements);
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Locked elements are filtered before and after group expansion, since expansion can add
    /// locked members of a selected group. All rotations happen while the transform scope is open;
    /// the scope is disposed at the end of the method, after every element is turned. Rotation is
    /// not wrapped: 330 becomes 375.
    /// </summary>
    internal static StudioCommandResult RotateSelection(
        Scene? scene,
        IEnumerable<SceneElement> selection,
        ISceneOperationScopes scopes)
    {
        if (scene is null) return StudioCommandResult.Rejected("scene.unavailable", "Текущий слайд недоступен.");
        var elements = ExpandSelectedGroups(scene, selection.Where(element => !element.IsLocked))
            .Where(element => !element.IsLocked)
            .ToArray();
        if (elements.Length == 0) return StudioCommandResult.Rejected("selection.empty", "Выберите элемент для поворота.");
        using var _ = scopes.BeginTransformOperation(scene, elements);
        foreach (var element in elements) element.Rotation += 45f;
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Walks from the second-highest position down, swapping each selected element with an
    /// unselected one directly above. Going top-down lets a block move together: [A,B,C,D] with
    /// {A,B} selected becomes [C,A,B,D]. A selected element at the top, or under another selected
    /// element that could not move, stays put. Example: [A,B,C] with {B,C} selected returns false.
    /// </summary>
    private static bool MoveLayerUp(IList<SceneElement> order, ISet<SceneElement> selected)
    {
        var moved = false;
        for (var index = order.Count - 2; index >= 0; index--)
            if (selected.Contains(order[index]) && !selected.Contains(order[index + 1]))
            {
                (order[index], order[index + 1]) = (order[index + 1], order[index]);
                moved = true;
            }
        return moved;
    }

    /// <summary>
    /// Mirror of MoveLayerUp, walking bottom-up so a selected block moves down by one as a unit:
    /// [A,B,C,D] with {C,D} selected becomes [A,C,D,B].
    /// </summary>
    private static bool MoveLayerDown(IList<SceneElement> order, ISet<SceneElement> selected)
    {
        var moved = false;
        for (var index = 1; index < order.Count; index++)
            if (selected.Contains(order[index]) && !selected.Contains(order[index - 1]))
            {
                (order[index], order[index - 1]) = (order[index - 1], order[index]);
                moved = true;
            }
        return moved;
    }

    /// <summary>
    /// Playback needs an open teleprompter viewer in the projection; otherwise the command is
    /// rejected and nothing is toggled.
    /// </summary>
    internal static StudioCommandResult ToggleTeleprompterPlayback(ViewModels.Managers.TeleprompterManager manager)
    {
        if (!manager.HasActiveViewer)
            return StudioCommandResult.Rejected("teleprompter.window.closed", "Сначала включите виджет суфлёра в проекции.");
        manager.GlobalTeleprompter.TogglePlay();
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Resets the scroll position only when a viewer is active, with the same rejection as
    /// playback.
    /// </summary>
    internal static StudioCommandResult ResetTeleprompter(ViewModels.Managers.TeleprompterManager manager)
    {
        if (!manager.HasActiveViewer)
            return StudioCommandResult.Rejected("teleprompter.window.closed", "Сначала включите виджет суфлёра в проекции.");
        manager.GlobalTeleprompter.ResetScroll();
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Only the sign of the argument is used, so each press scrolls exactly one line. Example:
    /// "-2.5" scrolls by -1 and "3" by 1; "0" is rejected.
    /// </summary>
    internal static StudioCommandResult ScrollTeleprompter(ViewModels.Managers.TeleprompterManager manager, string? argument)
    {
        if (!manager.HasActiveViewer)
            return StudioCommandResult.Rejected("teleprompter.window.closed", "Сначала включите виджет суфлёра в проекции.");
        if (!TryParseDouble(argument, out var direction) || direction == 0)
            return StudioCommandResult.Rejected("teleprompter.scroll.invalid", "Некорректное направление прокрутки.");

        ScrollTeleprompter(manager.GlobalTeleprompter, Math.Sign(direction));
        return StudioCommandResult.Success();
    }

    internal static void ScrollTeleprompter(GlobalTeleprompterViewModel teleprompter, int direction)
    {
        teleprompter.ScrollByLines(direction);
    }

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Float, so "0.5" parses but "0,5" does
    /// not. Values that parse as NaN or infinity are rejected.
    /// </summary>
    private static bool TryParseDouble(string? value, out double result)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
            && double.IsFinite(result);
    }

    /// <summary>
    /// Builds device entries for the snapshot, groups first. The builder capacity is the device
    /// count plus the group count. A group is listed only when it resolves to at least one device.
    /// Its entry is available if any device has a known state, on only if all devices are on, and
    /// busy if any device is busy. Devices whose GroupId matches an existing group are left out, so
    /// a grouped device appears only through its group.
    /// </summary>
    internal static ImmutableArray<StreamDeckDeviceState> CaptureDeviceStates(LightControlViewModel control)
    {
        var states = ImmutableArray.CreateBuilder<StreamDeckDeviceState>(control.Devices.Count + control.DeviceGroups.Count);
        foreach (var group in control.DeviceGroups)
        {
            var devices = control.ResolveDeviceTargets(group.Id, true);
            if (devices.Length == 0) continue;
            states.Add(new StreamDeckDeviceState(
                StreamDeckDeviceArguments.Group(group.Id),
                group.DisplayName,
                group.Icon,
                devices.Any(device => device.IsOn.HasValue),
                devices.Length > 0 && devices.All(device => device.IsOn == true),
                devices.Any(device => device.IsBusy)));
        }
        foreach (var device in control.Devices)
        {
            if (control.DeviceGroups.Any(group => group.Id == device.GroupId)) continue;
            states.Add(new StreamDeckDeviceState(
                StreamDeckDeviceArguments.Device(device.Id),
                device.Name,
                device.Icon,
                device.IsOn is not null,
                device.IsOn == true,
                device.IsBusy));
        }
        return states.ToImmutable();
    }

    /// <summary>
    /// For a filled Rectangle or Circle, the color is AlphaByte as two hex digits plus FillColorHex
    /// from its fourth character on. Example: AlphaByte 128 and fill "#FF112233" give "#80112233".
    /// </summary>
    internal static string GetToolColor(DrawingSettings settings, InkTool tool) => tool switch
    {
        InkTool.Line or InkTool.Marker => settings.LineColorHex,
        InkTool.Rectangle or InkTool.Circle => settings.ShapeHasFill
            ? $"#{settings.AlphaByte:X2}{settings.FillColorHex[3..]}"
            : settings.ShapeOutlineColorHex,
        _ => settings.DrawingColorHex
    };

    /// <summary>
    /// A role counts as available when at least one device with that role reports a known on/off
    /// state.
    /// </summary>
    private bool IsLightGroupAvailable(LightRole role)
    {
        return _lightControl.Devices.Any(device => device.Role == role && device.IsOn is not null);
    }

    /// <summary>
    /// A role counts as enabled when at least one device with that role is on.
    /// </summary>
    private bool IsLightGroupEnabled(LightRole role)
    {
        return _lightControl.Devices.Any(device => device.Role == role && device.IsOn == true);
    }

    /// <summary>
    /// A device or group argument in the StreamDeckDeviceArguments format is toggled directly.
    /// Otherwise the argument must be exactly Main, Background or Rim, or null for every light. The
    /// new state is "on" only when none of the chosen devices is on, so a mixed set turns off.
    /// Partial success returns the partial-failure result, full success returns success, and no
    /// successes returns light.unavailable.
    /// </summary>
    private async Task<StudioCommandResult> ToggleLightAsync(
        string? groupArgument,
        CancellationToken cancellationToken)
    {
        if (StreamDeckDeviceArguments.TryParse(groupArgument, out var targetId, out var preferGroup))
            return GetDeviceCommandResult(await _lightControl.ToggleTargetStateAsync(targetId, preferGroup, cancellationToken));
        LightRole? role = groupArgument switch
        {
            "Main" => LightRole.Main,
            "Background" => LightRole.Background,
            "Rim" => LightRole.Rim,
            _ => null,
        };
        // A non-null argument that matches neither format is rejected instead of toggling every
        // light.
        if (groupArgument is not null && role is null)
            return StudioCommandResult.Rejected("light.group.invalid", "Группа света не поддерживается.");

        var devices = _lightControl.Devices
            .Where(device => role is null || device.Role == role.Value)
            .ToArray();
        if (devices.Length == 0)
            return StudioCommandResult.Rejected("light.unavailable", "Источники света не настроены.");

        var turnOn = !devices.Any(device => device.IsOn == true);
        var group = await _lightControl.SetGroupStateAsync(role, turnOn, cancellationToken);
        if (group.SuccessCount > 0 && group.SuccessCount != group.TargetCount)
            return GetDeviceCommandResult(group);
        return group.SuccessCount > 0
            ? StudioCommandResult.Success()
            : StudioCommandResult.Rejected("light.unavailable", "Источники света недоступны.");
    }

    /// <summary>
    /// Success requires at least one target with every target succeeding. Zero successes, including
    /// zero targets, give device.unavailable. Anything else gives device.partial-failure with a
    /// localized message. Example: 2 of 3 succeeding formats the partial message with 2 and 3.
    /// </summary>
    internal static StudioCommandResult GetDeviceCommandResult(
        LightControlViewModel.LightControlResult result)
    {
        if (result.TargetCount > 0 && result.SuccessCount == result.TargetCount)
            return StudioCommandResult.Success();
        var localization = LocalizationManager.Instance;
        return result.SuccessCount <= 0
            ? StudioCommandResult.Rejected("device.unavailable", localization.Get("SmartDevices_CommandUnavailable"))
            : StudioCommandResult.Rejected(
                "device.partial-failure",
                string.Format(
                    CultureInfo.CurrentCulture,
                    localization.Get("SmartDevices_CommandPartial"),
                    result.SuccessCount,
                    result.TargetCount));
    }

    /// <summary>
    /// True as soon as any selected element has an unselected element directly above it, which is
    /// the same condition under which MoveLayerUp swaps.
    /// </summary>
    private static bool CanMoveLayerUp(IReadOnlyList<SceneElement> order, ISet<SceneElement> selected)
    {
        for (var index = 0; index + 1 < order.Count; index++)
            if (selected.Contains(order[index]) && !selected.Contains(order[index + 1])) return true;
        return false;
    }

    /// <summary>
    /// True as soon as any selected element has an unselected element directly below it, matching
    /// MoveLayerDown.
    /// </summary>
    private static bool CanMoveLayerDown(IReadOnlyList<SceneElement> order, ISet<SceneElement> selected)
    {
        for (var index = 1; index < order.Count; index++)
            if (selected.Contains(order[index]) && !selected.Contains(order[index - 1])) return true;
        return false;
    }

    /// <summary>
    /// On the UI thread the command runs directly; otherwise it is dispatched. In both cases the
    /// returned task completes only when the command's own task finishes.
    /// </summary>
    private async Task<StudioCommandResult> InvokeOnUiThreadAsync(Func<Task<StudioCommandResult>> action)
    {
        return Dispatcher.UIThread.CheckAccess()
            ? await action()
            : await Dispatcher.UIThread.InvokeAsync(action);
    }

    /// <summary>
    /// Tool selection and thickness shortcuts run synchronously on the UI thread, bypassing the
    /// gate and ExecuteAsync, and without the repeat-press fill toggle. When the event arrives on
    /// another thread, before Attach or after disposal, they are dropped. Their rejections and
    /// exceptions are logged. All other mapped actions go through ExecuteAsync without being
    /// awaited, and unmapped actions are ignored.
    /// </summary>
    private void OnKeyBindingActionTriggered(object? sender, KeyBindingAction action)
    {
        var binding = MapKeyBindingAction(action);
        if (binding is null) return;
        if (binding.ActionId is "callavia.tool.select" or "callavia.drawing.thickness.change")
        {
            if (!Dispatcher.UIThread.CheckAccess() || _main is null || Volatile.Read(ref _disposed) != 0) return;
            try
            {
                var result = binding.ActionId == "callavia.tool.select"
                    ? SelectTool(_main, binding.Argument)
                    : ChangeDrawingThickness(_main, binding.Argument);
                if (!result.Succeeded)
                    DiagnosticsLogger.Warn("Input", $"Команда {binding.ActionId} отклонена: {result.Code}");
                PublishSnapshot();
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error("Input", exception);
            }
            return;
        }

        _ = ExecuteKeyboardBindingAsync(binding);
    }

    /// <summary>
    /// Expected rejections such as a slide boundary, an empty undo stack or a busy recording or
    /// streaming state are not logged; all other rejections produce a warning.
    /// </summary>
    private async Task ExecuteKeyboardBindingAsync(StreamDeckKeyBinding binding)
    {
        var result = await ExecuteAsync(binding);
        if (!result.Succeeded
            && result.Code is not ("slide.boundary"
                or "undo.unavailable"
                or "redo.unavailable"
                or "recording.busy"
                or "streaming.busy"))
        {
            DiagnosticsLogger.Warn("Input", $"Команда {binding.ActionId} отклонена: {result.Code}");
        }
    }

    /// <summary>
    /// Translates keyboard shortcuts into the same ActionId and argument strings that Stream Deck
    /// keys use, so both inputs share one set of handlers. Tool arguments are InkTool member names
    /// and thickness steps are ±5. Any action without a mapping returns null.
    /// </summary>
    internal static StreamDeckKeyBinding? MapKeyBindingAction(KeyBindingAction action)
    {
        return action switch
        {
            KeyBindingAction.SelectSelectionTool => new() { ActionId = "callavia.tool.select", Argument = nameof(InkTool.Selection) },
            KeyBindingAction.SelectInteractTool => new() { ActionId = "callavia.tool.select", Argument = nameof(InkTool.Interact) },
            KeyBindingAction.SelectEraserTool => new() { ActionId = "callavia.tool.select", Argument = nameof(InkTool.VectorEraser) },
            KeyBindingAction.SelectDrawingTool => new() { ActionId = "callavia.tool.select", Argument = nameof(InkTool.Drawing) },
            KeyBindingAction.SelectLineTool => new() { ActionId = "callavia.tool.select", Argument = nameof(InkTool.Line) },
            KeyBindingAction.SelectRectangleTool => new() { ActionId = "callavia.tool.select", Argument = nameof(InkTool.Rectangle) },
            KeyBindingAction.DecreaseThickness => new() { ActionId = "callavia.drawing.thickness.change", Argument = "-5" },
            KeyBindingAction.IncreaseThickness => new() { ActionId = "callavia.drawing.thickness.change", Argument = "5" },
            KeyBindingAction.NextSlide => new() { ActionId = "callavia.slide.next" },
            KeyBindingAction.PreviousSlide => new() { ActionId = "callavia.slide.previous" },
            KeyBindingAction.StartStopRecording => new() { ActionId = "callavia.output.record.toggle" },
            KeyBindingAction.ToggleStudioMode => new() { ActionId = "callavia.studio.toggle" },
            KeyBindingAction.ExitStudioMode => new() { ActionId = "callavia.studio.exit" },
            KeyBindingAction.ToggleTeleprompterPlayback => new() { ActionId = "callavia.teleprompter.playback.toggle" },
            _ => null
        };
    }

    /// <summary>
    /// Ignored while a shape tool is being applied. Teleprompter ScrollPosition changes are also
    /// ignored, so scrolling does not republish on every position change. Every other change first
    /// re-checks which undo manager is effective. The current shape tool is remembered when the
    /// tool, the fill flag or all drawing properties change, and the settings are saved when fill
    /// or line routing changes. A snapshot is published last.
    /// </summary>
    private void OnObservedPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (_applyingShape) return;
        if (sender is GlobalTeleprompterViewModel && eventArgs.PropertyName == nameof(GlobalTeleprompterViewModel.ScrollPosition)) return;
        RewireUndoManager();
        // Precedence groups this as (main view model and CurrentTool) or (drawing settings and
        // either ShapeHasFill or a null or empty name, which means all properties).
        if (sender is MainViewModel && eventArgs.PropertyName == nameof(MainViewModel.CurrentTool)
            || sender is DrawingSettings
            && (eventArgs.PropertyName is nameof(DrawingSettings.ShapeHasFill) || string.IsNullOrEmpty(eventArgs.PropertyName)))
            RememberObservedShape();
        if (sender is DrawingSettings
            && eventArgs.PropertyName is nameof(DrawingSettings.ShapeHasFill) or nameof(DrawingSettings.LineRouting))
            ScheduleShapeSettingsSave();
        PublishSnapshot();
    }

    /// <summary>
    /// Moves the PropertyChanged subscription to the project's current effective undo manager. When
    /// the reference is unchanged nothing happens, and with no attached view model the old manager
    /// is simply unhooked.
    /// </summary>
    private void RewireUndoManager()
    {
        var current = _main?.Project.EffectiveUndoRedoManager;
        if (ReferenceEquals(current, _subscribedUndoManager)) return;
        if (_subscribedUndoManager is not null)
            _subscribedUndoManager.PropertyChanged -= OnObservedPropertyChanged;
        _subscribedUndoManager = current;
        if (_subscribedUndoManager is not null)
            _subscribedUndoManager.PropertyChanged += OnObservedPropertyChanged;
    }

    private void OnRecordingStatusChanged(RecordingStatus status) => PublishSnapshot();

    private void OnRecordingProgressUpdated(RecordingProgress progress) => PublishSnapshot();

    private void OnStreamingStateChanged(bool isStreaming) => PublishSnapshot();

    private void OnOutputSessionsChanged() => PublishSnapshot();

    private void OnCreateSlideAvailabilityChanged(object? sender, EventArgs args) => PublishSnapshot();

    /// <summary>
    /// Off the UI thread, only the first request posts a Background-priority callback, and later
    /// requests return until it runs. On the UI thread the queued flag is cleared before capturing,
    /// so a change arriving during capture queues another refresh. The new snapshot is stored
    /// before handlers run, and each handler is invoked separately so one throwing subscriber is
    /// logged and the rest still run.
    /// </summary>
    private void PublishSnapshot()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            if (Interlocked.Exchange(ref _snapshotRefreshQueued, 1) == 0)
                Dispatcher.UIThread.Post(PublishSnapshot, DispatcherPriority.Background);
            return;
        }
        Interlocked.Exchange(ref _snapshotRefreshQueued, 0);

        var snapshot = CaptureSnapshot();
        Volatile.Write(ref _currentSnapshot, snapshot);
        var handlers = SnapshotChanged;
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                ((EventHandler<StudioControlSnapshot>)handler)(this, snapshot);
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error("StreamDeck", exception);
            }
        }
    }

    private void OnChromakeyStateChanged(object? sender, EventArgs e) => PublishSnapshot();

    /// <summary>
    /// Fills the per-shape fill flags when they are unset, from the stored preferences or else from
    /// the current ShapeHasFill. Line and Marker become active, and a repeat press with toggleFill
    /// flips routing between RightAngle and Straight; any other routing becomes RightAngle.
    /// Rectangle and Circle take their own fill flag, flipped on a repeat press. ShapeHasFill is
    /// assigned after SetActiveTool, so the per-shape value is the one left in place. Example:
    /// Rectangle active with RectangleHasFill true, pressed again with toggle, ends with fill
    /// false.
    /// </summary>
    internal static void ApplyShapeSelection(
        DrawingSettings drawing,
        StreamDeckSettings preferences,
        InkTool currentTool,
        InkTool requestedTool,
        bool toggleFill)
    {
        drawing.RectangleHasFill ??= preferences.RectangleHasFill ?? drawing.ShapeHasFill;
        drawing.CircleHasFill ??= preferences.CircleHasFill ?? drawing.ShapeHasFill;
        if (requestedTool is InkTool.Line or InkTool.Marker)
        {
            drawing.SetActiveTool(requestedTool);
            if (toggleFill && currentTool == requestedTool)
            {
                drawing.LineRouting = drawing.LineRouting == GeometricLineRouting.RightAngle
                    ? GeometricLineRouting.Straight
                    : GeometricLineRouting.RightAngle;
            }
        }
        if (requestedTool is InkTool.Rectangle or InkTool.Circle)
        {
            var fill = requestedTool != InkTool.Circle ? drawing.RectangleHasFill!.Value : drawing.CircleHasFill!.Value;
            if (toggleFill && currentTool == requestedTool) fill = !fill;
            drawing.SetActiveTool(requestedTool);
            drawing.ShapeHasFill = fill;
        }
        // The requested tool's name is recorded for every call, including non-shape tools.
        preferences.SelectedShapeTool = requestedTool.Name();
    }

    /// <summary>
    /// Records the current tool as the selected shape only for shape tools, and writes and saves
    /// only when the stored name differs.
    /// </summary>
    private void RememberObservedShape()
    {
        if (_main is null || !StreamDeckSettings.IsShapeTool(_main.CurrentTool.Name())) return;
        var preferences = _appSettings.StreamDeck;
        var current = _main.CurrentTool.Name();
        if (preferences.SelectedShapeTool == current) return;
        preferences.SelectedShapeTool = current;
        ScheduleShapeSettingsSave();
    }

    /// <summary>
    /// Takes the same hex format as SetDrawingColor. A fill color is stored, and with eight digits
    /// its alpha also becomes the outline's alpha. The line color then becomes outline alpha plus
    /// fill RGB, and the line outline takes the outline alpha. An outline color replaces the line
    /// outline and lends its alpha to the line color. Example: outline "#FF000000" with fill
    /// "#80FF0000" gives outline "#80000000" and line color "#80FF0000".
    /// </summary>
    internal static StudioCommandResult SetShapeColor(DrawingSettings settings, string? argument, bool fill)
    {
        if (argument is null || argument.Length is not (7 or 9) || argument[0] != '#'
            || !uint.TryParse(argument.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
        {
            return StudioCommandResult.Rejected("drawing.color.invalid", "Некорректный цвет фигуры.");
        }
        if (fill)
        {
            settings.FillColorHex = argument;
            if (argument.Length == 9) settings.ShapeOutlineColorHex = argument[..3] + settings.ShapeOutlineColorHex[3..];
            settings.LineColorHex = GetShapeFillColor(settings);
            settings.LineOutlineColorHex = settings.ShapeOutlineColorHex[..3] + settings.LineOutlineColorHex[3..];
        }
        else
        {
            settings.ShapeOutlineColorHex = argument;
            settings.LineOutlineColorHex = settings.ShapeOutlineColorHex;
            settings.LineColorHex = settings.ShapeOutlineColorHex[..3] + settings.LineColorHex[3..];
        }
        return StudioCommandResult.Success();
    }

    /// <summary>
    /// Combines the outline's alpha digits with the fill's RGB digits: outline "#40000000" and fill
    /// "#FF00FF00" give "#4000FF00".
    /// </summary>
    internal static string GetShapeFillColor(DrawingSettings settings)
        => settings.ShapeOutlineColorHex[..3] + settings.FillColorHex[3..];
}
