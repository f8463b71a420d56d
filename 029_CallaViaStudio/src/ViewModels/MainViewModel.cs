/*
 * Acts as the root view model of the studio window. The constructor takes settings, status,
 * manager and service objects from bundles and exposes them, together with the commands, to the
 * UI. It tracks the active ink tool and raises change notifications for every flag derived from
 * it, so bindings refresh after each tool switch. Workspace events flow into handlers that write
 * the list of open presentations and the active id back into AppSettings. On the next start,
 * InitializeWorkspaceAsync reads that list to restore the documents. Recording and streaming
 * toggles run on background tasks and post failures back to the UI thread, and file commands pick
 * a workspace or import path by file extension.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Subtitles;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.ViewModels.Project;
using CallaVia.Studio.ViewModels.ProjectSync;
using CallaVia.Studio.ViewModels.Animation;
using CallaVia.Studio.ViewModels.Audio;
using CallaVia.Studio.ViewModels.Layers;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.DocumentImport;
using CallaVia.Studio.Services.DocumentImport.Books;
using CallaVia.Studio.ViewModels.Bundles;
using CallaVia.Studio.ViewModels.Managers;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Most members read or write shared state on Workspace, AppSettings and _recordingService, so the
/// event handlers and commands rely on the constructor having assigned every field first.
/// </summary>
public sealed class MainViewModel : BaseViewModel
{
    private readonly IPlatformCompatibilityService _compatibilityService;
    private readonly IKeyBindingService _keyBindingService;
    private readonly INotificationService _notifications;
    private readonly IRecordingService _recordingService;
    private readonly ISystemService _systemService;
    private readonly IFileDialogService _fileDialogService;
    private readonly PresentationExportManager _presentationExportManager;
    /// <summary>
    /// Holds a RecordingStopOrigin stored as an int so Interlocked.Exchange can swap it atomically
    /// across threads. ToggleRecordingAsync writes it and ConsumeRecordingStopOrigin reads it and
    /// resets it to Studio in one step.
    /// </summary>
    private int _pendingRecordingStopOrigin;
    /// <summary>
    /// Backing field for CurrentTool; the Is*ToolActive properties read it directly rather than
    /// through the property.
    /// </summary>
    private InkTool currentTool;

    /// <summary>
    /// Remembers which eraser variant was chosen last, true for Eraser and false for EraserArea. It
    /// keeps its value while a non-eraser tool is active, so CurrentEraserTool can bring back the
    /// same variant later.
    /// </summary>
    private bool _eraserDeletesElements;
    private bool _isStudioMode;
    private readonly CameraSettingsViewModel _cameraSettings;
    private readonly RecordSettingsViewModel _recordSettings;
    private readonly StreamingSettingsViewModel _streamingSettings;
    private readonly DrawingSettings _drawingSettings;
    private readonly AudioMixerViewModel _audioMixerVm;
    private AnimationStudioViewModel _animationStudioVm;
    /// <summary>
    /// Fields must be assigned before SetDefaultTool runs, because the CurrentTool setter calls
    /// _drawingSettings and Projection, and IsToolSupported reads _compatibilityService.
    /// </summary>
    public MainViewModel(
        ProjectViewModel project,
        MainSettingsBundle settings,
        MainStatusBundle status,
        MainManagersBundle managers,
        MainServicesBundle services,
        MediaCaptureServiceProvider captureServiceProvider,
        PresentationWorkspace workspace)
    {
        // Every bundle is checked before any field is set, so a null argument leaves no half-built
        // object observing the workspace.
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(managers);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(captureServiceProvider);
        ArgumentNullException.ThrowIfNull(workspace);

        _keyBindingService = services.KeyBinding;
        _notifications = services.Notifications;
        _compatibilityService = services.Compatibility;
        _recordingService = services.Recording;
        _systemService = services.System;
        _fileDialogService = services.FileDialog;
        _presentationExportManager = services.PresentationExport;
        SubtitleOverlay = services.SubtitleOverlay;

        Project = project;
        SpeakerGuide = new SpeakerGuideViewModel(project);

        Settings = settings.Settings;
        RecordingStatus = status.Recording;
        StreamingStatus = status.Streaming;
        StatusBar = status.StatusBar;
        RecordedTakes = status.Takes;
        CloudSyncStatus = status.CloudSync;

        _cameraSettings = settings.Camera;
        _recordSettings = settings.Record;
        _audioMixerVm = settings.AudioMixer;
        _streamingSettings = settings.Streaming;
        _drawingSettings = settings.Drawing;
        AppSettings = settings.App;

        Peripherals = managers.Peripherals;
        Teleprompter = managers.Teleprompter;
        Projection = managers.Projection;
        Transitions = managers.Transitions;
        Selection = managers.Selection;
        CaptureServiceProvider = captureServiceProvider;
        Workspace = workspace;
        // These three subscriptions drive the binding refreshes, the SetToolCommand re-evaluation
        // and the session persistence done in the handlers below.
        Workspace.PropertyChanged += OnWorkspacePropertyChanged;
        Workspace.RecoveryStatePreserving += OnWorkspaceRecoveryStatePreserving;
        Workspace.Documents.CollectionChanged += OnWorkspaceDocumentsChanged;
        // Presets are loaded before the PresetsChanged handler is attached, so loading them cannot
        // trigger a save of the same list.
        _cameraSettings.LoadPresets(AppSettings.CameraPresets);
        // Each preset change converts the whole list to DTOs and saves AppSettings at once, so the
        // stored presets follow every edit.
        _cameraSettings.PresetsChanged += presets =>
        {
            AppSettings.CameraPresets = presets.Select(p => p.ToDto()).ToList();
            AppSettings.Save();
        };
        Peripherals.LoadMonitors();

        // CanSetTool depends on HasOpenPresentation, so OnWorkspacePropertyChanged raises
        // CanExecuteChanged whenever the active document changes.
        SetToolCommand = new Command<InkTool>(SetTool, CanSetTool);
        ToggleRecordingCommand = new AsyncCommand(ToggleRecordingAsync);
        ToggleStreamingCommand = new AsyncCommand(ToggleStreamingAsync);
        // CanToggleStreaming reads both the status and the settings object, so a change in either
        // must re-raise it.
        StreamingStatus.PropertyChanged += OnStreamingAvailabilityChanged;
        StreamingSettings.PropertyChanged += OnStreamingAvailabilityChanged;
        ToggleStudioModeCommand = new Command(_ => RequestStudioModeToggle());
        OpenKioskScenariosCommand = new Command(_ => RequestOpenKioskScenarios());
        ToggleLanguageCommand = new Command(ToggleLanguage);
        ToggleThemeCommand = new Command(ToggleTheme);
        SaveProjectCommand = new AsyncCommand(SaveCurrentProjectAsync);
        SaveProjectAsCommand = new AsyncCommand(SaveProjectAsAsync);
        NewPresentationCommand = new AsyncCommand(NewPresentationAsync);
        ClosePresentationCommand = new AsyncCommand(ClosePresentationAsync);
        OpenProjectCommand = new AsyncCommand(OpenProjectAsync);
        ImportDocumentCommand = new AsyncCommand(ImportDocumentAsync);
        ExportPresentationCommand = new AsyncCommand(ExportPresentationAsync);
        OpenRecordingsFolderCommand = new Command(OpenRecordingsFolder);

        // Projection is told the tool directly as well, which also covers the case where the
        // setter saw no change from the field's initial value and skipped its own call.
        SetDefaultTool();
        Projection.SetActiveTool(CurrentTool);
        AnimationStudioVm = services.AnimationStudio;
        AnimationTimelineVm = services.AnimationTimeline;
        ElementsPanelVm = services.ElementsPanel;
        AnimationInspectorVm = services.AnimationInspector;
        // Lets the elements panel switch the editor to the Select tool when it opens its element
        // inspector.
        ElementsPanelVm.ActivateElementInspector = ActivateElementInspector;
    }

    public SettingsViewModel Settings { get; }

    public AppSettings AppSettings { get; set; }

    public ProjectViewModel Project { get; }

    public RecordingStatusViewModel RecordingStatus { get; }

    public SubtitleOverlayService SubtitleOverlay { get; }

    public StreamingStatusViewModel StreamingStatus { get; }

    public StatusBarViewModel StatusBar { get; }

    /// <summary>
    /// While a state change is in progress nothing is allowed. Otherwise stopping an active stream
    /// is always allowed, and starting one needs CanStream; for example, IsStreaming false with
    /// CanStream false gives false.
    /// </summary>
    public bool CanToggleStreaming => !StreamingStatus.IsChangingState
        && (StreamingStatus.IsStreaming || StreamingSettings.CanStream);

    public RecordedTakesViewModel RecordedTakes { get; }

    public CloudSyncStatusViewModel CloudSyncStatus { get; }

    public SpeakerGuideViewModel SpeakerGuide { get; }
    public IKeyBindingService KeyBindingService => _keyBindingService;

    public PresentationWorkspace Workspace { get; }

    public bool HasOpenPresentation => Workspace.ActiveDocument is not null;

    /// <summary>The tool options edit the open presentation, so they are disabled while none is open.</summary>
    public bool IsEditingEnabled => HasOpenPresentation;

    /// <summary>The slide list shows the open presentation's slides.</summary>
    public bool IsSlidesPanelVisible => HasOpenPresentation;

    /// <summary>The tool options show the media selection's controls while there is one.</summary>
    public bool IsMediaSelectionVisible => Workspace.MediaSelection is not null;

    public PeripheralManager Peripherals { get; }

    public TeleprompterManager Teleprompter { get; }

    public ProjectionManager Projection { get; }

    public TransitionManager Transitions { get; }

    public SelectionManager Selection { get; }

    /// <summary>
    /// Raises every derived tool flag and informs both drawing settings and projection, but only
    /// when the value actually changes.
    /// </summary>
    public InkTool CurrentTool
    {
        get => currentTool;
        set
        {
            if (SetProperty(ref currentTool, value))
            {
                // Only eraser tools update the remembered eraser variant; switching to the brush
                // leaves the last eraser choice intact.
                if (value == InkTool.Eraser || value == InkTool.EraserArea)
                {
                    _eraserDeletesElements = value == InkTool.Eraser;
                    OnPropertyChanged(nameof(EraserDeletesElements));
                    OnPropertyChanged(nameof(CurrentEraserTool));
                }
                _drawingSettings.SetActiveTool(value);
                OnPropertyChanged(nameof(IsStrokeLikeToolActive));
                OnPropertyChanged(nameof(IsGeometricToolActive));
                OnPropertyChanged(nameof(IsLineToolActive));
                OnPropertyChanged(nameof(IsShapeToolActive));
                OnPropertyChanged(nameof(IsFreehandToolActive));
                OnPropertyChanged(nameof(IsDrawingToolActive));
                OnPropertyChanged(nameof(IsEraserToolActive));
                OnPropertyChanged(nameof(IsSilhouetteToolActive));
                OnPropertyChanged(nameof(IsTeleprompterToolActive));
                Projection.SetActiveTool(value);
            }
        }
    }

    /// <summary>
    /// Counts both erasers as stroke-like next to the brush, so IsDrawingToolActive is also true
    /// while erasing.
    /// </summary>
    public bool IsStrokeLikeToolActive => currentTool == InkTool.PaintBrush || IsEraserToolActive;

    public bool IsEraserToolActive => currentTool == InkTool.Eraser || currentTool == InkTool.EraserArea;

    public bool IsSilhouetteToolActive => currentTool == InkTool.Silhouette;

    public bool IsTeleprompterToolActive => currentTool == InkTool.Teleprompter;

    /// <summary>
    /// Maps the remembered flag back to a tool: true yields Eraser, false yields EraserArea.
    /// </summary>
    public InkTool CurrentEraserTool => _eraserDeletesElements ? InkTool.Eraser : InkTool.EraserArea;

    /// <summary>
    /// Changing the flag while an eraser is active switches CurrentTool to the matching variant.
    /// Example: EraserArea active, flag set to true, CurrentEraserTool becomes Eraser, and the
    /// CurrentTool setter writes true into the flag again, which SetProperty sees as no change.
    /// </summary>
    public bool EraserDeletesElements
    {
        get => _eraserDeletesElements;
        set
        {
            if (!SetProperty(ref _eraserDeletesElements, value)) return;
            OnPropertyChanged(nameof(CurrentEraserTool));
            if (IsEraserToolActive)
                CurrentTool = CurrentEraserTool;
        }
    }

    public bool IsGeometricToolActive => currentTool == InkTool.Line
        || currentTool == InkTool.Curve
        || currentTool == InkTool.Ellipse
        || currentTool == InkTool.Rectangle;

    public bool IsLineToolActive => currentTool == InkTool.Line
        || currentTool == InkTool.Curve;

    public bool IsShapeToolActive => currentTool == InkTool.Ellipse
        || currentTool == InkTool.Rectangle;

    public bool IsFreehandToolActive => currentTool == InkTool.PaintBrush;

    public bool IsDrawingToolActive => IsStrokeLikeToolActive || IsGeometricToolActive;

    /// <summary>
    /// Studio mode flips the two inverse flags used by the view, so both are re-raised on each
    /// change.
    /// </summary>
    public bool IsStudioMode
    {
        get => _isStudioMode;
        set { if (SetProperty(ref _isStudioMode, value)) { OnPropertyChanged(nameof(IsNotStudioMode)); OnPropertyChanged(nameof(ShowEditorChrome)); } }
    }
    public bool IsNotStudioMode => !_isStudioMode;

    /// <summary>The editor's toolbars, splitters, banner and status bar, hidden in studio mode.</summary>
    public bool ShowEditorChrome => !_isStudioMode;

    public ICommand SetToolCommand { get; }
    public ICommand OpenSupportCommand => new Command(OpenSupport);
    public ICommand ToggleRecordingCommand { get; }
    public ICommand ToggleStreamingCommand { get; }
    public ICommand ToggleStudioModeCommand { get; }
    public ICommand OpenKioskScenariosCommand { get; }
    public ICommand ToggleLanguageCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand SaveProjectCommand { get; }
    public ICommand SaveProjectAsCommand { get; }
    public ICommand NewPresentationCommand { get; }
    public ICommand ClosePresentationCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand ImportDocumentCommand { get; }
    public ICommand ExportPresentationCommand { get; }
    public ICommand OpenRecordingsFolderCommand { get; }
    public AudioMixerViewModel AudioMixerVm => _audioMixerVm;

    public AnimationStudioViewModel AnimationStudioVm
    {
        get => _animationStudioVm;
        private set => SetProperty(ref _animationStudioVm, value);
    }

    public AnimationTimelineViewModel AnimationTimelineVm { get; }
    public ElementsPanelViewModel ElementsPanelVm { get; }
    public AnimationInspectorViewModel AnimationInspectorVm { get; }
    public CameraSettingsViewModel CameraSettings => _cameraSettings;
    public RecordSettingsViewModel RecordSettings => _recordSettings;
    public StreamingSettingsViewModel StreamingSettings => _streamingSettings;
    public DrawingSettings DrawingSettings => _drawingSettings;
    public MediaCaptureServiceProvider CaptureServiceProvider { get; }
    /// <summary>
    /// Saved session entries that failed to restore at startup. They are written back ahead of the
    /// live documents on each persist, so a failure does not erase the recovery record.
    /// </summary>
    private readonly List<OpenPresentationState> _unrestoredRecoveryEntries = new();

    /// <summary>
    /// Property names from both StreamingStatus and StreamingSettings are matched by string, so a
    /// renamed property there would stop refreshing CanToggleStreaming.
    /// </summary>
    private void OnStreamingAvailabilityChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "IsChangingState" or "IsStreaming" or "CanStream" or "IsEnabled"
            or "StreamKey" or "RtmpUrl" or "SelectedProtocol")
        {
            OnPropertyChanged(nameof(CanToggleStreaming));
        }
    }

    private void ActivateElementInspector() => CurrentTool = InkTool.Select;

    /// <summary>
    /// Does nothing if documents are already open. Otherwise it opens the startup file if one is
    /// given, or restores the saved session when OpenLastProjectOnStartup is set, and always ends
    /// with at least one document.
    /// </summary>
    public async Task InitializeWorkspaceAsync(string? startupFilePath, CancellationToken cancellationToken = default)
    {
        if (Workspace.Documents.Count > 0) return;

        try
        {
            PresentationDocumentSession? document = null;
            if (!string.IsNullOrWhiteSpace(startupFilePath))
            {
                document = await Workspace.OpenAsync(startupFilePath, cancellationToken);
            }
            else if (AppSettings.OpenLastProjectOnStartup)
            {
                // Session entries come deduplicated and capped by GetSavedPresentationSession, so
                // each id is restored at most once.
                var savedSession = GetSavedPresentationSession();
                var desiredActivePresentationId = AppSettings.ActivePresentationId;
                var restoredDocuments = new Dictionary<string, PresentationDocumentSession>(StringComparer.Ordinal);
                foreach (var entry in savedSession)
                {
                    // Cancellation is checked per entry so a long session restore can stop between
                    // documents.
                    cancellationToken.ThrowIfCancellationRequested();
                    // A path is kept only if the file still exists; otherwise null is passed and
                    // only the autosave copy can restore the entry.
                    var filePath = !string.IsNullOrWhiteSpace(entry.FilePath) && File.Exists(entry.FilePath) ? entry.FilePath : null;
                    try
                    {
                        // The autosave copy is tried first, and the file on disk is opened only
                        // when no autosave result comes back.
                        var restored = await Workspace.RestoreAutoSaveAsync(entry.PresentationId, filePath, cancellationToken);
                        if (restored is null && filePath is not null)
                            restored = await Workspace.OpenAsync(filePath, cancellationToken);
                        if (restored is not null)
                        {
                            restoredDocuments[entry.PresentationId] = restored;
                            // Without a stored active id the last restored document stays as the
                            // result.
                            document = restored;
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (CallaVia.Studio.Domain.Serialization.AnimationCompatibilityException ex)
                    {
                        // Keeps the entry so the next persist writes it back, then logs and shows
                        // a localized compatibility error.
                        _unrestoredRecoveryEntries.Add(entry);
                        DiagnosticsLogger.Error(nameof(MainViewModel), ex);
                        var localization = LocalizationManager.Instance;
                        _notifications.ShowError(localization.Get("AnimationCompatibilityTitle"), localization.Get("AnimationCompatibilityMessage"));
                    }
                    catch (Exception ex)
                    {
                        // Any other restore failure also keeps the entry but only logs it, without
                        // notifying the user.
                        _unrestoredRecoveryEntries.Add(entry);
                        DiagnosticsLogger.Error(
                            nameof(MainViewModel),
                            "Cannot restore presentation; preserving its recovery entry.\n" +
                            AppSettingsDiagnostics.DescribeFailure(ex));
                    }
                }

                // The active document from the last session is re-activated only if it was among
                // those restored; otherwise the last restored one remains.
                if (!string.IsNullOrWhiteSpace(desiredActivePresentationId)
                    && restoredDocuments.TryGetValue(desiredActivePresentationId, out var activeDocument))
                {
                    await Workspace.ActivateAsync(activeDocument, cancellationToken);
                    document = activeDocument;
                }
            }
            // When nothing was opened or restored, the workspace supplies a document so the editor
            // is never empty.
            document ??= await Workspace.EnsureDocumentOpenAsync(cancellationToken);
            PersistWorkspaceSession();
        }
        catch (Exception ex)
        {
            // This catch also receives OperationCanceledException, which the inner loop rethrows.
            // It shows the exception message to the user.
            _notifications.ShowError("Не удалось восстановить презентацию", ex.Message);
            // A new presentation is created only when the failure left no document open.
            if (Workspace.Documents.Count == 0)
                await Workspace.NewAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Blank ids are dropped, duplicates keep their first occurrence by ordinal comparison, and at
    /// most 64 entries remain. Example: ids A, empty, A, B give A, B.
    /// </summary>
    private OpenPresentationState[] GetSavedPresentationSession()
    {
        var sessions = AppSettings.OpenPresentations
            .Where(entry => !string.IsNullOrWhiteSpace(entry.PresentationId))
            .DistinctBy(entry => entry.PresentationId, StringComparer.Ordinal)
            .Take(64)
            .Select(entry => new OpenPresentationState
            {
                PresentationId = entry.PresentationId,
                FilePath = entry.FilePath,
                Title = entry.Title
            })
            .ToArray();
        if (sessions.Length > 0)
            return sessions;

        // Falls back to the single LastPresentationId and LastFilePath entry when the list holds
        // no usable entries.
        return string.IsNullOrWhiteSpace(AppSettings.LastPresentationId)
            ? Array.Empty<OpenPresentationState>()
            : [new OpenPresentationState { PresentationId = AppSettings.LastPresentationId, FilePath = AppSettings.LastFilePath }];
    }

    /// <summary>
    /// Any add or remove in the document collection rewrites the stored session unless the
    /// workspace is being disposed.
    /// </summary>
    private void OnWorkspaceDocumentsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (!ShouldPersistWorkspaceSession(Workspace))
            return;
        PersistWorkspaceSession();
    }

    /// <summary>
    /// MediaSelection changes refresh only the media panel flag; all other work happens for
    /// ActiveDocument changes alone.
    /// </summary>
    private void OnWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PresentationWorkspace.MediaSelection))
            OnPropertyChanged(nameof(IsMediaSelectionVisible));
        if (e.PropertyName != nameof(PresentationWorkspace.ActiveDocument)) return;
        // HasOpenPresentation, IsEditingEnabled and IsSlidesPanelVisible all derive from
        // ActiveDocument, so all three are raised together.
        OnPropertyChanged(nameof(HasOpenPresentation));
        OnPropertyChanged(nameof(IsEditingEnabled));
        OnPropertyChanged(nameof(IsSlidesPanelVisible));
        (SetToolCommand as Command<InkTool>)?.RaiseCanExecuteChanged();
        if (!ShouldPersistWorkspaceSession(Workspace))
            return;
        _ = Workspace.ActiveDocument;
        PersistWorkspaceSession();
    }

    /// <summary>
    /// Skips writing while the workspace is disposing, so shutdown does not overwrite the stored
    /// session with a shrinking document list.
    /// </summary>
    private void PersistWorkspaceSession()
    {
        if (!ShouldPersistWorkspaceSession(Workspace)) return;
        PersistWorkspaceSessionCore(Workspace, AppSettings, _unrestoredRecoveryEntries);
    }

    /// <summary>
    /// Writes the session without the disposal check and leaves out untouched new documents, so
    /// only presentations with content are listed for recovery.
    /// </summary>
    private void OnWorkspaceRecoveryStatePreserving(object? sender, EventArgs e)
    {
        PersistWorkspaceSessionCore(
            Workspace,
            AppSettings,
            _unrestoredRecoveryEntries,
            includeUntouchedNewDocuments: false);
    }

    /// <summary>
    /// Preserved entries come first and live documents follow. Documents marked closed or whose
    /// storage context is closed are left out. DistinctBy keeps the first occurrence, so a
    /// preserved entry wins over a live document with the same id. The active id is passed
    /// separately and is null when no document is active.
    /// </summary>
    internal static void PersistWorkspaceSessionCore(
        PresentationWorkspace workspace,
        AppSettings appSettings,
        IReadOnlyList<OpenPresentationState>? preservedEntries = null,
        bool includeUntouchedNewDocuments = true)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(appSettings);

        appSettings.SetOpenPresentationSession(
            (preservedEntries ?? Array.Empty<OpenPresentationState>())
                .Concat(workspace.Documents
                    .Where(document => document.State != PresentationDocumentState.Closed
                        && !document.StorageContext.IsClosed
                        && (includeUntouchedNewDocuments || !document.IsUntouchedNewDocument))
                    .Select(document => new OpenPresentationState
                    {
                        PresentationId = document.StorageContext.PresentationId,
                        FilePath = document.FilePath,
                        Title = document.Title
                    }))
                .DistinctBy(entry => entry.PresentationId),
            workspace.ActiveDocument?.StorageContext.PresentationId);
    }

    /// <summary>
    /// Returns false once the workspace has started disposing; callers then skip persisting.
    /// </summary>
    internal static bool ShouldPersistWorkspaceSession(PresentationWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        return !workspace.IsDisposingOrDisposed;
    }

    /// <summary>
    /// The view subscribes to these to switch modes and windows; the view model only raises them,
    /// and with no subscriber nothing happens.
    /// </summary>
    public event EventHandler? StudioModeToggleRequested;
    public event EventHandler? OpenKioskScenariosRequested;
    public event EventHandler? StudioModeExitRequested;
    public event EventHandler? TeleprompterToggleRequested;

    public void RequestStudioModeToggle() => StudioModeToggleRequested?.Invoke(this, EventArgs.Empty);
    private void RequestOpenKioskScenarios() => OpenKioskScenariosRequested?.Invoke(this, EventArgs.Empty);
    public void RequestStudioModeExit() => StudioModeExitRequested?.Invoke(this, EventArgs.Empty);
    public void RequestTeleprompterToggle() => TeleprompterToggleRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// An unsupported tool is rejected before CurrentTool changes, so the setter's notifications
    /// never fire for it.
    /// </summary>
    private void SetTool(InkTool tool)
    {
        if (!IsToolSupported(tool))
        {
            ShowUnsupportedToolMessage(tool);
            return;
        }

        CurrentTool = tool;
    }

    /// <summary>
    /// Tools are unavailable while no presentation is open, even if the platform supports them.
    /// </summary>
    private bool CanSetTool(InkTool tool) => HasOpenPresentation && IsToolSupported(tool);

    /// <summary>
    /// With no compatibility service every tool counts as supported.
    /// </summary>
    private bool IsToolSupported(InkTool tool)
    {
        return _compatibilityService?.IsInkToolSupported(tool) ?? true;
    }

    private void ShowUnsupportedToolMessage(InkTool tool)
    {
        var runtimeIdentifier = _compatibilityService?.RuntimeIdentifier;
    }

    /// <summary>
    /// Picks the first supported tool of brush then select. If neither is supported, FirstOrDefault
    /// yields the enum's default value.
    /// </summary>
    private void SetDefaultTool()
    {
        var defaultTool = new[] { InkTool.PaintBrush, InkTool.Select }
            .FirstOrDefault(IsToolSupported);

        CurrentTool = defaultTool;
    }

    private void OpenSupport()
    {
        _systemService.OpenUrl("https://support.example/#contact");
    }

    /// <summary>
    /// Clicks in the studio record Studio as the stop origin; the touch menu entry below records
    /// TouchMenu.
    /// </summary>
    private Task ToggleRecordingAsync() => ToggleRecordingAsync(RecordingStopOrigin.Studio);

    internal Task ToggleRecordingFromTouchMenuAsync() => ToggleRecordingAsync(RecordingStopOrigin.TouchMenu);

    /// <summary>
    /// Cancels a running countdown instead of toggling. It ignores clicks while the service is
    /// changing state, then starts or stops in the background and returns at once, so the command
    /// never waits on the recording service.
    /// </summary>
    private Task ToggleRecordingAsync(RecordingStopOrigin stopOrigin)
    {
        if (RecordingStatus.IsCountingDown)
        {
            // Prefers the countdown's own cancel delegate and falls back to stopping the recording
            // through the service when there is none.
            var cancelCountdown = RecordingStatus.CancelCountdown;
            if (cancelCountdown is not null)
                cancelCountdown();
            else
                _ = CancelRecordingCountdownAsync();
            return Task.CompletedTask;
        }

        if (_recordingService.IsChangingState) return Task.CompletedTask;

        // The start or stop choice is fixed from the state at click time, so a state change during
        // the background run cannot flip it.
        var operation = CaptureRecordingToggleOperation(
            _recordingService.IsPrimaryRecording,
            _recordingService.StartRecordingAsync,
            _recordingService.StopRecordingAsync);

        // The caller's origin is kept only for a stop; a start resets it to Studio so a later stop
        // does not inherit a stale origin.
        if (_recordingService.IsPrimaryRecording)
            Interlocked.Exchange(ref _pendingRecordingStopOrigin, (int)stopOrigin);
        else
            Interlocked.Exchange(ref _pendingRecordingStopOrigin, (int)RecordingStopOrigin.Studio);

        // The task is discarded, so exceptions must be handled inside it; they are logged and
        // never reach the command.
        _ = Task.Run(async () =>
        {
            try { await operation().ConfigureAwait(false); }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(nameof(MainViewModel), $"ToggleRecording failed: {ex.Message}");
                // The failure is reported on the UI thread because the catch runs on a thread-pool
                // thread after ConfigureAwait(false).
                Dispatcher.UIThread.Post(() => RecordingStatus.SetFailure(ex));
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Used when the countdown has no cancel delegate; it stops through the service and records any
    /// failure on RecordingStatus.
    /// </summary>
    private async Task CancelRecordingCountdownAsync()
    {
        try { await _recordingService.StopRecordingAsync(); }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(MainViewModel), ex);
            RecordingStatus.SetFailure(ex);
        }
    }

    /// <summary>
    /// Reads the pending origin and resets it to Studio atomically, so each stop origin is reported
    /// once.
    /// </summary>
    internal RecordingStopOrigin ConsumeRecordingStopOrigin()
        => (RecordingStopOrigin)Interlocked.Exchange(ref _pendingRecordingStopOrigin, (int)RecordingStopOrigin.Studio);

    /// <summary>
    /// Selects the delegate without calling it. Example: isRecording true returns stop, false
    /// returns start.
    /// </summary>
    internal static Func<Task> CaptureRecordingToggleOperation(
        bool isRecording,
        Func<Task> start,
        Func<Task> stop)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(stop);
        return isRecording ? stop : start;
    }

    /// <summary>
    /// Unlike recording, the background task is returned, so the command waits for the start or
    /// stop to finish. The direction is read from the service before the task starts.
    /// </summary>
    private Task ToggleStreamingAsync()
    {
        if (StreamingStatus.IsChangingState) return Task.CompletedTask;

        var stopRequested = _recordingService.IsStreaming;
        return Task.Run(async () =>
        {
            try
            {
                if (stopRequested)
                    await _recordingService.StopStreamingAsync().ConfigureAwait(false);
                else
                    await _recordingService.StartStreamingAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(nameof(MainViewModel), $"ToggleStreaming failed: {ex.Message}");
                Dispatcher.UIThread.Post(() => StreamingStatus.SetFailure(ex));
            }
        });
    }

    /// <summary>
    /// Any value other than "ru" becomes "ru", so an unset language moves to "ru" on the first
    /// toggle.
    /// </summary>
    private void ToggleLanguage()
    {
        Settings.General.Language = Settings.General.Language == "ru" ? "en" : "ru";
    }

    /// <summary>
    /// Cycles auto, light, dark, and back to auto; an unknown value also becomes auto.
    /// </summary>
    private void ToggleTheme()
    {
        Settings.General.ThemeMode = Settings.General.ThemeMode switch
        {
            "auto" => "light",
            "light" => "dark",
            _ => "auto",
        };
    }

    private Task SaveCurrentProjectAsync() => SaveProjectCoreAsync(saveAs: false);
    private Task SaveProjectAsAsync() => SaveProjectCoreAsync(saveAs: true);

    /// <summary>
    /// The new document is written into the stored session right away so it survives a restart.
    /// </summary>
    private async Task NewPresentationAsync()
    {
        await Workspace.NewAsync();
        PersistWorkspaceSession();
    }

    /// <summary>
    /// After a successful close another document is ensured open. Only TimeoutException is caught
    /// here; other exceptions reach the command.
    /// </summary>
    private async Task ClosePresentationAsync()
    {
        try
        {
            var active = Workspace.ActiveDocument;
            if (active is not null && await Workspace.CloseAsync(active))
            {
                await Workspace.EnsureDocumentOpenAsync();
                PersistWorkspaceSession();
            }
        }
        catch (TimeoutException ex)
        {
            DiagnosticsLogger.Error("ClosePresentation", ex);
            _notifications.ShowWarning(LocalizationManager.Instance.Get("FileMenu_Close"), ex.Message);
        }
    }

    /// <summary>
    /// Returns without a dialog when no document is active, and refuses to save while the workspace
    /// has saving paused.
    /// </summary>
    private async Task SaveProjectCoreAsync(bool saveAs)
    {
        var active = Workspace.ActiveDocument;
        if (active is null) return;
        if (Workspace.IsSavingPaused)
        {
            _notifications.ShowError("Не удалось сохранить презентацию", "Сохранение презентации приостановлено на время записи.");
            return;
        }

        // Save As passes null to force the dialog; a document that has no file path also gets the
        // dialog on a plain save.
        var filePath = saveAs ? null : active.FilePath;
        if (filePath is null)
        {
            filePath = await _fileDialogService.ShowSaveDialogAsync("Сохранить презентацию", "vlsp",
                new[] { ("CallaVia Презентация", "vlsp"), ("Все файлы", "*") });
            // An empty dialog result means the user cancelled, and nothing is saved.
            if (string.IsNullOrEmpty(filePath)) return;
        }

        // A failed save shows the document's own error message or a generic one, and leaves the
        // stored session untouched.
        if (!await Workspace.SaveAsAsync(active, filePath))
        {
            _notifications.ShowError("Не удалось сохранить презентацию", active.ErrorMessage ?? "Операция сохранения не выполнена.");
            return;
        }
        PersistWorkspaceSession();
    }

    /// <summary>
    /// Native .vlsp files open directly; importable formats are converted into a new presentation,
    /// and anything else shows a localized error.
    /// </summary>
    private async Task OpenProjectAsync()
    {
        var localization = LocalizationManager.Instance;
        var filePath = await _fileDialogService.ShowOpenDialogAsync(localization.Get("OpenProject"), [
            (localization.Get("PresentationFiles"), "vlsp;pdf;pptx;jpres;epub;djvu;djv;cbr;cbz"),
            ("CallaVia (.vlsp)", "vlsp"), ("PDF (.pdf)", "pdf"), ("PowerPoint (.pptx)", "pptx"),
            ("Jalinga (.jpres)", "jpres"), ("EPUB / DjVu / CBR / CBZ", "epub;djvu;djv;cbr;cbz"),
            (localization.Get("AllFiles"), "*")]);
        if (string.IsNullOrEmpty(filePath)) return;

        // Lowercasing lets an upper-case .VLSP extension take the native path.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == ".vlsp")
        {
            await TryOpenPresentationAsync(filePath);
            return;
        }
        if (!IsImportableDocument(filePath))
        {
            _notifications.ShowError(localization.Get("OpenProject"), localization.Get("UnsupportedPresentationFormat"));
            return;
        }

        await ImportDocumentAsync(filePath, DocumentImportDestination.NewPresentation);
    }

    /// <summary>
    /// Accepts .pdf, .pptx, .jpres and the formats recognised by BookDocumentFormats, ignoring
    /// case.
    /// </summary>
    private static bool IsImportableDocument(string filePath)
        => Path.GetExtension(filePath).ToLowerInvariant() is ".pdf" or ".pptx" or ".jpres" || BookDocumentFormats.Matches(filePath);

    /// <summary>
    /// An editor-format .vlsp goes through the .jpres import path. It reports true once that call
    /// returns, since ImportJpresAsync shows its own errors. Any other .vlsp opens in the
    /// workspace, and a failure is logged, shown with the file name, and reported as false.
    /// </summary>
    private async Task<bool> TryOpenPresentationAsync(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // An editor-format .vlsp (presentation.json, no project.json) opens through its bridge as a
        // new presentation, as .jpres does.
        if (VlspBridgeImporter.IsEditorVlsp(filePath))
        {
            await ImportJpresAsync(filePath, new DocumentImportTargets(Workspace.ActiveDocument,
                CreateImportDocumentAsync, DiscardImportDocumentAsync, DocumentImportDestination.NewPresentation));
            return true;
        }
        try
        {
            await Workspace.OpenAsync(filePath);
            PersistWorkspaceSession();
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("Presentation", ex);
            _notifications.ShowError("Не удалось открыть презентацию", $"Файл повреждён или несовместим: {Path.GetFileName(filePath)}. {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Lets external requests reuse the same open path and error handling as the menu.
    /// </summary>
    internal Task<bool> OpenPresentationFromExternalRequestAsync(string filePath)
        => TryOpenPresentationAsync(filePath);

    /// <summary>
    /// Unlike OpenProjectAsync, this command imports into the current presentation and does not
    /// accept .vlsp.
    /// </summary>
    private async Task ImportDocumentAsync()
    {
        var filePath = await _fileDialogService.ShowOpenDialogAsync("Импорт документа или презентации",
        [
            ("Документы и презентации", "pptx;pdf;jpres;epub;djvu;djv;cbr;cbz"),
            ("PowerPoint", "pptx"),
            ("PDF", "pdf"),
            (".jpres", "jpres"),
            ("EPUB / DjVu / CBR / CBZ", "epub;djvu;djv;cbr;cbz"),
            ("Все файлы", "*")
        ]);
        if (string.IsNullOrEmpty(filePath)) return;
        if (!IsImportableDocument(filePath))
        {
            var localization = LocalizationManager.Instance;
            _notifications.ShowError(localization.Get("OpenProject"), localization.Get("UnsupportedPresentationFormat"));
            return;
        }
        await ImportDocumentFromPathAsync(filePath);
    }

    internal Task ImportDocumentFromPathAsync(string result)
        => ImportDocumentAsync(result, DocumentImportDestination.CurrentPresentation);

    /// <summary>
    /// The extension is checked again here because the path can arrive from
    /// ImportDocumentFromPathAsync without the dialog's filter. An unsupported one throws
    /// ArgumentException. Book formats are checked first, then .jpres, then .pdf, with .pptx as the
    /// remaining case.
    /// </summary>
    private async Task ImportDocumentAsync(
        string path,
        DocumentImportDestination preferred)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var extension = Path.GetExtension(path);
        var isBookFormat = BookDocumentFormats.Matches(path);
        if (!extension.Equals(".jpres", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".pptx", StringComparison.OrdinalIgnoreCase)
            && !isBookFormat)
        {
            throw new ArgumentException("Unsupported document format.", nameof(path));
        }

        // The targets carry the active document, the callbacks to create or discard a document,
        // and the preferred destination, so the project import code can choose where pages land.
        var targets = new DocumentImportTargets(
            Workspace.ActiveDocument,
            CreateImportDocumentAsync,
            DiscardImportDocumentAsync,
            preferred);
        if (isBookFormat)
            await Project.ImportBookAsync(path, targets);
        else
        {
            if (extension.Equals(".jpres", StringComparison.OrdinalIgnoreCase))
                await ImportJpresAsync(path, targets);
            else await (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                ? Project.ImportPdfAsync(path, targets)
                : Project.ImportPptxAsync(path, targets));
        }
    }

    /// <summary>
    /// The destination travels in a PdfImportSettings object. Errors are logged and shown here and
    /// never rethrown, so callers continue as if the import finished.
    /// </summary>
    private async Task ImportJpresAsync(string path, DocumentImportTargets targets)
    {
        try
        {
            var importSettings = new PdfImportSettings { Destination = targets.Preferred };
            await Project.ImportIntoAsync(targets, importSettings,
                (document, placement) => Project.ImportJpresAsync(path, document, placement));
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("Import", ex);
            _notifications.ShowError("Не удалось открыть презентацию", ex.Message);
        }
    }

    /// <summary>
    /// Each document created for an import is written into the session at once, so it is
    /// recoverable even if the import later fails.
    /// </summary>
    private async Task<PresentationDocumentSession> CreateImportDocumentAsync()
    {
        var document = await Workspace.NewAsync();
        PersistWorkspaceSession();
        return document;
    }

    /// <summary>
    /// Only a document still untouched is closed, so an import that already added content keeps its
    /// document.
    /// </summary>
    private async Task DiscardImportDocumentAsync(PresentationDocumentSession document)
    {
        if (!document.IsUntouchedNewDocument) return;
        await Workspace.CloseAsync(document);
        PersistWorkspaceSession();
    }

    /// <summary>
    /// Returns true only when it had to create a document because none was active.
    /// </summary>
    internal async Task<bool> EnsureDocumentForImportAsync()
    {
        if (Workspace.ActiveDocument is not null) return false;
        await Workspace.NewAsync();
        PersistWorkspaceSession();
        return true;
    }

    /// <summary>
    /// The active document's lifetime token lets the export stop when that document's storage ends;
    /// with no document CancellationToken.None is used.
    /// </summary>
    private async Task ExportPresentationAsync()
        => await _presentationExportManager.ExportAsync(
            Project.Project,
            Project.ActiveDocument?.StorageContext.LifetimeToken ?? CancellationToken.None,
            Project.ActiveDocument?.Title,
            Project.ActiveDocument?.StorageContext);

    /// <summary>
    /// Only format, argument and not-supported errors from the path template are caught and shown;
    /// other exceptions propagate.
    /// </summary>
    private void OpenRecordingsFolder()
    {
        try { _systemService.OpenFolder(_recordSettings.GetOutputDirectorySearchRoot()); }
        catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException)
        {
            DiagnosticsLogger.Warn("RecordingsFolder", "Invalid recording path template.");
            _notifications.ShowError(LocalizationManager.Instance.Get("Settings"), LocalizationManager.Instance.Get("General_PathError"));
        }
    }

}
