/*
 * Connects an optional handwriting-to-math recognizer to the active document. It stores the
 * enabled, GPU and model-directory settings, loads the recognizer off the UI thread, and rebuilds
 * a MathInkSceneSession whenever the document, the scene, the loaded model or the enabled state
 * changes. Each load is wrapped in a ModelOwner. Replaced owners are disposed in the background,
 * their cleanup tasks are kept in _retiredModels, and every new load waits for them before it
 * builds its recognizer. Most public members check that they run on the Avalonia UI thread, and
 * disposal moves itself onto that thread.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;
using CallaVia.Studio.MathInk.Onnx;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.MathInk;

public sealed class MathInkController : IActiveDocumentConsumer, INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Owns one recognizer construction. Construction waits for its prerequisites, then checks
    /// _closed under the gate, so an owner disposed before that point throws
    /// OperationCanceledException instead of building a recognizer. DisposeAsync marks the owner
    /// closed and creates the cleanup task only once through ??=, so repeated disposal returns the
    /// same task. Cleanup waits for construction, disposes any recognizer that was built, and
    /// returns quietly if construction failed.
    /// </summary>
    private sealed class ModelOwner : IAsyncDisposable
    {
        private readonly Lock _gate = new();
        private bool _closed;
        private Task? _cleanup;

        public ModelOwner(Task prerequisites, string directory, MathInkExecutionMode mode)
        {
            Construction = Task.Run(async () =>
            {
                await prerequisites.ConfigureAwait(false);
                using (_gate.EnterScope())
                    if (_closed)
                        throw new OperationCanceledException();
                return new Pix2TextMathInkRecognizer(directory, mode, diagnostics: null);
            });
        }
        public Task<Pix2TextMathInkRecognizer> Construction { get; }
        public bool IsClosed { get { using (_gate.EnterScope()) return _closed; } }
        /// <summary>
        /// Returns null until construction succeeds, and again once the owner is closed, so closed
        /// owners do not expose a recognizer that cleanup is about to dispose.
        /// </summary>
        public Pix2TextMathInkRecognizer? Recognizer => Construction.IsCompletedSuccessfully && !IsClosed ? Construction.Result : null;
        public ValueTask DisposeAsync()
        {
            using (_gate.EnterScope())
            {
                _closed = true;
                return new ValueTask(_cleanup ??= Task.Run(async () =>
                {
                    Pix2TextMathInkRecognizer recognizer;
                    try { recognizer = await Construction.ConfigureAwait(false); }
                    catch (Exception)
                    {
                        return;
                    }
                    recognizer.Dispose();
                }));
            }
        }
    }

    private ModelOwner? _loading;
    private ModelOwner? _model;
    /// <summary>
    /// Holds the cleanup tasks of disposed owners; a new ModelOwner receives Task.WhenAll of them,
    /// so an old recognizer finishes disposing before a new one is constructed.
    /// </summary>
    private readonly List<Task> _retiredModels = new();
    private MathInkSceneSession? _session;
    private PresentationDocumentSession? _document;
    private bool _disposed;
    private bool _isLoading;
    private Task? _disposal;
    private string _statusKey = "MathInk_SelectModelHint";
    private string? _diagnostic;
    public MathInkController(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsSupported => OperatingSystem.IsWindows() && System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X64;
    public bool IsLoading => _isLoading;
    public bool CanConfigure => IsSupported && !_isLoading;
    public string? ModelDirectory => _settings.MathInkModelDirectory;
    public string? ExecutionProvider => _model?.Recognizer?.ProviderDescription;
    public string? GpuDevice => _model?.Recognizer?.GpuDevice;
    /// <summary>
    /// For example, the key MathInk_ModelError with diagnostic "bad file" produces the localized
    /// text followed by ": bad file".
    /// </summary>
    public string Status => LocalizationManager.Instance.Get(_statusKey) + (string.IsNullOrWhiteSpace(_diagnostic) ? string.Empty : ": " + _diagnostic);
    public bool IsEnabled
    {
        get => _settings.MathInkEnabled;
        set
        {
            Avalonia.Threading.Dispatcher.UIThread.VerifyAccess(); ObjectDisposedException.ThrowIf(_disposed, this);
            if (_settings.MathInkEnabled == value) return;
            _settings.MathInkEnabled = value; _settings.Save(); Notify();
            // Disabling cancels an unfinished load but keeps a loaded model, so re-enabling later
            // only needs to rebuild the session.
            if (!value)
            {
                RetireLoading();
                RebuildSession(); Report("MathInk_Disabled");
            }
            else if (_model?.Recognizer != null) { RebuildSession(); Report("MathInk_Ready", _model.Recognizer.GpuDevice); }
            else if (ModelDirectory is { Length: > 0 } d) _ = LoadModelAsync(d);
            else Report("MathInk_SelectModelHint");
        }
    }
    public bool UseGpu
    {
        get => _settings.MathInkUseGpu;
        set
        {
            Avalonia.Threading.Dispatcher.UIThread.VerifyAccess(); ObjectDisposedException.ThrowIf(_disposed, this);
            if (_settings.MathInkUseGpu == value) return;
            _settings.MathInkUseGpu = value; _settings.Save(); Notify();
            // Changing the execution mode reloads only when a model is already loaded, and passes
            // the current enabled state so that the reload does not switch the feature on.
            if (_model != null && ModelDirectory is { Length: > 0 } directory) _ = LoadModelAsync(directory, IsEnabled);
        }
    }
    public async Task LoadModelAsync(string directory, bool enableOnSuccess = true)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess(); ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsSupported) { Report("MathInk_Unavailable"); return; }
        // Retiring the unfinished load makes its later completion fail the ReferenceEquals check
        // after the await, so its result is discarded.
        RetireLoading();
        _isLoading = true; Notify(nameof(IsLoading)); Notify(nameof(CanConfigure)); Report("MathInk_Loading");
        // The session is disposed before the old model is retired so that it stops referring to a
        // recognizer that is being disposed.
        _session?.Dispose(); _session = null;
        if (_model != null) { _retiredModels.Add(_model.DisposeAsync().AsTask()); }
        _model = null;
        _retiredModels.RemoveAll(task => task.IsCompletedSuccessfully);
        // _model is null at this point, so the rebuilt session has no recognizer while loading
        // runs.
        RebuildSession();
        ModelOwner? operation = null;
        try
        {
            string modelPath = Path.GetFullPath(directory);
            var mode = UseGpu ? MathInkExecutionMode.Gpu : MathInkExecutionMode.Cpu;
            operation = new ModelOwner(Task.WhenAll(_retiredModels), modelPath, mode);
            _loading = operation;
            await operation.Construction;
            // While the await was pending, the controller may have been disposed, or a newer load
            // or a disable may have replaced _loading. In those cases the result is dropped, and
            // the finally block disposes it.
            if (_disposed || !ReferenceEquals(_loading, operation) || operation.IsClosed)
                return;
            _model = operation;
            _settings.MathInkModelDirectory = modelPath; _settings.MathInkEnabled = enableOnSuccess; _settings.Save();
            Notify(nameof(ModelDirectory)); Notify(nameof(IsEnabled)); Notify(nameof(ExecutionProvider)); Notify(nameof(GpuDevice));
            RebuildSession(); Report("MathInk_Ready", _model.Recognizer?.GpuDevice);
        }
        catch (OperationCanceledException) when (operation?.IsClosed == true) { return; }
        catch (Exception error) { if (!_disposed && (operation == null || ReferenceEquals(_loading, operation))) Report("MathInk_ModelError", error.Message); }
        finally
        {
            // Any owner that did not become _model, whether it failed, was superseded or was
            // cancelled, is handed to cleanup.
            if (operation != null && !ReferenceEquals(_model, operation))
                _retiredModels.Add(operation.DisposeAsync().AsTask());
            // Only the current load clears the loading flags; a superseded load leaves the state
            // of the newer load untouched.
            if (operation == null || ReferenceEquals(_loading, operation))
            {
                _loading = null; _isLoading = false;
                if (!_disposed) { Notify(nameof(IsLoading)); Notify(nameof(CanConfigure)); }
            }
        }
    }
    /// <summary>
    /// Disposes the unfinished load, if there is one, and clears the loading state; notifications
    /// are skipped once the controller is disposed.
    /// </summary>
    private void RetireLoading()
    {
        if (_loading != null) _retiredModels.Add(_loading.DisposeAsync().AsTask());
        _loading = null; _isLoading = false;
        if (!_disposed) { Notify(nameof(IsLoading)); Notify(nameof(CanConfigure)); }
    }
    public void AttachDocument(PresentationDocumentSession document)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess(); ObjectDisposedException.ThrowIf(_disposed, this); ArgumentNullException.ThrowIfNull(document);
        if (ReferenceEquals(_document, document)) return;
        if (_document != null) DetachDocument(_document);
        _document = document; document.Project.SceneNavigated += OnSceneNavigated; RebuildSession();
        // Attaching a document starts a load automatically when the feature is enabled, a
        // directory is saved, and no model is loaded or loading.
        if (IsEnabled && _model == null && !_isLoading && ModelDirectory is { Length: > 0 } d) _ = LoadModelAsync(d);
    }
    public void DetachDocument(PresentationDocumentSession document)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (!ReferenceEquals(_document, document)) return;
        document.Project.SceneNavigated -= OnSceneNavigated; _session?.Dispose(); _session = null; _document = null;
    }
    /// <summary>
    /// Strokes are forwarded only for the current scene of a document that is not closing; strokes
    /// from any other scene are ignored.
    /// </summary>
    public void PrepareStrokeCommit(Scene scene, Domain.Elements.SceneElement stroke)
    { if (!_disposed && ReferenceEquals(scene, _document?.Project.CurrentScene) && _document?.IsClosing == false) _session?.PrepareStrokeCommit(stroke); }
    public void OnStrokeCommitted(Scene scene, Domain.Elements.SceneElement stroke)
    { if (!_disposed && ReferenceEquals(scene, _document?.Project.CurrentScene) && _document?.IsClosing == false) _session?.OnStrokeCommitted(stroke); }
    public Task RecalculateAsync()
    { Avalonia.Threading.Dispatcher.UIThread.VerifyAccess(); return _session?.RecalculateAsync() ?? Task.CompletedTask; }
    private void OnSceneNavigated(object? sender, EventArgs args) => RebuildSession();
    private void RebuildSession()
    {
        _session?.Dispose(); _session = null;
        // The session receives the recognizer only while the feature is enabled; otherwise it is
        // built with a null recognizer.
        if (_document is { IsClosing: false } document && document.Project.CurrentScene is { } scene)
            _session = new MathInkSceneSession(scene, document.UndoServices, IsEnabled ? _model?.Recognizer : null, ReportFromSession);
    }
    /// <summary>
    /// Session reports are dropped while a load runs or the feature is disabled, so they cannot
    /// replace the loading or disabled status.
    /// </summary>
    private void ReportFromSession(string key, string? diagnostic)
    { if (!_disposed && !_isLoading && IsEnabled) Report(key, diagnostic); }
    private void Report(string key, string? diagnostic = null)
    { if (_disposed) return; _statusKey = key; _diagnostic = diagnostic; Notify(nameof(Status)); }
    private void OnCultureChanged() => Notify(nameof(Status));
    private void Notify([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    internal void ReportConfigurationError(Exception error) => Report("MathInk_ModelError", error.Message);

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            await BeginDisposal().ConfigureAwait(false);
        else
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(BeginDisposal).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs once: later calls return the same _disposal task. _disposed is set first so that
    /// RetireLoading and the detach raise no notifications. The returned task completes when every
    /// retired model has finished disposing.
    /// </summary>
    private Task BeginDisposal()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (_disposal != null)
            return _disposal;

        _disposed = true;
        RetireLoading();
        if (_document != null) DetachDocument(_document);
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        if (_model != null) _retiredModels.Add(_model.DisposeAsync().AsTask());
        _model = null;
        _disposal = Task.WhenAll(_retiredModels);
        return _disposal;
    }
}
