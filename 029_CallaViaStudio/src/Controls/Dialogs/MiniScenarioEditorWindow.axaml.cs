/*
 * Code-behind for an Avalonia scenario editor window that forwards keys, text selection, history
 * scrolling and button clicks to the editor view model it takes from its DataContext. A dispatcher
 * timer autosaves a snapshot every five seconds, but only when the view model's revision differs
 * from the last one written. Adding a file runs picker, then material-flow preparation, then
 * view-model completion, and keeps a prepared result pending until a confirm or dismiss click
 * commits it through the material flow. Closing sets a flag, stops the timer and cancels the
 * autosave and file tokens so that late async results are dropped.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;
using CallaVia.Studio.ViewModels.Mini.Scenarios;
using System.Threading;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class MiniScenarioEditorWindow : Window
{
    internal Task? ActiveFileOperation => _activeFileOperation;
    /// <summary>
    /// Idle ticks do nothing because a write happens only when the revision has moved.
    /// </summary>
    private static readonly TimeSpan AutosaveInterval = TimeSpan.FromSeconds(5);
    private readonly MiniScenarioMaterialFlow? _materialFlow;
    /// <summary>
    /// Never null after construction: a missing picker falls back to PickStorageFileAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<MiniScenarioFileDescriptor?>> _pickFileAsync;
    /// <summary>
    /// When null, OnOpened never starts the autosave timer.
    /// </summary>
    private readonly Func<ScenarioDocument, CancellationToken, Task>? _autosaveAsync;
    private readonly DispatcherTimer _autosaveTimer = new() { Interval = AutosaveInterval };
    /// <summary>
    /// One source for the window's whole life: it is cancelled on closing and never replaced.
    /// </summary>
    private readonly CancellationTokenSource _autosaveCancellation = new();
    private MiniScenarioEditorViewModel? _viewModel;
    private INotifyCollectionChanged? _history;
    private ScrollViewer? _historyScrollViewer;
    /// <summary>
    /// Token of the single in-flight file operation; AddFileAsync compares references against it to
    /// detect that a newer operation has superseded it.
    /// </summary>
    private CancellationTokenSource? _fileOperationCancellation;
    /// <summary>
    /// Prepared file awaiting confirm or dismiss; cleared only once the view model reports no
    /// pending material.
    /// </summary>
    private MiniScenarioFilePreparationResult? _pendingFilePreparation;
    private Task? _activeFileOperation;
    /// <summary>
    /// Set by the scroll handler when the view is within 24 pixels of the bottom; decides whether
    /// new history entries auto-scroll.
    /// </summary>
    private bool _stickHistoryToBottom;
    private bool _isClosing;
    /// <summary>
    /// Stops a slow write that spans several ticks from overlapping with the next one.
    /// </summary>
    private bool _autosaveInProgress;
    /// <summary>
    /// Seeded from the view model's base revision, so an unedited document is never autosaved.
    /// </summary>
    private long _lastAutosavedRevision;

    /// <summary>Initializes the design-time editor window.</summary>
    public MiniScenarioEditorWindow()
        : this(null, null, null)
    {
    }

    /// <summary>
    /// Wires all handlers before any DataContext is set; the internal constructors assign
    /// DataContext afterwards so OnDataContextChanged runs with the window fully hooked up.
    /// </summary>
    private MiniScenarioEditorWindow(
        MiniScenarioMaterialFlow? materialFlow,
        Func<CancellationToken, Task<MiniScenarioFileDescriptor?>>? pickFileAsync,
        Func<ScenarioDocument, CancellationToken, Task>? autosaveAsync)
    {
        _materialFlow = materialFlow;
        _pickFileAsync = pickFileAsync ?? PickStorageFileAsync;
        _autosaveAsync = autosaveAsync;
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Opened += OnOpened;
        Closing += OnClosing;
        // Tunnel routing lets the window see Escape and Return before the focused text box handles
        // them.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        _autosaveTimer.Tick += OnAutosaveTimerTick;
        ScenarioTextBox.PropertyChanged += OnScenarioTextBoxPropertyChanged;
    }

    /// <summary>
    /// Does not cancel the close; it shuts down background work and removes the scroll handler
    /// attached in OnOpened.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // From here on no autosave, file preparation or material commit starts or completes.
        _isClosing = true;
        _autosaveTimer.Stop();
        // The exception filter in OnAutosaveTimerTick swallows the cancellation this causes in a
        // running write.
        _autosaveCancellation.Cancel();
        CancelFileOperation();
        if (_historyScrollViewer is not null)
        {
            _historyScrollViewer.ScrollChanged -= OnHistoryScrollChanged;
        }
    }

    /// <param name="viewModel">Scenario editor ViewModel.</param>
    /// <param name="materialFlow">Desktop material import flow.</param>
    /// <param name="pickFileAsync">Optional picker seam for tests.</param>
    /// <param name="autosaveAsync">Optional silent recovery autosave writer.</param>
    internal MiniScenarioEditorWindow(
        MiniScenarioEditorViewModel viewModel,
        MiniScenarioMaterialFlow? materialFlow,
        Func<CancellationToken, Task<MiniScenarioFileDescriptor?>>? pickFileAsync = null,
        Func<ScenarioDocument, CancellationToken, Task>? autosaveAsync = null)
        : this(materialFlow, pickFileAsync, autosaveAsync)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
    }

    /// <param name="viewModel">Scenario editor ViewModel.</param>
    internal MiniScenarioEditorWindow(MiniScenarioEditorViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Reassigning the same instance is a no-op, so it is not disposed and re-subscribed.
        if (ReferenceEquals(_viewModel, DataContext))
        {
            return;
        }

        // The previous view model is disposed before being unhooked; a null or foreign DataContext
        // leaves the window detached.
        _viewModel?.Dispose();
        DetachViewModel();
        _viewModel = DataContext as MiniScenarioEditorViewModel;
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.RequestSubmit += OnRequestSubmit;
        _viewModel.RequestClose += OnRequestClose;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _history = _viewModel.History;
        _history.CollectionChanged += OnHistoryCollectionChanged;
        // Pushes the current text box selection into the new view model at once instead of waiting
        // for the next selection change.
        SynchronizeSelection();
        _lastAutosavedRevision = _viewModel.BaseRevision;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        _historyScrollViewer = MessageArea.GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault();
        if (_historyScrollViewer is not null)
        {
            _historyScrollViewer.ScrollChanged += OnHistoryScrollChanged;
        }

        if (_autosaveAsync is not null)
        {
            _autosaveTimer.Start();
        }
    }

    /// <summary>
    /// Example: revision 7 against last saved 5 writes and records 7; an edit during the await
    /// raises the revision to 8, so the next tick writes again.
    /// </summary>
    private async void OnAutosaveTimerTick(object? sender, EventArgs eventArgs)
    {
        var viewModel = _viewModel;
        if (_isClosing || _autosaveInProgress || _autosaveAsync is null || viewModel is null
            || viewModel.Revision == _lastAutosavedRevision)
        {
            return;
        }

        _autosaveInProgress = true;
        // Captured before the snapshot and await so edits made meanwhile are not marked as saved.
        long revision = viewModel.Revision;
        try
        {
            var document = viewModel.CreateAutosaveDocument();
            await _autosaveAsync(document, _autosaveCancellation.Token);
            // Recorded only on success; a failed write is retried on a later tick.
            _lastAutosavedRevision = revision;
        }
        catch (OperationCanceledException) when (_autosaveCancellation.IsCancellationRequested)
        {
        }
        catch (ArgumentException)
        {
        }
        catch (Exception exception)
        {
            // Cancellation on close and ArgumentException are dropped silently; other failures log
            // only the exception type name.
            DiagnosticsLogger.Warn("MiniScenarioEditor", $"Autosave failed with {exception.GetType().Name}.");
        }
        finally
        {
            // Cleared in every outcome so one failure never blocks later ticks.
            _autosaveInProgress = false;
        }
    }

    /// <summary>
    /// Close with a value hands the submission back as the dialog result.
    /// </summary>
    private void OnRequestSubmit(MiniScenarioEditorSubmission submission) => Close(submission);

    private void OnRequestClose() => Close();

    private void OnScenarioTextBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != TextBox.SelectionStartProperty && e.Property != TextBox.SelectionEndProperty)
        {
            return;
        }

        SynchronizeSelection();
    }

    /// <summary>
    /// Escape cancels generation while busy and closes otherwise; Return in the composer sends,
    /// while Shift+Return passes through to the text box.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _viewModel is not null)
        {
            if (_viewModel.IsBusy)
            {
                _viewModel.CancelGeneration();
            }
            else
            {
                _viewModel.Close();
            }

            e.Handled = true;
            return;
        }

        if (e.Key != Key.Return || !ComposerBox.IsKeyboardFocusWithin
            || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            return;
        }

        // Handled even when sending is not allowed, so a plain Return never reaches the composer.
        e.Handled = true;
        if (_viewModel?.SendCommand.CanExecute(null) is true)
        {
            _viewModel.SendCommand.Execute(null);
        }
    }

    private async Task AddFileAsync()
    {
        var viewModel = _viewModel;
        var materialFlow = _materialFlow;
        if (_isClosing || viewModel is null || materialFlow is null || !viewModel.CanAddFile)
        {
            return;
        }

        // If the view model does not enter its file-busy state, the operation is refused.
        viewModel.BeginFileOperation();
        if (!viewModel.IsFileBusy)
        {
            return;
        }

        // Any earlier operation's token is cancelled before the new one is registered.
        CancelFileOperation();
        var cancellation = new CancellationTokenSource();
        _fileOperationCancellation = cancellation;
        try
        {
            var file = await _pickFileAsync(cancellation.Token);
            // Returns without completing the view model's file state when closing or cancelled.
            if (_isClosing || cancellation.IsCancellationRequested)
            {
                return;
            }

            if (file is null)
            {
                // A dismissed picker is reported as a cancelled preparation.
                viewModel.CompleteFilePreparation(MiniScenarioFilePreparationResult.Cancelled());
                return;
            }

            var result = await materialFlow.PrepareAsync(file, cancellation.Token);
            // The reference check drops a stale result whose token a newer operation has replaced.
            if (_isClosing || cancellation.IsCancellationRequested || !ReferenceEquals(_fileOperationCancellation, cancellation))
            {
                return;
            }

            viewModel.CompleteFilePreparation(result);
            // Only Prepared results wait for confirmation; the others were already reported to the
            // view model.
            if (result.Status != MiniScenarioFilePreparationStatus.Prepared)
            {
                return;
            }

            _pendingFilePreparation = result;
        }
        finally
        {
            // The field is cleared only if it still holds this operation's source, so a newer
            // token is kept; this source is disposed either way.
            if (ReferenceEquals(_fileOperationCancellation, cancellation))
            {
                _fileOperationCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Commits with txtReplacementConfirmed set, which the material flow receives along with
    /// whether the draft is non-empty.
    /// </summary>
    private void OnConfirmTxtImportClick(object? sender, RoutedEventArgs e) => CommitPendingFile(txtReplacementConfirmed: true);

    private void OnConfirmAttachmentClick(object? sender, RoutedEventArgs e) => CommitPendingFile(txtReplacementConfirmed: false);

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel?.SaveCommand.CanExecute(null) != true)
        {
            return;
        }

        _viewModel.SaveCommand.Execute(null);
        // After saving, focus moves to the first field showing a validation error.
        FocusValidationTarget();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MiniScenarioEditorViewModel.HasError))
        {
            // Focus is deferred at Background priority rather than moved inside the property
            // change notification.
            Dispatcher.UIThread.Post(FocusValidationTarget, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Dismissal commits a Cancelled preparation in place of the pending one and lets the material
    /// flow decide the resulting material state.
    /// </summary>
    private void OnDismissMaterialClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = _viewModel;
        var materialFlow = _materialFlow;
        if (viewModel is null || materialFlow is null || _pendingFilePreparation is null)
        {
            return;
        }

        // Ignored while generation or a file operation is running.
        if (viewModel.IsBusy || viewModel.IsFileBusy)
        {
            return;
        }

        var result = materialFlow.Commit(
            GetAcceptedMaterials(viewModel),
            MiniScenarioFilePreparationResult.Cancelled(),
            HasNonEmptyDraft(viewModel),
            txtReplacementConfirmed: false);
        viewModel.ApplyMaterialCommit(result);
        if (!viewModel.HasPendingMaterial)
        {
            _pendingFilePreparation = null;
        }
    }

    /// <summary>
    /// Same busy guards as dismissal; the pending preparation is cleared only when the view model
    /// has no pending material left.
    /// </summary>
    private void CommitPendingFile(bool txtReplacementConfirmed)
    {
        var viewModel = _viewModel;
        var materialFlow = _materialFlow;
        var preparation = _pendingFilePreparation;
        if (viewModel is null || materialFlow is null || preparation is null)
        {
            return;
        }

        if (viewModel.IsBusy || viewModel.IsFileBusy)
        {
            return;
        }

        var result = materialFlow.Commit(
            GetAcceptedMaterials(viewModel),
            preparation,
            HasNonEmptyDraft(viewModel),
            txtReplacementConfirmed);
        viewModel.ApplyMaterialCommit(result);
        if (!viewModel.HasPendingMaterial)
        {
            _pendingFilePreparation = null;
        }
    }

    private void CompleteFileFailure(MiniScenarioMaterialErrorCode errorCode)
    {
        // Reports the rejection only while a file operation is still busy, so it cannot overwrite
        // a completed one.
        if (_viewModel?.IsFileBusy == true)
        {
            _viewModel.CompleteFilePreparation(
                MiniScenarioFilePreparationResult.Rejected(errorCode));
        }
    }

    private void OnHistoryCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Skipped when the user has scrolled away from the bottom or the history is empty.
        if (!_stickHistoryToBottom || _viewModel?.History.Count is not > 0)
        {
            return;
        }

        Dispatcher.UIThread.Post(ScrollHistoryToEnd, DispatcherPriority.Background);
    }

    private void OnHistoryScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_historyScrollViewer is null)
        {
            return;
        }

        // Distance left below the viewport, e.g. extent 1000, offset 560, viewport 420 gives 20,
        // which is within 24 and keeps auto-scroll on.
        double remainingTop = _historyScrollViewer.Extent.Height -
            (_historyScrollViewer.Offset.Y + _historyScrollViewer.Viewport.Height);
        _stickHistoryToBottom = remainingTop <= 24;
    }

    private void SynchronizeSelection()
    {
        if (_viewModel is null)
        {
            return;
        }

        // Normalises a backward selection: start 10, end 4 becomes start 4, length 6.
        int start = Math.Min(ScenarioTextBox.SelectionStart, ScenarioTextBox.SelectionEnd);
        int end = Math.Max(ScenarioTextBox.SelectionStart, ScenarioTextBox.SelectionEnd);
        _viewModel.SelectionStart = start;
        _viewModel.SelectionLength = end - start;
    }

    private void ScrollHistoryToEnd()
    {
        if (_viewModel?.History.Count is > 0)
        {
            MessageArea.ScrollIntoView(_viewModel.History[^1]);
        }
    }

    /// <summary>
    /// Priority: selection error, then draft error, then retryable, then non-retryable assistant
    /// error; only the first match gets focus.
    /// </summary>
    private void FocusValidationTarget()
    {
        if (_viewModel?.HasSelectionValidationError is true)
        {
            ScenarioTextBox.Focus();
            return;
        }

        if (_viewModel?.HasDraftValidationError is true)
        {
            ScenarioTitleBox.Focus();
            return;
        }

        if (_viewModel?.HasRetryableAssistantError is true)
        {
            RetryButton.Focus();
            return;
        }

        if (_viewModel?.HasNonRetryableAssistantError is true)
        {
            ComposerBox.Focus();
        }
    }

    private void CancelFileOperation()
    {
        var cancellation = _fileOperationCancellation;
        // The field is cleared before Cancel so AddFileAsync's reference checks treat the old
        // operation as superseded; the source is disposed by its owning AddFileAsync.
        _fileOperationCancellation = null;
        try
        {
            cancellation?.Cancel();
        }
        catch (AggregateException exception)
        {
            // Cancel throws an AggregateException when registered callbacks fail; it is logged
            // with the failure count.
            DiagnosticsLogger.Warn(
                "MiniScenarioEditor",
                $"File cancellation callbacks failed ({exception.InnerExceptions.Count}).");
        }
    }

    private void DetachViewModel()
    {
        if (_history is not null)
        {
            _history.CollectionChanged -= OnHistoryCollectionChanged;
            _history = null;
        }

        if (_viewModel is not null)
        {
            _viewModel.RequestSubmit -= OnRequestSubmit;
            _viewModel.RequestClose -= OnRequestClose;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel = null;
        }
    }

    /// <summary>
    /// Opens a single-file picker filtered by the preparation patterns, returns null when nothing
    /// is chosen, and defers opening the file until the descriptor's opener is called.
    /// </summary>
    private async Task<MiniScenarioFileDescriptor?> PickStorageFileAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var provider = StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = GetResourceString("MiniScenario_AddFile"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(GetResourceString("MiniScenario_AddFile"))
            {
                Patterns = DocumentMiniScenarioFilePreparation.GetFilePickerPatterns(),
            }],
        };
        var files = await provider.OpenFilePickerAsync(options);
        // Checked again after the picker returns because the token is not passed to the picker.
        cancellationToken.ThrowIfCancellationRequested();
        if (files.Count == 0)
        {
            return null;
        }

        var file = files[0];
        return new MiniScenarioFileDescriptor(
            Path.GetExtension(file.Name),
            file.Name,
            token => OpenStorageFileAsync(file, token));
    }

    /// <summary>
    /// Missing or non-string resources yield an empty string.
    /// </summary>
    private string GetResourceString(string key)
        => TryGetResource(key, null, out object? value) && value is string text ? text : string.Empty;

    private static async ValueTask<Stream> OpenStorageFileAsync(IStorageFile file, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // OpenReadAsync takes no token, so the stream is disposed before throwing if cancellation
        // arrived while it opened.
        var stream = await file.OpenReadAsync();
        if (cancellationToken.IsCancellationRequested)
        {
            await stream.DisposeAsync();
            cancellationToken.ThrowIfCancellationRequested();
        }

        return stream;
    }

    private static IReadOnlyList<MiniScenarioAttachmentMaterialCandidate> GetAcceptedMaterials(
        MiniScenarioEditorViewModel viewModel)
        => viewModel.Materials.Select(material => material.Candidate).ToArray();

    private static bool HasNonEmptyDraft(MiniScenarioEditorViewModel viewModel)
        => !string.IsNullOrWhiteSpace(viewModel.Title)
            || !string.IsNullOrWhiteSpace(viewModel.Text);
}
