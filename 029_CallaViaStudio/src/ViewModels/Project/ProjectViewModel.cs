/*
 * Binds one presentation document session at a time to the UI and keeps every bound property,
 * command state and undo route in step with it. AttachDocument and DetachDocument swap the project
 * and its undo services, and roll back on failure; undo and redo go to the rich-text coordinator
 * whenever one is wired. Slide commands act on the current project, mostly through undoable
 * commands, then raise notices and autosave. Imports pass through a settings dialog and
 * ImportIntoAsync, then land via CommitImportedSlides. Autosave runs on a debounce timer and a
 * periodic timer, both paused while live output blocks activity, and a semaphore lets only one
 * save run at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Material.Icons;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Dialogs;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.AiSlideGeneration;
using CallaVia.Studio.Services.DocumentImport;
using CallaVia.Studio.Services.DocumentImport.Books;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.ViewModels.AiGeneration;
using SceneElementModel = CallaVia.Studio.Domain.Elements.SceneElement;

namespace CallaVia.Studio.ViewModels.Project;

/// <summary>
/// Keeps _project non-null at all times: the constructor installs a fresh project, DetachDocument
/// installs another, and handlers read it without null checks.
/// </summary>
public class ProjectViewModel : INotifyPropertyChanged, IActiveDocumentConsumer, IDisposable
{
    /// <summary>
    /// The opaque green used by the chromakey preset, both when setting a slide's color and when
    /// matching the current color in IsChromakeySlideBackground.
    /// </summary>
    private static readonly ColorRgba ChromakeySlideBackground = new(0, 255, 0, 255);

    /// <summary>
    /// Replaced on attach and detach, and SceneNavigated is moved along with it, so navigation
    /// handlers always follow the project that is currently bound.
    /// </summary>
    private Domain.Project.Project _project;
    /// <summary>
    /// Guards only the swap of _slideTransferCancellation. Cancel calls on the swapped-out value
    /// are made after the lock is released.
    /// </summary>
    private readonly System.Threading.Lock _slideTransferSync = new();
    private IUndoRedoManager _undoRedoManager;
    private RichTextEditingCoordinator? _textEditingCoordinator;
    private IHistoryRecorder _historyRecorder;
    private IUndoableSceneOperations _undoableOps;
    private ISceneOperationScopes _operationScopes;
    private IUndoableSceneAnimationOperations _animationOps;
    private readonly IProjectImportService _import;
    private readonly INotificationService _notifications;
    private readonly IProjectResourceTransfer _resourceTransfer;
    private readonly ISceneOperations _sceneOps;
    private readonly ISlideClipboardService _slideClipboard;
    private readonly ISceneBackgroundService _sceneBackground;
    private readonly AppSettings _appSettings;
    private readonly ProjectLiveOutputStateHub? _liveOutputs;
    /// <summary>
    /// The single slot for the slide transfer in flight (duplicate, copy or paste). Starting a new
    /// transfer, navigating, detaching or disposing cancels whatever sits here.
    /// </summary>
    private SlideTransferCancellation? _slideTransferCancellation;
    private PresentationDocumentSession? _activeDocument;
    /// <summary>
    /// Mirrors the element list of _subscribedScene for binding. OnSceneElementsChanged patches it
    /// per change, and RebuildCurrentSceneElements refills it when the subscribed scene is
    /// replaced.
    /// </summary>
    private readonly ObservableCollection<SceneElementModel> _currentSceneElements = new();
    /// <summary>
    /// Lets only one autosave run at a time. Ordinary saves wait zero time and skip when busy; a
    /// forced save waits up to 10 seconds.
    /// </summary>
    private readonly SemaphoreSlim _autoSaveGuard = new(1, 1);
    /// <summary>
    /// The document captured when a change asks for a debounced save. The debounce tick takes it
    /// with Interlocked.Exchange, so one burst of changes yields one save, and Dispose clears it.
    /// </summary>
    private PresentationDocumentSession? _pendingAutoSaveDocument;
    /// <summary>
    /// Set to 1 once by Dispose through Interlocked.Exchange. Handlers posted to the UI thread read
    /// it before touching the timers.
    /// </summary>
    private int _isDisposed;
    /// <summary>
    /// The history whose PropertyChanged is currently subscribed. It is held separately so the
    /// subscription can be removed from the right instance when the manager is swapped.
    /// </summary>
    private IUndoRedoManager? _capabilityHistory;
    private ISlideNavigator? _slideNavigator;
    private DispatcherTimer? _autoSaveDebounceTimer;
    private DispatcherTimer? _autoSavePeriodicTimer;
    /// <summary>
    /// The scene whose ElementsChanged is subscribed; it trails CurrentScene and is updated in
    /// NotifySlidePropertiesChanged.
    /// </summary>
    private Scene? _subscribedScene;

    public IUndoRedoManager UndoRedoManager => _undoRedoManager;
    /// <summary>
    /// Returns the history of the rich-text session being edited when there is one, and otherwise
    /// the document's manager, so undo UI can bind to the stack that will actually act.
    /// </summary>
    public IUndoRedoManager EffectiveUndoRedoManager
        => _textEditingCoordinator?.Active?.History ?? _undoRedoManager;
    /// <summary>
    /// Once a coordinator is wired, its answer wins even when no text session is active; the
    /// document manager is consulted only when no coordinator exists.
    /// </summary>
    public bool CanUndo => _textEditingCoordinator?.CanUndo ?? _undoRedoManager.CanUndo;
    public bool CanRedo => _textEditingCoordinator?.CanRedo ?? _undoRedoManager.CanRedo;

    /// <summary>
    /// Keeps exactly one subscription. Passing the same instance returns early so the handler is
    /// never attached twice, and passing null simply drops the old subscription.
    /// </summary>
    private void WireHistoryCapabilities(IUndoRedoManager? history)
    {
        if (ReferenceEquals(_capabilityHistory, history))
            return;
        if (_capabilityHistory != null)
        {
            _capabilityHistory.PropertyChanged -= OnHistoryCapabilitiesChanged;
        }

        _capabilityHistory = history;
        if (history != null)
            history.PropertyChanged += OnHistoryCapabilitiesChanged;
    }

    /// <summary>
    /// Relays only when no coordinator is wired, because a wired coordinator reports its own
    /// CanUndo and CanRedo through StateChanged and the document manager's state would be ignored
    /// anyway.
    /// </summary>
    private void OnHistoryCapabilitiesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_textEditingCoordinator == null)
            OnTextEditingStateChanged(sender, EventArgs.Empty);
    }

    private void OnTextEditingStateChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    public TextProperties? ActiveTextEditingProperties
        => _textEditingCoordinator?.Active?.Properties;
    internal RichTextEditingCoordinator? TextEditing => _textEditingCoordinator;

    /// <summary>
    /// Returns true when there is no coordinator or the commit succeeds. On failure it logs, shows
    /// a localized error and returns false, so a caller can stop the action that needed committed
    /// text.
    /// </summary>
    internal bool TryCommitTextEditing()
    {
        try
        {
            _textEditingCoordinator?.Commit();
            return true;
        }
        catch (Exception ex)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error(nameof(ProjectViewModel), ex);
            _notifications.ShowError(
                LocalizationManager.Instance.Get("Text"),
                LocalizationManager.Instance.Get("RichTextCommitFailed"));
            return false;
        }
    }

    /// <summary>
    /// Sends the call to the coordinator whenever one is wired, matching CanUndo; the document
    /// manager is used only without a coordinator. Redo below follows the same rule.
    /// </summary>
    public void Undo()
    {
        if (_textEditingCoordinator is { } coordinator)
            coordinator.Undo();
        else
            _undoRedoManager.Undo();
    }

    public void Redo()
    {
        if (_textEditingCoordinator is { } coordinator)
            coordinator.Redo();
        else
            _undoRedoManager.Redo();
    }

    /// <summary>
    /// Moves both event subscriptions from the previous coordinator to the new one. A null argument
    /// unwires completely, which Dispose relies on.
    /// </summary>
    private void WireTextEditingCoordinator(RichTextEditingCoordinator? coordinator)
    {
        if (ReferenceEquals(_textEditingCoordinator, coordinator))
            return;
        var previousCoordinator = _textEditingCoordinator;
        if (previousCoordinator != null)
        {
            previousCoordinator.ActiveChanged -= OnTextEditingActiveChanged;
            previousCoordinator.StateChanged -= OnTextEditingStateChanged;
        }

        _textEditingCoordinator = coordinator;
        if (coordinator != null)
        {
            coordinator.ActiveChanged += OnTextEditingActiveChanged;
            coordinator.StateChanged += OnTextEditingStateChanged;
        }
    }

    /// <summary>
    /// A new active text session changes which history and text properties apply, so those bindings
    /// are refreshed together with CanUndo and CanRedo.
    /// </summary>
    private void OnTextEditingActiveChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(EffectiveUndoRedoManager));
        OnPropertyChanged(nameof(ActiveTextEditingProperties));
        OnTextEditingStateChanged(sender, e);
    }

    public IHistoryRecorder HistoryRecorder => _historyRecorder;
    public IUndoableSceneOperations UndoableOps => _undoableOps;
    public ISceneOperationScopes OperationScopes => _operationScopes;
    public IUndoableSceneAnimationOperations AnimationOps => _animationOps;
    public Domain.Project.Project? Project => _project;
    public PresentationDocumentSession? ActiveDocument => _activeDocument;
    public SlideSelectionModel? SlideSelection => _activeDocument?.SlideSelection;

    public ObservableCollection<Scene> Scenes => _project.Scenes;

    /// <summary>
    /// The getter reads the project directly. The setter raises no notice itself;
    /// OnProjectSceneNavigated raises it once the project actually moves, so a refused navigation
    /// leaves the bound value unchanged.
    /// </summary>
    public int CurrentSceneIndex
    {
        get => _project.CurrentSceneIndex;
        set
        {
            if (_project.CurrentSceneIndex != value)
            {
                var navigator = _slideNavigator;
                if (navigator != null)
                {
                    // Fire-and-forget through the navigator. The empty continuation runs only on
                    // fault and only observes the exception, so a failed navigation never surfaces
                    // as an unobserved task exception.
                    _ = navigator.NavigateAsync(
                            value,
                            NavigationKind.UserPreview)
                        .ContinueWith(
                            t => { },
                            CancellationToken.None,
                            TaskContinuationOptions.OnlyOnFaulted,
                            TaskScheduler.Default);
                }
                else
                {
                    // Without a navigator, the project is moved directly using the Restore
                    // navigation kind.
                    _project.Navigate(value,
                        NavigationKind.Restore);
                }
            }
        }
    }
    /// <summary>
    /// The navigator's answer is used once one is wired; otherwise the project's own next and
    /// previous checks apply.
    /// </summary>
    public bool CanAdvancePresentation
        => _slideNavigator?.CanAdvance ?? _project.HasNextSlide;
    public bool CanRetreatPresentation
        => _slideNavigator?.CanRetreat ?? _project.HasPreviousSlide;
    /// <summary>
    /// There is no unwire path. Once set, the index setter, NextSlide and PreviousSlide all route
    /// through this navigator.
    /// </summary>
    public void WireSlideNavigator(ISlideNavigator navigator)
        => _slideNavigator = navigator ?? throw new ArgumentNullException(nameof(navigator));

    /// <summary>
    /// Only one document may be attached at a time. Attaching the same instance again is a no-op,
    /// and attaching another throws until the first is detached. The previous project and undo
    /// services are captured first so the catch block can restore them exactly.
    /// </summary>
    public void AttachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (ReferenceEquals(_activeDocument, document))
            return;
        if (_activeDocument != null)
        {
            throw new InvalidOperationException(
                "The previous document must be detached before attaching another document.");
        }

        var previousProject = _project;
        var previousUndoRedo = _undoRedoManager;
        var previousHistoryRecorder = _historyRecorder;
        var previousUndoableOps = _undoableOps;
        var previousOperationScopes = _operationScopes;
        var previousAnimationOps = _animationOps;
        // Order matters here: unhook the old project and scene, detach the recorder, adopt the
        // document's undo services, hook the new project and selection, then attach the recorder
        // and publish.
        try
        {
            previousProject.SceneNavigated -= OnProjectSceneNavigated;
            if (_subscribedScene != null)
            {
                _subscribedScene.ElementsChanged -= OnSceneElementsChanged;
                _subscribedScene = null;
            }
            // The recorder drops the scene before the project, and below it attaches the project
            // before the scene, so it never holds a scene from a project it is not attached to.
            previousHistoryRecorder.AttachScene(null);
            previousHistoryRecorder.AttachProject(null);

            _project = document.Project;
            _undoRedoManager = document.UndoServices.Manager;
            _historyRecorder = document.UndoServices.Recorder;
            _undoableOps = document.UndoServices.UndoableOps;
            _operationScopes = document.UndoServices.OperationScopes;
            _animationOps = document.UndoServices.AnimationOps;
            _activeDocument = document;
            _project.SceneNavigated += OnProjectSceneNavigated;
            document.SlideSelection.PropertyChanged += OnSlideSelectionPropertyChanged;

            _historyRecorder.AttachProject(_project);
            _historyRecorder.AttachScene(_project.CurrentScene);
            // Raises every notice and PresentationChanged. If any handler throws, the catch block
            // below undoes the whole attach.
            PublishAttachedDocument(previousProject, _project);
        }
        catch
        {
            // Removes the handlers added for the new document; removing a handler that was never
            // added is harmless. It then restores the captured state, re-subscribes the previous
            // project, re-publishes the old values and rethrows.
            document.SlideSelection.PropertyChanged -= OnSlideSelectionPropertyChanged;
            _project.SceneNavigated -= OnProjectSceneNavigated;
            if (_subscribedScene != null)
            {
                _subscribedScene.ElementsChanged -= OnSceneElementsChanged;
                _subscribedScene = null;
            }
            _historyRecorder.AttachScene(null);
            _historyRecorder.AttachProject(null);

            _project = previousProject;
            _undoRedoManager = previousUndoRedo;
            _historyRecorder = previousHistoryRecorder;
            _undoableOps = previousUndoableOps;
            _operationScopes = previousOperationScopes;
            _animationOps = previousAnimationOps;
            _activeDocument = null;
            _project.SceneNavigated += OnProjectSceneNavigated;
            _historyRecorder.AttachProject(_project);
            _historyRecorder.AttachScene(_project.CurrentScene);
            NotifyAttachedDocumentProperties();
            throw;
        }
    }

    /// <summary>
    /// Only the attached document may be detached. The in-flight slide transfer is cancelled first,
    /// so no async result can land in a document that is leaving, and then an empty Project takes
    /// its place.
    /// </summary>
    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!ReferenceEquals(_activeDocument, document))
        {
            throw new InvalidOperationException(
                "Cannot detach a document that is not attached to ProjectViewModel.");
        }

        var previousProject = _project;
        try
        {
            CancelPendingSlideTransfer();
            previousProject.SceneNavigated -= OnProjectSceneNavigated;
            document.SlideSelection.PropertyChanged -= OnSlideSelectionPropertyChanged;
            if (_subscribedScene != null)
            {
                _subscribedScene.ElementsChanged -= OnSceneElementsChanged;
                _subscribedScene = null;
            }
            _historyRecorder.AttachScene(null);
            _historyRecorder.AttachProject(null);

            _activeDocument = null;
            _project = new Domain.Project.Project();
            PublishAttachedDocument(previousProject, null);
        }
        catch
        {
            if (_subscribedScene != null)
            {
                _subscribedScene.ElementsChanged -= OnSceneElementsChanged;
                _subscribedScene = null;
            }
            _project = previousProject;
            _activeDocument = document;
            _project.SceneNavigated += OnProjectSceneNavigated;
            document.SlideSelection.PropertyChanged -= OnSlideSelectionPropertyChanged;
            document.SlideSelection.PropertyChanged += OnSlideSelectionPropertyChanged;
            _historyRecorder.AttachProject(_project);
            _historyRecorder.AttachScene(_project.CurrentScene);
            NotifyAttachedDocumentProperties();
            throw;
        }
    }

    /// <summary>
    /// Notices go out before PresentationChanged, so handlers of that event already read the new
    /// values. On detach, newProject is null.
    /// </summary>
    private void PublishAttachedDocument(
        Domain.Project.Project? previousProject,
        Domain.Project.Project? newProject)
    {
        NotifyAttachedDocumentProperties();
        PresentationChanged?.Invoke(
            this,
            new PresentationChangedEventArgs(previousProject, newProject));
    }

    /// <summary>
    /// Rewires the coordinator and history first, so the CanUndo and CanRedo notices raised next
    /// read the new document's sources. Then every document-derived property is re-announced.
    /// </summary>
    private void NotifyAttachedDocumentProperties()
    {
        WireTextEditingCoordinator(_activeDocument?.TextEditing);
        WireHistoryCapabilities(_undoRedoManager);
        OnTextEditingStateChanged(this, EventArgs.Empty);
        OnPropertyChanged(nameof(Project));
        OnPropertyChanged(nameof(ActiveDocument));
        OnPropertyChanged(nameof(UndoRedoManager));
        OnPropertyChanged(nameof(EffectiveUndoRedoManager));
        OnPropertyChanged(nameof(ActiveTextEditingProperties));
        OnPropertyChanged(nameof(UndoableOps));
        OnPropertyChanged(nameof(OperationScopes));
        OnPropertyChanged(nameof(AnimationOps));
        OnPropertyChanged(nameof(SlideSelection));
        OnPropertyChanged(nameof(DeleteActiveSlidesCommand));
        OnPropertyChanged(nameof(Scenes));
        OnPropertyChanged(nameof(ResourceManager));
        OnPropertyChanged(nameof(CurrentFilePath));
        OnPropertyChanged(nameof(PresentationTitle));
        OnPropertyChanged(nameof(BackgroundOpacity));
        OnPropertyChanged(nameof(TransitionType));
        OnPropertyChanged(nameof(TransitionDurationMs));
        OnPropertyChanged(nameof(TransitionEasing));
        OnPropertyChanged(nameof(TransitionDirection));
        OnPropertyChanged(nameof(CurrentSceneIndex));
        NotifySlidePropertiesChanged();
    }

    /// <summary>
    /// Re-raises the index notice so a bound selector that already moved snaps back to the index
    /// the project kept.
    /// </summary>
    internal void RefreshCurrentSceneIndexAfterRejectedNavigation()
        => OnPropertyChanged(nameof(CurrentSceneIndex));

    public IResourceManager? ResourceManager
        => _activeDocument?.StorageContext.ResourceManager;

    public Scene? CurrentScene => _project.CurrentScene;
    public ObservableCollection<SceneElementModel> CurrentSceneElements
        => _currentSceneElements;
    public int CurrentSlideNumber => _project.CurrentSceneIndex + 1;
    public int TotalSlides => _project.Scenes.Count;

    /// <summary>
    /// Shows the one-based position, for example index 2 of 5 slides gives "3 / 5"; an empty
    /// project gives "0 / 0".
    /// </summary>
    public string SlideInfo
    {
        get
        {
            if (TotalSlides <= 0)
                return "0 / 0";
            return $"{CurrentSlideNumber} / {TotalSlides}";
        }
    }

    public string? CurrentFilePath => _activeDocument?.FilePath;

    /// <summary>
    /// When the project has no title, a localized default is shown. Setting an equal value raises
    /// no notice, and titles are written straight to the project with no undo entry.
    /// </summary>
    public string PresentationTitle
    {
        get => Project?.Title ?? LocalizationManager.Instance.Get("ProjectTabs_NewPresentation");
        set
        {
            if (Project != null && Project.Title != value)
            {
                Project.Title = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Differences of 0.001 or less are ignored, so setting 0.5005 over 0.5 neither writes nor
    /// notifies.
    /// </summary>
    public double BackgroundOpacity
    {
        get => Project?.BackgroundOpacity ?? 1.0;
        set
        {
            if (Project != null && Math.Abs(Project.BackgroundOpacity - value) > 0.001)
            {
                Project.BackgroundOpacity = value;
                OnPropertyChanged();
            }
        }
    }

    public bool CanManageSlides => (Project != null);

    /// <summary>
    /// These transition defaults are written straight to the project with no undo entry. The
    /// fallbacks shown when there is no project are 0 for type, easing and direction, and 500 ms
    /// for duration.
    /// </summary>
    public int TransitionType
    {
        get => Project?.TransitionType ?? 0;
        set
        {
            if (Project != null && Project.TransitionType != value)
            {
                Project.TransitionType = value;
                OnPropertyChanged();
            }
        }
    }

    public int TransitionDurationMs
    {
        get => Project?.TransitionDurationMs ?? 500;
        set
        {
            if (Project != null && Project.TransitionDurationMs != value)
            {
                Project.TransitionDurationMs = value;
                OnPropertyChanged();
            }
        }
    }

    public int TransitionEasing
    {
        get => Project?.TransitionEasing ?? 0;
        set
        {
            if (Project != null && Project.TransitionEasing != value)
            {
                Project.TransitionEasing = value;
                OnPropertyChanged();
            }
        }
    }

    public int TransitionDirection
    {
        get => Project?.TransitionDirection ?? 0;
        set
        {
            if (Project != null && Project.TransitionDirection != value)
            {
                Project.TransitionDirection = value;
                OnPropertyChanged();
            }
        }
    }

    public AppSettings AppSettings => _appSettings;

    public ICommand UndoCommand { get; private set; }
    public ICommand RedoCommand { get; private set; }
    public ICommand ClearHistoryCommand { get; private set; }
    public ICommand BringElementToFrontCommand { get; private set; }
    public ICommand SendElementToBackCommand { get; private set; }
    public ICommand ToggleElementVisibilityCommand { get; private set; }
    public ICommand DeleteElementCommand { get; private set; }
    public ICommand DuplicateElementCommand { get; private set; }
    public ICommand AlignBackgroundCommand { get; private set; }
    public ICommand ApplyBackgroundAlignmentToAllCommand { get; private set; }
    public ICommand SetSlideBackgroundPresetCommand { get; private set; }
    public ICommand ApplySlideBackgroundPresetToAllCommand { get; private set; }
    /// <summary>
    /// From here on the commands have public setters, so other code may replace them. Handlers that
    /// raise can-execute cast or null-check them for that reason.
    /// </summary>
    public ICommand CreateSlideCommand { get; set; }
    public ICommand GenerateWithAiCommand { get; set; }
    public ICommand DuplicateSlideCommand { get; set; }
    public ICommand DeleteSlideCommand { get; set; }
    public ICommand DeleteSelectedSlidesCommand { get; set; }
    /// <summary>
    /// An alias that is re-announced whenever the selection changes, so bindings to it refresh
    /// their can-execute state.
    /// </summary>
    public ICommand DeleteActiveSlidesCommand => DeleteSelectedSlidesCommand;
    public AsyncCommand CopySlideCommand { get; set; }
    public AsyncCommand PasteSlideCommand { get; set; }
    public ICommand NextSlideCommand { get; set; }
    public ICommand PreviousSlideCommand { get; set; }
    public ICommand GoToSlideCommand { get; set; }
    public ICommand GoToFirstSlideCommand { get; set; }
    public ICommand GoToLastSlideCommand { get; set; }
    public ICommand MoveSlideUpCommand { get; set; }
    public ICommand MoveSlideDownCommand { get; set; }
    public ICommand MoveSlideToStartCommand { get; set; }
    public ICommand MoveSlideToEndCommand { get; set; }
    public ICommand InsertSlideBeforeCommand { get; set; }
    public ICommand InsertSlideAfterCommand { get; set; }
    public ICommand ClearCurrentSlideCommand { get; set; }
    public ICommand RenameSlideCommand { get; set; }

    /// <summary>
    /// Raised after each successful attach or detach with the old and new project. The new project
    /// is null on detach.
    /// </summary>
    public event EventHandler<PresentationChangedEventArgs>? PresentationChanged;

    /// <summary>
    /// Every dependency except liveOutputs is required. Until a document attaches, the bundle's
    /// undo services and a fresh one-slide project stand in, so every member works before
    /// attachment.
    /// </summary>
    public ProjectViewModel(
        INotificationService notifications,
        IProjectImportService import,
        IProjectResourceTransfer resourceTransfer,
        ISceneOperations sceneOps,
        ISlideClipboardService slideClipboard,
        ISceneBackgroundService sceneBackground,
        AppSettings appSettings,
        UndoServicesBundle undoBundle,
        ProjectLiveOutputStateHub? liveOutputs = null)
    {
        _notifications = notifications
            ?? throw new ArgumentNullException(nameof(notifications));
        _import = import
            ?? throw new ArgumentNullException(nameof(import));
        _resourceTransfer = resourceTransfer
            ?? throw new ArgumentNullException(nameof(resourceTransfer));
        _sceneOps = sceneOps ?? throw new ArgumentNullException(nameof(sceneOps));
        _slideClipboard = slideClipboard ?? throw new ArgumentNullException(nameof(slideClipboard));
        _sceneBackground = sceneBackground ?? throw new ArgumentNullException(nameof(sceneBackground));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _liveOutputs = liveOutputs;
        ArgumentNullException.ThrowIfNull(undoBundle);
        _undoRedoManager = undoBundle.Manager;
        WireHistoryCapabilities(_undoRedoManager);
        _historyRecorder = undoBundle.Recorder;
        _undoableOps = undoBundle.UndoableOps;
        _operationScopes = undoBundle.OperationScopes;
        _animationOps = undoBundle.AnimationOps;

        // The command lambdas read Project and the undo services only when invoked, so building
        // them before the project exists is fine.
        InitializeCommands();

        _project = new Domain.Project.Project();
        _project.CreateNewSlide();
        
        // Подписываемся на события переходов между слайдами для обновления информации
        _project.SceneNavigated += OnProjectSceneNavigated;

        _historyRecorder.AttachProject(_project);
        _historyRecorder.AttachScene(_project.CurrentScene);

        // AutoSave debounce таймер: 3 секунды
        _autoSaveDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        // The debounce timer is only armed here. Changes restart it, and its tick stops it, so it
        // fires once, three seconds after the last change.
        _autoSaveDebounceTimer.Tick += OnAutoSaveDebounceTick;

        // Периодический таймер: 1 минута
        _autoSavePeriodicTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(60)
        };
        _autoSavePeriodicTimer.Tick += OnAutoSavePeriodicTick;
        // The periodic timer starts only if live output is not blocking;
        // OnLiveOutputActivityChanged starts or stops it later.
        if (_liveOutputs?.IsPresentationActivityBlocked != true)
            _autoSavePeriodicTimer.Start();
        if (_liveOutputs != null)
            _liveOutputs.ActivityChanged += OnLiveOutputActivityChanged;
    }

    /// <summary>
    /// Re-posts itself to the UI thread so the dispatcher timers are only touched there. The
    /// disposed flag is checked after marshaling because the post may run after Dispose.
    /// </summary>
    private void OnLiveOutputActivityChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnLiveOutputActivityChanged(sender, e));
            return;
        }
        if (Volatile.Read(ref _isDisposed) != 0)
            return;
        if (_liveOutputs?.IsPresentationActivityBlocked == true)
        {
            _autoSaveDebounceTimer?.Stop();
            _autoSavePeriodicTimer?.Stop();
            return;
        }

        // On unblocking, periodic saves resume, and the debounce timer restarts only if a change
        // is still waiting for its save.
        _autoSavePeriodicTimer?.Start();
        if (Volatile.Read(ref _pendingAutoSaveDocument) != null)
            _autoSaveDebounceTimer?.Start();
    }

    /// <summary>
    /// Stops the timer first, so it fires once per burst. When blocked, it returns before taking
    /// the pending document, so the save stays pending until activity resumes and restarts the
    /// timer.
    /// </summary>
    private void OnAutoSaveDebounceTick(object? sender, EventArgs e)
    {
        _autoSaveDebounceTimer?.Stop();
        if (_liveOutputs?.IsPresentationActivityBlocked == true)
            return;

        var document = Interlocked.Exchange(ref _pendingAutoSaveDocument, null);
        if (document != null)
        {
            _ = AutoSaveDocumentAsync(document);
        }
    }

    /// <summary>
    /// Saves the active document every minute unless blocked. If another save holds the guard, this
    /// attempt is skipped rather than queued.
    /// </summary>
    private void OnAutoSavePeriodicTick(object? sender, EventArgs e)
    {
        if (_liveOutputs?.IsPresentationActivityBlocked == true)
            return;

        _ = AutoSaveCurrentProjectAsync();
    }

    /// <summary>
    /// Meant for shutdown. It stops both timers and does not restart them, then forces a save that
    /// waits up to 10 seconds for a running save to finish. Any exception is swallowed.
    /// </summary>
    public async Task FlushAutoSaveAsync()
    {
        _autoSaveDebounceTimer?.Stop();
        _autoSavePeriodicTimer?.Stop();
        try
        {
            await AutoSaveCurrentProjectAsync(force: true).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Shutdown must not be prevented by this background flush.
        }
    }

    /// <summary>Обработчик события перехода между слайдами</summary>
    private void OnProjectSceneNavigated(object? sender, SceneNavigationEvent e)
    {
        if (!_project.IsPublishingSlides)
            CancelPendingSlideTransfer();
        _historyRecorder.AttachScene(_project.CurrentScene);
        OnPropertyChanged(nameof(CurrentSceneIndex));
        NotifySlidePropertiesChanged();
    }

    /// <summary>
    /// Thin pass-throughs to the import service for preview thumbnails.
    /// </summary>
    public async Task<Bitmap?> GetPdfPreviewAsync(string pdfFilePath)
    {
        return await _import.GetPdfPreviewAsync(pdfFilePath);
    }

    public async Task<Bitmap?> GetPptxPreviewAsync(string pptxFilePath)
    {
        return await _import.GetPptxPreviewAsync(pptxFilePath);
    }

    /// <summary>
    /// toIndex is the slide's final position, while MoveSlidesToInsertion takes a gap in the
    /// original order. Moving down therefore adds one. Example: with 5 slides, moving index 1 to 3
    /// gives gap 4; one selected slide precedes it, so it lands at 3. If the slide is part of the
    /// selection, the whole selection moves.
    /// </summary>
    public void MoveSlideToIndex(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || fromIndex >= Project.Scenes.Count)
            return;
        var movedSceneId = Project.Scenes[fromIndex].Metadata.Id;
        var movedSceneIds = SlideSelection?.IsSelected(movedSceneId) == true
            ? SlideSelection.SelectedSceneIds.ToArray()
            : [movedSceneId];
        MoveSlidesToInsertion(movedSceneIds, toIndex > fromIndex ? toIndex + 1 : toIndex);
    }

    /// <summary>
    /// insertionIndex is a gap from 0 to Count in the current order. Selected slides keep their
    /// relative order. Example: A B C D E with B and D selected and gap 5 gives A C E B D; gap 0
    /// gives B D A C E. An empty selection or any unknown id aborts the move.
    /// </summary>
    public void MoveSlidesToInsertion(IReadOnlyList<Guid> sceneIds, int insertionIndex)
    {
        var selected = sceneIds.ToHashSet();
        var source = Project.Scenes.ToArray();
        var sceneIdsInProject = source.Select(scene => scene.Metadata.Id).ToHashSet();
        if (selected.Count == 0 || !selected.IsSubsetOf(sceneIdsInProject))
            return;
        insertionIndex = Math.Clamp(insertionIndex, 0, source.Length);
        // Counts the selected slides before the gap, because removing them shifts the gap left by
        // that many in the reduced list.
        var removedBeforeInsertion = source.Take(insertionIndex)
            .Count(scene => selected.Contains(scene.Metadata.Id));
        var movedScenes = source.Where(scene => selected.Contains(scene.Metadata.Id)).ToArray();
        var reordered = source.Where(scene => !selected.Contains(scene.Metadata.Id)).ToList();
        reordered.InsertRange(insertionIndex - removedBeforeInsertion, movedScenes);
        // An unchanged order returns early, so no empty entry reaches the undo history.
        if (source.SequenceEqual(reordered))
            return;
        UndoRedoManager.ExecuteCommand(new SetSlidesOrderCommand(
            Project, reordered, LocalizationManager.Instance.Get("SlidesMoveHistory"), SlideSelection));
    }

    /// <summary>
    /// Steps to a neighbouring slide and back with Restore navigation, ending on the same index.
    /// Index 0 uses slide 1 as the neighbour; a single-slide project skips navigation and only
    /// re-raises notices.
    /// </summary>
    public void RefreshCurrentSlide()
    {
        if (Project == null)
            return;
        var currentIndex = Project.CurrentSceneIndex;
        if (currentIndex > 0)
        {
            Project.Navigate(currentIndex - 1,
                NavigationKind.Restore);
            Project.Navigate(currentIndex,
                NavigationKind.Restore);
        }
        else if (Project.Scenes.Count > 1)
        {
            Project.Navigate(1,
                NavigationKind.Restore);
            Project.Navigate(0,
                NavigationKind.Restore);
        }

        NotifySlidePropertiesChanged();
    }

    private async Task AutoSaveCurrentProjectAsync(bool force=false)
    {
        var document = _activeDocument;
        if (document == null)
            return;
        await AutoSaveDocumentAsync(document, force).ConfigureAwait(false);
    }

    /// <summary>
    /// The whole save runs inside the guard. A closed storage context and a failed outcome both
    /// become exceptions, only so they land in the same swallowing catch, and the guard is always
    /// released. Example: force gives a 10 second wait, otherwise TimeSpan.Zero makes a busy guard
    /// skip this save.
    /// </summary>
    private async Task AutoSaveDocumentAsync(
        PresentationDocumentSession document,
        bool force = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        var wait = force ? TimeSpan.FromSeconds(10) : TimeSpan.Zero;
        if (!await _autoSaveGuard.WaitAsync(wait).ConfigureAwait(false))
            return;

        try
        {
            document.StorageContext.ThrowIfClosed();
            var outcome = await document.StorageContext.AutoSaveManager
                .AutoSaveAsync(
                    document.Project,
                    document.StorageContext.PresentationId,
                    force)
                .ConfigureAwait(false);
            // The outcome's own exception is preferred. Otherwise an IOException carries the error
            // message, or a generic text when the message is null.
            if (!outcome.IsSuccess)
            {
                throw outcome.Exception
                    ?? new IOException(
                        outcome.ErrorMessage
                        ?? "Document autosave failed.");
            }
        }
        catch (Exception)
        {
            // Background autosave failures are not propagated to the caller.
        }
        finally
        {
            _autoSaveGuard.Release();
        }
    }

    private void InitializeCommands()
    {
        UndoCommand = new Command(Undo);
        RedoCommand = new Command(Redo);

        // Clearing is enabled only while either stack holds an entry.
        ClearHistoryCommand = new Command(() => _undoRedoManager.Clear(),
            () => _undoRedoManager.UndoCount > 0 || _undoRedoManager.RedoCount > 0);
        
        // Element commands ignore a null element or a missing current scene, and pass
        // single-element arrays to the batch operations so the change is recorded for undo.
        BringElementToFrontCommand = new Command<SceneElementModel?>(el =>
        {
            if (el == null) return;
            var s = Project?.CurrentScene;
            if (s == null) return;
            _undoableOps.BringElementsToFront(s, [el]);
        });

        SendElementToBackCommand = new Command<SceneElementModel?>(el =>
        {
            if (el == null) return;
            var s = Project?.CurrentScene;
            if (s == null) return;
            _undoableOps.SendElementsToBack(s, [el]);
        });

        // The flag is flipped on the element directly, not through _undoableOps, so no undo entry
        // is made.
        ToggleElementVisibilityCommand = new Command<SceneElementModel?>(el =>
        {
            if (el == null) return;
            el.IsVisible = !el.IsVisible;
        });

        DeleteElementCommand = new Command<SceneElementModel?>(el =>
        {
            if (el == null) return;
            var s = Project?.CurrentScene;
            if (s == null) return;
            _undoableOps.RemoveElement(s, el);
        });

        DuplicateElementCommand = new Command<SceneElementModel?>(el =>
        {
            var p = Project;
            var scene = p?.CurrentScene;
            if (el == null || scene == null || p == null) return;
            _undoableOps.DuplicateElements(p.AudioRouting, scene, [el]);
        });

        // Matching ignores case, and only left, center and right pass; the lowercased value is
        // what reaches the background service. Any other string does nothing.
        AlignBackgroundCommand = new Command<string>(
            align => {
               var a = align?.ToLowerInvariant();
               if (a == "left" || a== "center" || a == "right") 
                SetBackgroundAlignment(a); 
            }
        );

        ApplyBackgroundAlignmentToAllCommand = new Command<string>(align =>
        {
            var value = align?.ToLowerInvariant();
            if (value is "left" or "center" or "right")
                ApplyBackgroundAlignmentToAll(value);
        });

        // Both background preset commands are enabled only while a current scene exists.
        SetSlideBackgroundPresetCommand = new Command<string>(
            SetSlideBackgroundPreset,
            _ => CurrentScene != null);

        ApplySlideBackgroundPresetToAllCommand = new Command(
            ApplySlideBackgroundPresetToAll,
            () => CurrentScene != null);

        // Slide-structure commands that autosave are AsyncCommand; navigation and moves are
        // synchronous Command instances.
        CreateSlideCommand = new AsyncCommand(CreateSlideAsync, CanCreateSlide);
        GenerateWithAiCommand = new AsyncCommand(
            OpenAiGenerationWizardAsync,
            () => Project != null);
        DuplicateSlideCommand = new AsyncCommand(DuplicateSlideAsync, CanDuplicateSlide);
        DeleteSlideCommand = new AsyncCommand(DeleteSlideAsync, CanDeleteSlide);
        DeleteSelectedSlidesCommand = new AsyncCommand(
            DeleteSelectedSlidesAsync,
            CanDeleteSelectedSlides);
        CopySlideCommand = new AsyncCommand(CopySlideAsync, CanCopySlide);
        PasteSlideCommand = new AsyncCommand(PasteSlideAsync, CanPasteSlide);
        NextSlideCommand = new Command(_ => NextSlide());
        PreviousSlideCommand = new Command(_ => PreviousSlide());
        GoToSlideCommand = new Command<int>(GoToSlide, CanGoToSlide);
        GoToFirstSlideCommand = new Command(_ => GoToFirstSlide(), _ => CanGoToFirstSlide());
        GoToLastSlideCommand = new Command(_ => GoToLastSlide(), _ => CanGoToLastSlide());
        MoveSlideUpCommand = new Command(_ => MoveSlideUp(), _ => CanMoveSlideUp());
        MoveSlideDownCommand = new Command(_ => MoveSlideDown(), _ => CanMoveSlideDown());
        MoveSlideToStartCommand = new Command(_ => MoveSlideToStart(), _ => CanMoveSlideToStart());
        MoveSlideToEndCommand = new Command(_ => MoveSlideToEnd(), _ => CanMoveSlideToEnd());
        InsertSlideBeforeCommand = new AsyncCommand(InsertSlideBeforeAsync, CanInsertSlide);
        InsertSlideAfterCommand = new AsyncCommand(InsertSlideAfterAsync, CanInsertSlide);
        // Only a boxed boolean true includes locked elements. Any other parameter, including the
        // string "True", clears unlocked elements only.
        ClearCurrentSlideCommand = new Command(parameter => ClearCurrentSlide(
            parameter is true));
        RenameSlideCommand = new Command<string>(RenameSlide, CanRenameSlide);
    }

    /// <summary>
    /// Persisting import preferences is best effort; a failure shows a warning and the import goes
    /// on.
    /// </summary>
    private void RememberImportPreferences(DocumentImportSettingsViewModel viewModel)
    {
        if (!viewModel.RememberPreferences(_appSettings).Succeeded)
        {
            _notifications.ShowWarning(
                LocalizationManager.Instance.Get("DocumentImport_SettingsSaveFailedTitle"),
                LocalizationManager.Instance.Get("DocumentImport_SettingsSaveFailed"));
        }
    }

    // --- Интеграция импорта с UI Avalonia ---

    internal async Task ImportBookAsync(string path, DocumentImportTargets targets)
    {
        // Needs the desktop main window as dialog owner and returns quietly without one. The book
        // session is disposed only after the whole import, including commit and autosave, has
        // finished with it.
        ArgumentNullException.ThrowIfNull(targets);
        var ownerWindow = (Avalonia.Application.Current
            ?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
        if (ownerWindow == null) return;

        try
        {
            await using var book = new BookImportSession(path);
            using var vm = new DocumentImportSettingsViewModel(book)
            {
                TargetCanvasSize = targets.Current?.Project.CurrentScene?.Metadata.Size ?? new Size2D(1920, 1080)
            };
            vm.RestorePreferences(_appSettings);
            vm.ConfigureDestination(targets.Current?.Title, targets.Preferred);
            var dialog = new DocumentImportSettingsDialog { DataContext = vm };
            var settings = await dialog.ShowDialog<PdfImportSettings?>(ownerWindow);
            // A null result means the dialog was cancelled, so nothing is imported and preferences
            // stay unsaved.
            if (settings == null) return;
            RememberImportPreferences(vm);

            // The expected count for the progress bar. Example: FirstPage 3 with LastPage unset
            // and 10 pages gives 10 − 3 + 1 = 8.
            int pageTotal = (settings.LastPage ?? vm.PageCount) - settings.FirstPage + 1;
            var dialogTitle = vm.DialogTitle;
            await ImportIntoAsync(targets, settings, async (document, placement) =>
            {
                // This runs only after ImportIntoAsync has chosen a target document. The progress
                // dialog is shown without being awaited, so the import runs while it is open, and
                // its cancel button trips this token.
                using var cancellation = new CancellationTokenSource();
                var progressDialog = new ProgressDialog();
                progressDialog.UseDocumentLayout();
                progressDialog.SetTitle(dialogTitle);
                progressDialog.UpdateProgress(0, pageTotal);
                progressDialog.CancellationRequested +=
                    (_, _) => cancellation.Cancel();
                var progress = new Progress<(int Current, int Total)>(
                    update => progressDialog.UpdateProgress(update.Current, update.Total));
                progressDialog.ShowDialog(ownerWindow);

                List<Scene> imported;
                try
                {
                    // The VectorOnly mode takes the editable path through the PDF import service;
                    // other modes use the plain page import.
                    imported = settings.ImportMode == PdfImportMode.VectorOnly
                        ? await book.ImportEditableAsync(
                            _import.PdfImportService, GetDocumentResourcesPath(document),
                            settings, progress, cancellation.Token)
                        : await book.ImportAsync(GetDocumentResourcesPath(document),
                            settings, progress, cancellation.Token);

                    // Titles follow source page numbers. Example: file Atlas.pdf starting at page
                    // 3 names the slides "Atlas (3)", "Atlas (4)" and so on.
                    for (int i = 0; i < imported.Count; i++)
                        imported[i].Metadata.Title = $"{Path.GetFileNameWithoutExtension(path)} ({settings.FirstPage + i})";
                }
                finally
                {
                    progressDialog.Complete();
                }

                // Checked after the dialog closes, so a cancel that arrived while the importer
                // returned partial results still aborts. ImportIntoAsync then discards a
                // presentation created for this import, and the outer catch stays silent.
                cancellation.Token.ThrowIfCancellationRequested();
                if (imported.Count == 0) return false;

                CommitImportedSlides(document, imported, placement, null, settings.TransitionType);
                await AutoSaveDocumentAsync(document);
                return true;
            });
        }
        catch (OperationCanceledException) { /* отказ пользователя */ }
        catch (Exception ex)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("BookImport", ex);
            _notifications.ShowError(
                LocalizationManager.Instance.Get("DocumentImport_BookFailed"),
                ex.Message);
        }
    }

    // Полный импорт PDF с Drag & Drop путем или без него
    internal async Task ImportPdfAsync(
        string pdfFilePath,
        DocumentImportTargets targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Validity is checked on the thread pool. An invalid file raises InvalidDataException,
        // which the outer catch reports as an import failure.
        if (string.IsNullOrEmpty(pdfFilePath)) return;

        try
        {
            var isPdf = await Task.Run(() =>
                _import.CanImportPdf(pdfFilePath));
            if (!isPdf)
                throw new InvalidDataException(
                    "Указанный файл не является валидным PDF.");
            // If the user switched to another presentation during the check, the import stops
            // before any dialog opens.
            if (!IsStillActive(targets))
                return;

            using var pdf = new DocumentImportSettingsViewModel(_import.PdfImportService)
            {
                FilePath = pdfFilePath,
                TargetCanvasSize = targets.Current?.Project.CurrentScene?.Metadata.Size
                    ?? new Size2D(1920, 1080)
            };
            pdf.RestorePreferences(_appSettings);
            pdf.ConfigureDestination(targets.Current?.Title, targets.Preferred);
            var settingsDialog = new DocumentImportSettingsDialog { DataContext = pdf };

            var ownerWindow = (Avalonia.Application.Current
                ?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                ?.MainWindow;
            if (ownerWindow == null)
                return;

            var result = await settingsDialog.ShowDialog<PdfImportSettings?>(ownerWindow);
            if (result == null)
                return;
            RememberImportPreferences(pdf);

            // The page count is read before the settings view model is disposed, because the
            // callback runs after the dialog closed.
            int pageCount = pdf.PageCount;
            await ImportIntoAsync(
                targets,
                result,
                async (document, placement) =>
                {
                    using var cancellation = new CancellationTokenSource();
                    var progressDialog = new ProgressDialog();
                    progressDialog.UseDocumentLayout();
                    progressDialog.SetTitle(pdf.DialogTitle);
                    progressDialog.UpdateProgress(0, pageCount);
                    progressDialog.CancellationRequested +=
                        (_, _) => cancellation.Cancel();
                    var progress = new Progress<(int Current, int Total)>(
                        update => progressDialog.UpdateProgress(
                            update.Current,
                            update.Total));
                    progressDialog.ShowDialog(ownerWindow);
                    return await ImportPdfWithSettingsAsync(
                        document,
                        pdfFilePath,
                        result,
                        placement,
                        progress,
                        cancellation.Token,
                        progressDialog.Complete);
                });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ReportPdfImportFailure(ex); }
    }

    /// <summary>
    /// The canvas size is overwritten from the chosen document, which may be a new presentation
    /// rather than the one the dialog measured. It returns false on cancel, on a reported failure,
    /// or when nothing was imported.
    /// </summary>
    internal async Task<bool> ImportPdfWithSettingsAsync(
        PresentationDocumentSession document,
        string pdfFilePath,
        PdfImportSettings settings,
        ImportPlacement placement,
        IProgress<(int Current, int Total)>? progress = null,
        CancellationToken cancellationToken = default,
        Action? completeProgress = null)
    {
        settings.TargetCanvasSize =
            document.Project.CurrentScene?.Metadata.Size
            ?? new Size2D(1920, 1080);
        try
        {
            List<Scene> imported;
            try
            {
                imported = await _import.ImportPdfAsSlidesAsync(
                    pdfFilePath,
                    GetDocumentResourcesPath(document),
                    settings,
                    progress,
                    cancellationToken);
            }
            finally
            {
                // The progress dialog closes even when the importer throws or is cancelled.
                completeProgress?.Invoke();
            }
            // Page images are rendered for the range alone; editable objects come for every page.
            if (settings.ImportMode == PdfImportMode.EditableObjects) imported = InPageRange(imported, settings);
            if (imported.Count == 0)
                return false;
            CommitImportedSlides(document, imported, placement, null, settings.TransitionType);
            await AutoSaveDocumentAsync(document);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) { ReportPdfImportFailure(ex); return false; }
    }

    /// <summary>The dialog's page range, for an importer that yields every page.</summary>
    private static List<Scene> InPageRange(List<Scene> scenes, PdfImportSettings settings)
        => [.. scenes.Skip(settings.FirstPage - 1).Take((settings.LastPage ?? int.MaxValue) - settings.FirstPage + 1)];

    private void ReportPdfImportFailure(Exception exception)
    {
        _notifications.ShowError(
            "Не удалось импортировать PDF",
            exception.Message);
    }
    
    /// <summary>
    /// Background alignment changes go through the scene background service; only the notices are
    /// raised here.
    /// </summary>
    private void SetBackgroundAlignment(string align)
    {
        if (CurrentScene == null)
            return;

        _sceneBackground.SetBackgroundAlignment(CurrentScene, align);
        NotifySlidePropertiesChanged();
    }
    
    private void ApplyBackgroundAlignmentToAll(string align)
    {
        if (Project == null)
            return;

        _sceneBackground.ApplyBackgroundAlignmentToAll(Project, align);
        NotifySlidePropertiesChanged();
    }

    /// <summary>
    /// These preset checks use exact color equality, so a near-white background is not treated as
    /// light. With no current scene, all of them are false.
    /// </summary>
    public bool IsLightSlideBackground =>
        CurrentScene?.Metadata.BackgroundColor == ColorRgba.White;

    public bool IsDarkSlideBackground =>
        CurrentScene?.Metadata.BackgroundColor == ColorRgba.Black;

    public bool IsChromakeySlideBackground =>
        CurrentScene?.Metadata.BackgroundColor == ChromakeySlideBackground;

    public bool HasKnownSlideBackgroundPreset =>
        IsLightSlideBackground || IsDarkSlideBackground || IsChromakeySlideBackground;

    /// <summary>
    /// When there is no current scene, black is reported.
    /// </summary>
    public ColorRgba CurrentSlideBackgroundColor =>
        CurrentScene?.Metadata.BackgroundColor ?? ColorRgba.Black;

    /// <summary>
    /// Unknown preset names, compared case-insensitively, and a slide already in the preset color
    /// leave everything unchanged.
    /// </summary>
    private void SetSlideBackgroundPreset(string? preset)
    {
        var scene = CurrentScene;
        if (scene == null)
            return;

        ColorRgba? color = preset?.ToLowerInvariant() switch
        {
            "light" => ColorRgba.White,
            "dark" => ColorRgba.Black,
            "chromakey" => ChromakeySlideBackground,
            _ => null
        };
        if (color is not { } target || scene.Metadata.BackgroundColor == target)
            return;
        SetSlideBackgroundColor(target);
    }

    /// <summary>
    /// Writes the slide's metadata directly with no undo entry, then queues a debounced autosave of
    /// the active document by restarting the three-second timer. The timer is null only after
    /// Dispose, and then the save runs immediately instead.
    /// </summary>
    public void SetSlideBackgroundColor(ColorRgba color)
    {
        var scene = CurrentScene;
        if (scene is null || scene.Metadata.BackgroundColor == color)
            return;
        scene.Metadata.BackgroundColor = color;
        // Project hears no slide-metadata notice; reading ContentVersion runs its metadata check
        // now, so the tab shows the change unsaved at once rather than at the next read.
        _ = _project.ContentVersion;
        NotifySlideBackgroundPropertiesChanged();
        Interlocked.Exchange(ref _pendingAutoSaveDocument, _activeDocument);
        if (_autoSaveDebounceTimer != null)
        {
            _autoSaveDebounceTimer.Stop();
            _autoSaveDebounceTimer.Start();
        }
        else
        {
            _ = AutoSaveCurrentProjectAsync();
        }
    }

    /// <summary>
    /// Copies the current slide's color onto every slide, without undo, and saves at once rather
    /// than through the debounce timer.
    /// </summary>
    private void ApplySlideBackgroundPresetToAll()
    {
        var color = CurrentScene?.Metadata.BackgroundColor;
        if (color == null)
            return;

        foreach (var scene in Project.Scenes)
            scene.Metadata.BackgroundColor = color;
        _ = _project.ContentVersion;
        NotifySlideBackgroundPropertiesChanged();
        _ = AutoSaveCurrentProjectAsync();
    }

    /// <summary>
    /// The apply-to-all command's enabled state depends on the current scene, so it is refreshed
    /// together with the color properties.
    /// </summary>
    private void NotifySlideBackgroundPropertiesChanged()
    {
        OnPropertyChanged(nameof(CurrentSlideBackgroundColor));
        OnPropertyChanged(nameof(IsLightSlideBackground));
        OnPropertyChanged(nameof(IsDarkSlideBackground));
        OnPropertyChanged(nameof(IsChromakeySlideBackground));
        OnPropertyChanged(nameof(HasKnownSlideBackgroundPreset));
        (ApplySlideBackgroundPresetToAllCommand as Command)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Follows the same flow as the PDF import: validate on the thread pool, confirm this view
    /// model is still active, show settings, then import through ImportIntoAsync with a cancellable
    /// progress dialog.
    /// </summary>
    internal async Task ImportPptxAsync(
        string pptxFilePath,
        DocumentImportTargets targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        if (string.IsNullOrEmpty(pptxFilePath)) return;

        try
        {
            var isPptx = await Task.Run(() =>
                _import.CanImportPptx(pptxFilePath));
            if (!isPptx)
                throw new InvalidDataException(
                    "Указанный файл не является валидным PPTX.");
            if (!IsStillActive(targets))
                return;

            var ownerWindow = (Avalonia.Application.Current
                ?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                ?.MainWindow;
            if (ownerWindow == null)
                return;
            using var pptx = new DocumentImportSettingsViewModel(_import.PptxImportService)
            {
                FilePath = pptxFilePath,
                TargetCanvasSize = targets.Current?.Project.CurrentScene?.Metadata.Size
                    ?? new Size2D(1920, 1080)
            };
            pptx.RestorePreferences(_appSettings);
            pptx.ConfigureDestination(targets.Current?.Title, targets.Preferred);
            var settingsDialog = new DocumentImportSettingsDialog { DataContext = pptx };
            var settings = await settingsDialog.ShowDialog<PdfImportSettings?>(ownerWindow);
            if (settings == null)
                return;
            RememberImportPreferences(pptx);

            await ImportIntoAsync(targets, settings, async (document, placement) =>
            {
                using var cancellation = new CancellationTokenSource();
                var progressDialog = new ProgressDialog();
                progressDialog.UseDocumentLayout();
                progressDialog.SetTitle(pptx.DialogTitle);
                progressDialog.CancellationRequested +=
                    (_, _) => cancellation.Cancel();
                progressDialog.UpdateProgress(0, pptx.PageCount);
                var progress = new Progress<(int Current, int Total)>(
                    update => progressDialog.UpdateProgress(
                        update.Current, update.Total));
                progressDialog.ShowDialog(ownerWindow);
                return await ImportPptxWithSettingsAsync(
                    document,
                    pptxFilePath,
                    settings,
                    placement,
                    progress,
                    cancellation.Token,
                    progressDialog.Complete);
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ReportPptxImportFailure(ex);
        }
    }

    /// <summary>
    /// Unlike PDF, the PPTX result is always trimmed to the dialog's page range. Failures are
    /// reported under the PPTX title.
    /// </summary>
    internal async Task<bool> ImportPptxWithSettingsAsync(
        PresentationDocumentSession document,
        string pptxFilePath,
        PdfImportSettings settings,
        ImportPlacement placement,
        IProgress<(int Current, int Total)>? progress = null,
        CancellationToken cancellationToken = default,
        Action? completeProgress = null)
    {
        settings.TargetCanvasSize =
            document.Project.CurrentScene?.Metadata.Size
            ?? new Size2D(1920, 1080);
        try
        {
            List<Scene> imported;
            try
            {
                imported = await _import.ImportPptxAsSlidesAsync(
                    pptxFilePath,
                    GetDocumentResourcesPath(document),
                    settings,
                    progress,
                    cancellationToken);
            }
            finally
            {
                completeProgress?.Invoke();
            }
            imported = InPageRange(imported, settings);
            if (imported.Count == 0)
                return false;
            CommitImportedSlides(document, imported, placement, null, settings.TransitionType);
            await AutoSaveDocumentAsync(document);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            ReportPptxImportFailure(ex);
            return false;
        }
    }

    private void ReportPptxImportFailure(Exception exception)
    {
        _notifications.ShowError(
            LocalizationManager.Instance.Get("DocumentImport_PptxErrorTitle"),
            exception.Message);
    }
    
    /// <summary>
    /// Needs an active document and inserts after its current slide. An empty path returns a
    /// finished task without importing.
    /// </summary>
    public Task ImportJpresAsync(string jpresFilePath)
    {
        if (string.IsNullOrEmpty(jpresFilePath))
            return Task.CompletedTask;
        var document = _activeDocument
            ?? throw new InvalidOperationException(
                "Jpres import requires an active presentation session.");
        return ImportJpresAsync(
            jpresFilePath,
            document,
            new ImportPlacement(
                SlideInsertPosition.AfterCurrentSlide,
                document.Project.CurrentScene?.Metadata.Id,
                IntoNewPresentation: false));
    }

    /// <summary>
    /// Shows the warning count with at most the first five messages. The import is refused only
    /// when there are no scenes and no teleprompter text; text alone still counts as an import.
    /// </summary>
    internal async Task<bool> ImportJpresAsync(
        string jpresFilePath,
        PresentationDocumentSession document,
        ImportPlacement placement)
    {
        ArgumentException.ThrowIfNullOrEmpty(jpresFilePath);
        ArgumentNullException.ThrowIfNull(document);
        var resourcesPath = GetDocumentResourcesPath(document);
        // Only a .vlsp is probed for the editor format: every .jpres holds presentation.json too.
        var imported = Path.GetExtension(jpresFilePath).Equals(".vlsp", StringComparison.OrdinalIgnoreCase)
            && VlspBridgeImporter.IsEditorVlsp(jpresFilePath)
            ? await ImportEditorVlspAsync(jpresFilePath, resourcesPath)
            : await _import.ImportJpresAsSlidesAsync(jpresFilePath, resourcesPath);
        if (imported.WarningCount > 0)
        {
            _notifications.ShowWarning(
                "Импорт JPRES: предупреждения",
                $"Предупреждений: {imported.WarningCount}.\n" +
                string.Join("\n", imported.Diagnostics.Take(5).Select(item => item.Message)));
        }

        if (imported.Scenes.Count == 0 &&
            string.IsNullOrEmpty(imported.TeleprompterText))
            return false;
        CommitImportedSlides(
            document,
            imported.Scenes,
            placement,
            imported.TeleprompterText);
        await AutoSaveDocumentAsync(document);
        return true;
    }

    /// <summary>
    /// Collects diagnostics in a local log and copies its snapshot and warning count into the
    /// result, so both importer paths report warnings the same way.
    /// </summary>
    private static async Task<ImportedPresentation> ImportEditorVlspAsync(string path, string resourcesPath)
    {
        var log = new DocumentImportDiagnostics(new DiagnosticsImportLog());
        var (_, scenes, prompterText) = await new VlspBridgeImporter(log).ImportPresentationAsync(path, resourcesPath);
        return new ImportedPresentation(scenes, prompterText) { Diagnostics = log.Snapshot(), WarningCount = log.WarningCount };
    }

    /// <summary>
    /// When the target was created for this import, it is discarded unless the callback reports a
    /// commit, whether it returned false or threw. A discard failure is only logged, so it cannot
    /// mask the original exception.
    /// </summary>
    internal async Task<bool> ImportIntoAsync(
        DocumentImportTargets targets,
        PdfImportSettings settings,
        Func<PresentationDocumentSession, ImportPlacement, Task<bool>> import)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(import);

        var target = await ResolveImportTargetAsync(targets, settings);
        bool committed = false;
        try
        {
            committed = await import(target.Document, target.Placement);
            return committed;
        }
        finally
        {
            if (target.CreatedForImport && !committed)
            {
                try { await targets.DiscardNewAsync(target.Document); }
                catch (Exception ex) { DiagnosticsLogger.Error("DocumentImport", ex); }
            }
        }
    }

    /// <summary>
    /// A new-presentation destination always creates a document flagged as created for import.
    /// Otherwise the current document must exist and be open, and the anchor is its current slide.
    /// </summary>
    internal static async Task<ImportTarget> ResolveImportTargetAsync(
        DocumentImportTargets targets,
        PdfImportSettings settings)
    {
        if (settings.Destination == DocumentImportDestination.NewPresentation)
        {
            var created = await targets.CreateNewAsync();
            return new ImportTarget(created, ImportPlacement.NewPresentation, true);
        }

        var current = targets.Current
            ?? throw new InvalidOperationException("No presentation is open to import into.");
        current.StorageContext.ThrowIfClosed();
        return new ImportTarget(
            current,
            new ImportPlacement(
                settings.InsertPosition,
                current.Project.CurrentScene?.Metadata.Id),
            false);
    }

    /// <summary>
    /// True when there is no current target, or when the current target is the document this view
    /// model has attached.
    /// </summary>
    private bool IsStillActive(DocumentImportTargets targets)
        => targets.Current == null ||
           ReferenceEquals(targets.Current, _activeDocument);

    /// <summary>
    /// Imported files go into the resources folder under the document's resource base path; a
    /// closed storage context throws first.
    /// </summary>
    private static string GetDocumentResourcesPath(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        document.StorageContext.ThrowIfClosed();
        return Path.Combine(document.StorageContext.ResourceBasePath, "resources");
    }

    /// <summary>
    /// Validates everything before touching the project: transitionType must lie between 0 and 5,
    /// and placement.Position must be a defined enum value. It then prepares the slides, inserts
    /// them, selects and navigates to the first one, and merges teleprompter text.
    /// </summary>
    internal void CommitImportedSlides(
        PresentationDocumentSession document,
        IReadOnlyList<Scene> slides,
        ImportPlacement placement = default,
        string? teleprompterText = null,
        int? transitionType = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(slides);
        if (transitionType is < 0 or > 5)
            throw new ArgumentOutOfRangeException(nameof(transitionType));
        if (!Enum.IsDefined(placement.Position))
            throw new ArgumentOutOfRangeException(nameof(placement));
        document.StorageContext.ThrowIfClosed();
        var project = document.Project;
        var (insertAt, replaceUntouched) = ResolveInsertion(project, placement);

        foreach (var slide in slides)
        {
            if (transitionType.HasValue)
            {
                int i = transitionType.Value;
                // Тип перехода задаётся импортом; длительность берётся из презентации
                // лишь при неопределённой длительности слайда.
                var current = slide.Metadata.Transition;
                // Example: with import type 2 and a slide duration of 0, the project's duration is
                // used. A slide without transition settings takes easing and direction from the
                // project too.
                slide.Metadata.Transition = new SceneTransitionSettings(
                    i,
                    current?.DurationMs > 0 ? current.DurationMs : project.TransitionDurationMs,
                    current?.Easing ?? project.TransitionEasing,
                    current?.Direction ?? project.TransitionDirection);
            }
            // Element resource paths are resolved against this document's base path before the
            // slides enter the project.
            foreach (var element in slide.Elements)
            {
                Domain.Project.Project.ApplyResourceBasePath(
                    element,
                    document.StorageContext.ResourceBasePath);
            }
        }

        // AddSlides receives the index of the untouched slide to replace, while InsertSlides keeps
        // every existing slide.
        if (replaceUntouched)
            project.AddSlides(slides, insertAt /* индекс пустого слайда */);
        else
            project.InsertSlides(slides, insertAt);

        // Выделение и переход — на первый импортированный слайд.
        if (slides.Count > 0)
        {
            document.SlideSelection.SelectSingle(slides[0].Metadata.Id);
            project.Navigate(project.Scenes.IndexOf(slides[0]),
                NavigationKind.Restore);
        }

        // JPRES хранит текст на корневом элементе, PDF/PPTX — в scene-заметках;
        // teleprompterText передан только для первого случая и перекрывает вторую.
        var importedText = teleprompterText
            ?? ProjectTeleprompterConverter.ConvertLegacyScenes(slides);
        // Imported text is appended after a blank line, so existing teleprompter text is kept.
        if (!string.IsNullOrEmpty(importedText))
        {
            var existing = document.Project.TeleprompterText;
            document.Project.TeleprompterText =
                string.IsNullOrEmpty(existing) ? importedText
                    : existing + "\n\n" + importedText;
        }

        // An import into a document other than the attached one, such as a new tab, does not
        // disturb this view's notices.
        if (ReferenceEquals(_activeDocument, document))
            NotifySlidePropertiesChanged();
    }

    /// <summary>
    /// Место вставки: (индекс, true — заменить текущий незатронутый слайд,
    /// иначе — вставить).
    /// </summary>
    internal static (int Index, bool Replace) ResolveInsertion(
        Domain.Project.Project project, ImportPlacement placement)
    {
        var scenes = project.Scenes;
        if (scenes.Count == 0)
            return (0, false);

        bool emptySingleSlide = scenes.Count == 1 && scenes[0].IsUntouched;
        if (placement.IntoNewPresentation)
            return emptySingleSlide ? (0, true) : (scenes.Count, false);

        switch (placement.Position)
        {
            case SlideInsertPosition.End:
                return emptySingleSlide ? (0, true) : (scenes.Count, false);
            case SlideInsertPosition.Beginning:
                return emptySingleSlide ? (0, true) : (0, false);
        }

        int anchorIndex = -1;
        if (placement.AnchorSceneId is { } anchor)
        {
            for (int j = 0; j < scenes.Count; j++)
            {
                if (scenes[j].Metadata.Id == anchor) { anchorIndex = j; break; }
            }
        }
        if (anchorIndex < 0)
            anchorIndex = Math.Clamp(project.CurrentSceneIndex, 0, scenes.Count - 1);

        return scenes[anchorIndex].IsUntouched
            ? (anchorIndex, true)
            : (anchorIndex + 1, false);
    }
    
    /// <summary>
    /// The new slide gets a black background and goes right after the current one. Min keeps the
    /// index within Count.
    /// </summary>
    private async Task CreateSlideAsync()
    {
        if (Project == null)
            return;

        var scene = new Domain.Project.Scene();
        scene.Metadata.BackgroundColor = ColorRgba.Black;

        InsertSlideWithUndo(
            scene,
            Math.Min(Project.CurrentSceneIndex + 1, Project.Scenes.Count),
            "NewSlide");

        NotifySlidePropertiesChanged();
        await AutoSaveCurrentProjectAsync();
    }

    private bool CanCreateSlide() => _sceneOps.CanCreateScene(Project);

    /// <summary>
    /// Вставляет слайд через журнал отмены.
    /// </summary>
    private void InsertSlideWithUndo(Scene scene, int index, string descriptionKey)
    {
        var oldScenes = Project.Scenes.ToArray();
        var newScenes = oldScenes.ToList();
        newScenes.Insert(index, scene);

        UndoRedoManager.ExecuteCommand(new SlideCollectionChangeCommand(
            Project, oldScenes, newScenes,
            Project.CurrentScene,
            Project.AudioRouting,
            LocalizationManager.Instance.Get(descriptionKey),
            scene,
            SlideSelection,
            null,
            null,
            null,
            null,
            null));
        if (Project.Scenes.Contains(scene))
            ActiveDocument?.SlideSelection.SelectSingle(scene.Metadata.Id);
    }
    
    /// <summary>
    /// Does nothing without a project, the deck service or a main window. Generated files are
    /// imported through the workspace as their own session, and the callback returns that session's
    /// slide count. The wizard's UI callbacks are posted to the UI thread.
    /// </summary>
    private async Task OpenAiGenerationWizardAsync()
    {
        if (Project is null)
            return;

        var provider = App.Services;
        var deckService = provider?.GetService<AiDeckGenerationService>();
        if (deckService is null)
            return;

        var ownerWindow = (Avalonia.Application.Current
                ?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.
                IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
        if (ownerWindow is null)
            return;

        var target = new ProjectDeckTarget(async (
                filePath,
                ct) =>
        {
            var session = await provider.
                GetRequiredService<PresentationWorkspace>()
                .ImportAsync(filePath, ct);
            return session.Project.Scenes.Count;
        });
        var extractionClient = provider!.GetService<
            CallaVia.Studio.Services.EditorApi.IReferenceExtractionClient>();
        var viewModel = new AiGenerationWizardViewModel(
            deckService,
            target, 
            action => Avalonia.Threading.Dispatcher.UIThread.Post(action),
            extractionClient);
        var dialog = new AiGenerationWizardWindow
        {
            DataContext = viewModel
        };

        await dialog.ShowDialog(ownerWindow);
    }

    /// <summary>
    /// Resources are copied within the same storage context, which serves as both source and
    /// target. The delegate lets the duplication check, while it runs, that the project and source
    /// slide are still current; the same check is repeated after the await.
    /// </summary>
    private async Task DuplicateSlideAsync()
    {
        var document = ActiveDocument;
        if (document == null || CurrentScene == null)
            return;
        var targetProject = Project;
        var sourceScene = CurrentScene;
        var resourceCopyService = new ContextResourceCopyService(
            document.StorageContext,
            document.StorageContext,
            _resourceTransfer);
        var operationCancellation = BeginSlideTransfer();
        try
        {
            var duplicatedScene = await _sceneOps.DuplicateCurrentSceneAsync(
                targetProject,
                resourceCopyService,
                () => ReferenceEquals(Project, targetProject) &&
                      targetProject.Scenes.Contains(sourceScene),
                operationCancellation.Token);
            if (duplicatedScene is not null)
            {
                // Result can complete after a tab switch or navigation; never
                // insert a snapshot into a different presentation object.
                if (!ReferenceEquals(Project, targetProject) ||
                    !targetProject.Scenes.Contains(sourceScene))
                    return;
                // The copy goes after the source slide's current position, which may have changed
                // while the copy was made.
                var insertIndex = targetProject.Scenes.IndexOf(sourceScene) + 1;
                InsertSlideWithUndo(duplicatedScene, insertIndex, "SlideMenuDuplicate");
                NotifySlidePropertiesChanged();
                await AutoSaveCurrentProjectAsync();
            }
        }
        catch (OperationCanceledException) when (
            operationCancellation.IsCancellationRequested)
        {
            // A newer transfer or navigation superseded this duplication.
        }
        finally
        {
            CompleteSlideTransfer(operationCancellation);
        }
    }

    private bool CanDuplicateSlide()
        => _sceneOps.CanDuplicateScene(CurrentScene);

    /// <summary>
    /// Copies the selected slides, not just the current one. A successful copy refreshes Paste's
    /// enabled state because the clipboard now has content.
    /// </summary>
    private async Task CopySlideAsync()
    {
        var document = ActiveDocument;
        if (document is null) return;
        var sceneIds = document.SlideSelection.SelectedSceneIds.ToArray();
        if (sceneIds.Length == 0) return;
        var operationCancellation = BeginSlideTransfer();
        try
        {
            var copied = await _slideClipboard.CopySlidesAsync(document, sceneIds,
                operationCancellation.Token);
            if (copied > 0)
                PasteSlideCommand?.RaiseCanExecuteChanged();
        }
        catch (OperationCanceledException) when (
            operationCancellation.IsCancellationRequested)
        {
            // Copy cancellation preserves the user's current editor state.
        }
        finally
        {
            CompleteSlideTransfer(operationCancellation);
        }
    }

    private bool CanCopySlide()
        => ActiveDocument is { State: not PresentationDocumentState.Closed } document &&
           document.SlideSelection.SelectedSceneIds.Count > 0;

    /// <summary>
    /// Swaps in the new slot under the lock, then cancels the older transfer outside it, so
    /// cancellation callbacks never run while the lock is held.
    /// </summary>
    private SlideTransferCancellation BeginSlideTransfer()
    {
        var operationCancellation = new SlideTransferCancellation();
        SlideTransferCancellation? previous;
        lock (_slideTransferSync)
        {
            previous = _slideTransferCancellation;
            _slideTransferCancellation = operationCancellation;
        }
        CancelSlideTransfer(previous);
        return operationCancellation;
    }

    /// <summary>
    /// Clears the slot only if it still holds this transfer, since a newer one may already have
    /// replaced it. Each transfer always disposes its own instance.
    /// </summary>
    private void CompleteSlideTransfer(SlideTransferCancellation operationCancellation)
    {
        lock (_slideTransferSync)
        {
            if (ReferenceEquals(_slideTransferCancellation, operationCancellation))
                _slideTransferCancellation = null;
        }
        operationCancellation.Dispose();
    }

    private void CancelPendingSlideTransfer()
    {
        SlideTransferCancellation? operationCancellation;
        lock (_slideTransferSync)
        {
            operationCancellation = _slideTransferCancellation;
            _slideTransferCancellation = null;
        }
        CancelSlideTransfer(operationCancellation);
    }

    /// <summary>
    /// Cancel on an already-disposed source is expected when the transfer finished meanwhile. Any
    /// other error is logged rather than thrown into navigation or detach.
    /// </summary>
    private static void CancelSlideTransfer(
        SlideTransferCancellation? operationCancellation)
    {
        if (operationCancellation == null)
            return;
        try
        {
            operationCancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The active task completed and released its token source.
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(
                $"{nameof(ProjectViewModel)}.{nameof(SlideTransferCancellation)}", ex);
        }
    }

    /// <summary>
    /// Cancel and Dispose may run on different threads. A Dispose during a running Cancel only
    /// marks the request, and the last Cancel to finish performs the disposal. Example: A enters
    /// Cancel, so the count is 1; B's Dispose marks the request; A finishes, the count drops to 0,
    /// and A disposes.
    /// </summary>
    private sealed class SlideTransferCancellation : IDisposable
    {
        private readonly System.Threading.Lock _lifetimeSync = new();
        private readonly CancellationTokenSource _source = new();
        private int _activeCancelCalls;
        private bool _disposeRequested;
        private bool _disposed;
        public SlideTransferCancellation() => Token = _source.Token;
        public CancellationToken Token { get; }
        public bool IsCancellationRequested => Token.IsCancellationRequested;
        public void Cancel()
        {
            using (_lifetimeSync.EnterScope())
            {
                // Once disposal is requested, new Cancel calls do nothing, so the source is never
                // cancelled after disposal has been scheduled.
                if (_disposed || _disposeRequested)
                    return;
                _activeCancelCalls++;
            }

            // The source is cancelled outside the lock because token callbacks run synchronously
            // inside Cancel.
            try { _source.Cancel(); }
            finally
            {
                bool disposeNow = false;
                using (_lifetimeSync.EnterScope())
                {
                    _activeCancelCalls--;
                    if (_activeCancelCalls == 0 && _disposeRequested)
                    {
                        _disposed = true;
                        disposeNow = true;
                    }
                }
                if (disposeNow)
                    _source.Dispose();
            }
        }
        /// <summary>
        /// Calling Dispose more than once does nothing. While any Cancel is running, only the
        /// request is recorded.
        /// </summary>
        public void Dispose()
        {
            bool disposeNow = false;
            using (_lifetimeSync.EnterScope())
            {
                if (_disposed || _disposeRequested)
                    return;
                if (_activeCancelCalls > 0)
                {
                    _disposeRequested = true;
                    return;
                }
                _disposeRequested = true;
                _disposed = true;
                disposeNow = true;
            }

            if (disposeNow)
                _source.Dispose();
        }
    }

    /// <summary>
    /// The anchor slide is captured before awaiting. Selection and navigation follow only if the
    /// same document is still attached. The pasted slides are selected as a range from first to
    /// last, and the view navigates to the index SelectRange returns.
    /// </summary>
    private async Task PasteSlideAsync()
    {
        var targetDocument = ActiveDocument;
        var insertAfterScene = targetDocument?.Project.CurrentScene;
        if (targetDocument == null ||
            insertAfterScene == null ||
            !_slideClipboard.HasSlides)
            return;

        var operationCancellation = BeginSlideTransfer();
        try
        {
            var pasted = await _slideClipboard.PasteSlidesAsync(
                targetDocument,
                insertAfterScene.Metadata.Id,
                operationCancellation.Token);
            if (pasted.Count > 0 && ReferenceEquals(ActiveDocument, targetDocument))
            {
                targetDocument.SlideSelection.SelectSingle(pasted[0].Metadata.Id);
                int last = targetDocument.SlideSelection.SelectRange(pasted[^1].Metadata.Id);
                targetDocument.Project.Navigate(last,
                    NavigationKind.Restore);
                NotifySlidePropertiesChanged();
                await AutoSaveCurrentProjectAsync();
            }
        }
        catch (OperationCanceledException) when (
            operationCancellation.IsCancellationRequested)
        {
            // Only selection and navigation after the paste were stopped.
        }
        finally
        {
            CompleteSlideTransfer(operationCancellation);
        }
    }

    /// <summary>
    /// Pasting needs clipboard slides, an open active document and a current slide to insert after.
    /// </summary>
    private bool CanPasteSlide()
        => _slideClipboard.HasSlides &&
           ActiveDocument is { State: not PresentationDocumentState.Closed } &&
           CurrentScene != null;

    /// <summary>
    /// Deletes only the current slide as one undoable command, even when several slides are
    /// selected.
    /// </summary>
    private async Task DeleteSlideAsync()
    {
        if (!CanDeleteSlide() || CurrentScene is not { } scene)
            return;
        _undoRedoManager.ExecuteCommand(new DeleteSlidesCommand(
            Project,
            new HashSet<Guid> { scene.Metadata.Id },
            LocalizationManager.Instance.Get("DeleteSlide"),
            SlideSelection));
        NotifySlidePropertiesChanged();
        await AutoSaveCurrentProjectAsync();
    }

    /// <summary>
    /// With no project, the lifted comparison null &gt; 0 is false, so the command is disabled.
    /// </summary>
    private bool CanDeleteSlide()
        => (Project?.Scenes.Count) > 0;

    /// <summary>
    /// Selected ids that are no longer in the project are dropped. If none remain, no command is
    /// recorded.
    /// </summary>
    private async Task DeleteSelectedSlidesAsync()
    {
        var document = ActiveDocument;
        if (document == null || Project == null || Project.Scenes.Count == 0)
            return;
        var selectedIds = document.SlideSelection.SelectedSceneIds.ToHashSet();
        if (selectedIds.Count == 0)
            return;
        selectedIds.IntersectWith(Project.Scenes.Select(scene => scene.Metadata.Id));
        if (selectedIds.Count == 0)
            return;
        _undoRedoManager.ExecuteCommand(new DeleteSlidesCommand(
            Project,
            selectedIds,
            LocalizationManager.Instance.Get("DeleteSlide"),
            SlideSelection));

        NotifySlidePropertiesChanged();
        await AutoSaveCurrentProjectAsync();
    }

    private bool CanDeleteSelectedSlides()
        => ActiveDocument?.SlideSelection.SelectedSceneIds.Count > 0 &&
           Project?.Scenes.Count > 0;

    /// <summary>
    /// Reacts only to selection changes, refreshing every command whose enabled state depends on
    /// the selection.
    /// </summary>
    private void OnSlideSelectionPropertyChanged(
        object? sender,
        PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName is
            nameof(SlideSelectionModel.SelectedSceneIds) or
            nameof(SlideSelectionModel.PrimarySceneId))
        {
            (DeleteSelectedSlidesCommand as AsyncCommand)?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(DeleteActiveSlidesCommand));
            CopySlideCommand?.RaiseCanExecuteChanged();
            (MoveSlideUpCommand as Command)?.RaiseCanExecuteChanged();
            (MoveSlideDownCommand as Command)?.RaiseCanExecuteChanged();
            (MoveSlideToStartCommand as Command)?.RaiseCanExecuteChanged();
            (MoveSlideToEndCommand as Command)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// With a navigator, the step runs asynchronously. Without one, the index setter navigates
    /// using Restore; on the last slide nothing happens.
    /// </summary>
    private void NextSlide()
    {
        var navigator = _slideNavigator;
        if (navigator != null)
        {
            _ = NavigatePresentationStepAsync(navigator, forward: true);
            return;
        }
        if (_project.HasNextSlide)
            CurrentSceneIndex = _project.CurrentSceneIndex + 1;
    }

    private void PreviousSlide()
    {
        var navigator = _slideNavigator;
        if (navigator != null)
        {
            _ = NavigatePresentationStepAsync(navigator, forward: false);
            return;
        }
        if (_project.HasPreviousSlide)
            CurrentSceneIndex = _project.CurrentSceneIndex - 1;
    }

    /// <summary>
    /// A cancelled step is silent. Other failures are logged and shown using the innermost
    /// exception's message.
    /// </summary>
    private async Task NavigatePresentationStepAsync(
        ISlideNavigator navigator,
        bool forward)
    {
        try
        {
            if (forward)
            {
                await navigator.AdvanceAsync(
                    NavigationKind.UserPreview);
            }
            else
            {
                await navigator.RetreatAsync(
                    NavigationKind.UserPreview);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("Navigation", ex);
            _notifications.ShowError(
                "Навигация",
                ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// An out-of-range index is ignored, matching CanGoToSlide.
    /// </summary>
    private void GoToSlide(int sceneIndex)
    {
        if (Project != null && sceneIndex >= 0 && sceneIndex < Project.Scenes.Count)
            CurrentSceneIndex = sceneIndex;
    }

    private bool CanGoToSlide(int sceneIndex)
        => Project != null && sceneIndex >= 0 && sceneIndex < Project.Scenes.Count;

    private void GoToFirstSlide()
        => GoToSlide(0);

    /// <summary>
    /// Disabled when already on the first slide; CanGoToLastSlide below is disabled on the last
    /// one.
    /// </summary>
    private bool CanGoToFirstSlide()
        => Project != null && Project.CurrentSceneIndex > 0;

    private void GoToLastSlide()
    {
        if (Project != null)
            GoToSlide(Project.Scenes.Count - 1);
    }

    private bool CanGoToLastSlide()
        => Project != null && Project.CurrentSceneIndex < (Project.Scenes.Count - 1);

    /// <summary>
    /// Uses the first selected index. MoveSlideToIndex moves the whole selection as a block, for
    /// example selection {2, 4} ends at positions 1 and 2.
    /// </summary>
    private void MoveSlideUp()
    {
        var firstIndex = SelectedSlideIndices().FirstOrDefault(-1);
        if (firstIndex > 0)
            MoveSlideToIndex(firstIndex, firstIndex - 1);
    }

    private bool CanMoveSlideUp()
        => SelectedSlideIndices().FirstOrDefault(-1) is > 0;

    /// <summary>
    /// Uses the last selected index. Example: selection {1, 3} among 5 slides becomes gap 5; two
    /// selected slides precede it, so they land at positions 3 and 4.
    /// </summary>
    private void MoveSlideDown()
    {
        var lastIndex = SelectedSlideIndices().LastOrDefault(-1);
        if (lastIndex >= 0 && lastIndex < Project.Scenes.Count - 1)
            MoveSlideToIndex(lastIndex, lastIndex + 1);
    }

    private bool CanMoveSlideDown()
    {
        var lastIndex = SelectedSlideIndices().LastOrDefault(-1);
        return lastIndex >= 0 && lastIndex < Project.Scenes.Count - 1;
    }

    /// <summary>
    /// Indices are ascending. With no selection, or an empty one, only the current index is
    /// returned. The selected ids are copied once per call, but the index filter runs lazily.
    /// </summary>
    private IEnumerable<int> SelectedSlideIndices()
    {
        var selected = SlideSelection?.SelectedSceneIds.ToHashSet();
        return Enumerable.Range(0, Project.Scenes.Count).Where(index =>
            selected is { Count: > 0 }
                ? selected.Contains(Project.Scenes[index].Metadata.Id)
                : index == Project.CurrentSceneIndex);
    }

    /// <summary>
    /// Moves the block that holds the first selected slide to the start; the enabled state matches
    /// MoveSlideUp.
    /// </summary>
    private void MoveSlideToStart()
    {
        if (Project == null)
            return;
        var firstIndex = SelectedSlideIndices().FirstOrDefault(-1);
        if (firstIndex >= 0)
            MoveSlideToIndex(firstIndex, 0);
    }

    private bool CanMoveSlideToStart()
        => CanMoveSlideUp();

    /// <summary>
    /// Targets the last position, which MoveSlideToIndex turns into the gap after the final slide
    /// whenever the block is not already last.
    /// </summary>
    private void MoveSlideToEnd()
    {
        if (Project == null)
            return;
        var lastIndex = SelectedSlideIndices().LastOrDefault(-1);
        if (lastIndex >= 0)
            MoveSlideToIndex(lastIndex, Project.Scenes.Count - 1);
    }

    private bool CanMoveSlideToEnd()
        => CanMoveSlideDown();

    /// <summary>
    /// Inserts at the current index, so the current slide shifts down. Unlike CreateSlideAsync, no
    /// background color is set.
    /// </summary>
    private async Task InsertSlideBeforeAsync()
    {
        if (Project == null)
            return;

        var index = _project.CurrentSceneIndex;
        if (index < 0)
            index = 0;

        InsertSlideWithUndo(new Domain.Project.Scene(), index, "NewSlide");
        NotifySlidePropertiesChanged();
        await AutoSaveCurrentProjectAsync();
    }

    /// <summary>
    /// The index after the current slide is clamped between 0 and Count before insertion.
    /// </summary>
    private async Task InsertSlideAfterAsync()
    {
        if (Project == null)
            return;

        var index = _project.CurrentSceneIndex + 1;
        if (index < 0)
            index = 0;
        if (index > _project.Scenes.Count)
            index = _project.Scenes.Count;

        InsertSlideWithUndo(new Domain.Project.Scene(), index, "NewSlide");
        NotifySlidePropertiesChanged();
        await AutoSaveCurrentProjectAsync();
    }

    private bool CanInsertSlide() => _sceneOps.CanCreateScene(Project);

    /// <summary>
    /// With includeLocked, every element is cleared in one operation. Otherwise only unlocked
    /// elements are removed, and both paths are undoable.
    /// </summary>
    private void ClearCurrentSlide(bool includeLocked)
    {
        if (Project == null || CurrentScene == null)
            return;

        if (includeLocked)
            _undoableOps.ClearElements(CurrentScene);
        else
        {
            var removable = SelectElementsForClear(CurrentScene, includeLocked: false);
            _undoableOps.RemoveElements(CurrentScene, removable);
        }

        NotifySlidePropertiesChanged();
    }

    /// <summary>
    /// Returns a list snapshot, so the removal that follows does not modify the collection being
    /// enumerated.
    /// </summary>
    internal static IReadOnlyList<SceneElementModel> SelectElementsForClear(
        Scene scene, bool includeLocked)
    {
        ArgumentNullException.ThrowIfNull(scene);
        return scene.Elements
            .Where(element => includeLocked || !element.IsLocked)
            .ToList();
    }

    /// <summary>
    /// The title is trimmed, and whitespace-only titles are rejected. An unchanged title records no
    /// undo entry.
    /// </summary>
    private void RenameSlide(string? newTitle)
    {
        if (CurrentScene != null && !string.IsNullOrWhiteSpace(newTitle))
        {
            var title = newTitle.Trim();
            if (CurrentScene.Metadata.Title == title)
                return;
            UndoRedoManager.ExecuteCommand(new SetSceneTitleCommand(
                Project,
                CurrentScene,
                title,
                LocalizationManager.Instance.Get("SlideMenuRename")));
            NotifySlidePropertiesChanged();
        }
    }

    private bool CanRenameSlide(string? newTitle)
        => CurrentScene != null && !string.IsNullOrWhiteSpace(newTitle);
    
    /// <summary>
    /// Structural changes queue the active document for a debounced save. While live output is
    /// blocking, the timer is left alone but the save stays pending for the unblock handler. The
    /// switch below then patches the mirrored element list.
    /// </summary>
    private void OnSceneElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        // Добавление, удаление и очистка меняют состав слайда —
        // откладываем автосохранение через дебаунс-таймер.
        if (e.ChangeType is
            SceneElementChangeType.Added or
            SceneElementChangeType.Removed or
            SceneElementChangeType.Cleared or
            SceneElementChangeType.RemovedBulk)
        {
            // Документ захватывается ссылкой на активный сеанс.
            Interlocked.Exchange(ref _pendingAutoSaveDocument, _activeDocument);
            if (_autoSaveDebounceTimer != null)
            {
                if (_liveOutputs?.IsPresentationActivityBlocked != true)
                {
                    _autoSaveDebounceTimer.Stop();
                    _autoSaveDebounceTimer.Start();
                }
            }
        }

        switch (e.ChangeType)
        {
            case SceneElementChangeType.Added:
                // Добавляем элементы в коллекцию, если они еще не там
                foreach (var affectedElement in e.AffectedElements)
                {
                    if (affectedElement != null)
                    {
                        // Checks for the element first, so repeated Added events never mirror an
                        // element twice.
                        if (!((IList<SceneElementModel>)_currentSceneElements).Contains(affectedElement))
                        {
                            _currentSceneElements.Add(affectedElement);
                        }
                    }
                }
                break;
            case SceneElementChangeType.Removed:
                // Удаляем элементы из коллекции
                foreach (var affectedElement in e.AffectedElements)
                {
                    if (affectedElement != null)
                    {
                        _currentSceneElements.Remove(affectedElement);
                    }
                }
                break;
            case SceneElementChangeType.Cleared:
            case SceneElementChangeType.RemovedBulk:
                // Для массовых операций пересоздаем коллекцию
                RebuildCurrentSceneElements();
                break;
            case SceneElementChangeType.PropertyChanged:
                // Ссылки на элементы не меняются; изменения свойств
                // Avalonia отслеживает через INotifyPropertyChanged элементов.
                break;
            case SceneElementChangeType.ZOrderChanged:
                // Порядок элементов в Canvas управляется ZIndex
                break;
            case SceneElementChangeType.MaskChanged:
                break;
        }
    }

    /// <summary>
    /// Refills the mirror from CurrentScene in scene order. Without a current scene, the mirror is
    /// left empty.
    /// </summary>
    private void RebuildCurrentSceneElements()
    {
        _currentSceneElements.Clear();
        var scene = CurrentScene;
        if (scene == null) return;

        foreach (var e in scene.Elements)
        {
            _currentSceneElements.Add(e);
        }
    }

    /// <summary>
    /// Besides raising notices, this moves the ElementsChanged subscription to a new current scene
    /// and rebuilds the mirror, but only when the scene instance actually changed. It then
    /// refreshes the can-execute state of the slide commands.
    /// </summary>
    private void NotifySlidePropertiesChanged()
    {
        OnPropertyChanged(nameof(CurrentScene));
        OnPropertyChanged(nameof(CurrentSceneElements));
        OnPropertyChanged(nameof(CurrentSlideNumber));
        OnPropertyChanged(nameof(TotalSlides));
        OnPropertyChanged(nameof(SlideInfo));
        OnPropertyChanged(nameof(CanManageSlides));
        NotifySlideBackgroundPropertiesChanged();

        var newScene = CurrentScene;
        if (!ReferenceEquals(newScene, _subscribedScene))
        {
            if (_subscribedScene != null)
                _subscribedScene.ElementsChanged -= OnSceneElementsChanged;
            _subscribedScene = newScene;
            if (_subscribedScene != null)
                _subscribedScene.ElementsChanged += OnSceneElementsChanged;
            RebuildCurrentSceneElements();
        }

        (DeleteSlideCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        (DeleteSelectedSlidesCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        CopySlideCommand?.RaiseCanExecuteChanged();
        PasteSlideCommand?.RaiseCanExecuteChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false and raises no notice when the value is equal by the type's default comparer.
    /// </summary>
    protected bool SetProperty<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Idempotent through the disposed flag. The order is: unhook live outputs, unwire history,
    /// drop the pending save, cancel any transfer, stop and release the timers, unhook scene and
    /// project, then dispose the save guard. With the timers null, later background-color changes
    /// take the immediate-save branch.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
            return;
        if (_liveOutputs != null)
            _liveOutputs.ActivityChanged -= OnLiveOutputActivityChanged;
        WireTextEditingCoordinator(null);
        WireHistoryCapabilities(null);
        // Отменяем отложенное автосохранение.
        Interlocked.Exchange(ref _pendingAutoSaveDocument, null);
        SlideTransferCancellation? operationCancellation;
        lock (_slideTransferSync)
        {
            operationCancellation = _slideTransferCancellation;
            _slideTransferCancellation = null;
        }
        if (operationCancellation is not null)
        {
            try
            {
                operationCancellation.Cancel();
            }
            finally
            {
                // Disposal is deferred while a cancel call is still running.
                operationCancellation.Dispose();
            }
        }

        if (_autoSaveDebounceTimer != null)
        {
            _autoSaveDebounceTimer.Stop();
            _autoSaveDebounceTimer.Tick -= OnAutoSaveDebounceTick;
            _autoSaveDebounceTimer = null;
        }

        if (_autoSavePeriodicTimer != null)
        {
            _autoSavePeriodicTimer.Stop();
            _autoSavePeriodicTimer.Tick -= OnAutoSavePeriodicTick;
            _autoSavePeriodicTimer = null;
        }

        if (_subscribedScene != null)
        {
            _subscribedScene.ElementsChanged -= OnSceneElementsChanged;
            _subscribedScene = null;
        }

        _project.SceneNavigated -= OnProjectSceneNavigated;
        _autoSaveGuard.Dispose();
    }
}
