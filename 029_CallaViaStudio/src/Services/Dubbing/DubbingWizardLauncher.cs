using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Dubbing;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Пункт меню «Оркестровка AI → Дубляж видео…»:
/// открывает <see cref="DubbingWizardView"/> как workspace-dialog и регистрирует результат
/// в папке записей через <see cref="RecordedTakesViewModel.RegisterTake"/> — готовый дубляж
/// появляется в «Записях» без рестарта, как и запись с экрана.
/// Вызов только с UI-потока; без главного окна-владельца — <see cref="InvalidOperationException"/>.
/// </summary>
public sealed class DubbingWizardLauncher {
    private readonly IDubbingService _dubbing;
    private readonly ISubtitleModelStore _modelStore;
    private readonly RecordedTakesViewModel _recordedTakes;

    /// <summary>Wizard владеет оверлеем: открытие второго закрывает первый.</summary>
    private DubbingWizardView? _open;

    /// <summary>Владелец фиксируется при открытии и освобождается при закрытии wizard.</summary>
    private MainWindow? _owner;

    public DubbingWizardLauncher(
        IDubbingService dubbing,
        ISubtitleModelStore modelStore,
        RecordedTakesViewModel recordedTakes) {
        _dubbing        = dubbing        ?? throw new ArgumentNullException(nameof(dubbing));
        _modelStore     = modelStore     ?? throw new ArgumentNullException(nameof(modelStore));
        _recordedTakes  = recordedTakes  ?? throw new ArgumentNullException(nameof(recordedTakes));
    }

    /// <summary>Пункт меню «Дубляж выбранной записи…»: файл подставлен сразу.</summary>
    public void OpenForRecording(Window owner, string recordingPath)
        => Open(owner, recordingPath);

    /// <summary>Открывает wizard без предвыбранного файла.</summary>
    public void Open(Window owner) => Open(owner, null);

    private void Open(Window owner, string? recordingPath) {
        if(owner is not MainWindow host) {
            throw new InvalidOperationException("The wizard requires the main workspace owner.");
        }
        // Only one wizard is open at a time: the previous one is closed through the owner it was
        // shown in, which may differ from the current one.
        var previous = _open;
        if(previous is not null) {
            _owner?.CloseWorkspaceDialog(previous);
        }
        var view = CreateView(recordingPath);
        // The owner is set after CreateView has replaced _open, so _open and _owner always
        // describe the same dialog.
        _owner = host;
        try {
            host.ShowWorkspaceDialog(view, () => ReleaseView(view));
        } catch {
            // If showing fails, unsubscribe and clear _open here, otherwise the launcher would
            // keep pointing at a view that was never shown.
            ReleaseView(view);
            throw;
        }
    }

    /// <summary>Создаёт view и VM wizard и подписывается на их события.</summary>
    internal DubbingWizardView CreateView(string? recordingPath) {
        var vm   = new DubbingWizardViewModel(
            _dubbing, _modelStore, recordingPath, Dispatch);
        var view = new DubbingWizardView
        {
            DataContext = vm,
        };
        vm.Completed       += OnDubbingCompleted;
        view.CloseRequested += OnCloseRequested;
        // Replaces the reference right away; ReleaseView of the old view no longer clears _open
        // because of its ReferenceEquals check.
        _open              = view;
        return view;
    }

    internal void ReleaseView(DubbingWizardView view) {
        view.CloseRequested -= OnCloseRequested;
        if(view.DataContext is DubbingWizardViewModel vm) {
            vm.Completed -= OnDubbingCompleted;
        }

        try {
            view.Close();
        } finally {
            // A late close of an old view must not reset the state of a wizard opened after it.
            if(ReferenceEquals(_open, view)) {
                _open = null;
                _owner = null;
            }
        }
    }

    private void OnDubbingCompleted(object? sender, DubbingResult result) {
        if(sender is not DubbingWizardViewModel vm) {
            return;
        }
        // The path is read before dispatching, while the VM still belongs to this completion.
        var sourcePath = vm.VideoPath;
        // Регистрация — отдельным шагом на UI-потоке и только пока открыт wizard этой VM.
        Dispatch(() => {
            // The result is dropped if the wizard was closed or replaced before the posted action
            // ran.
            if(!ReferenceEquals(_open?.DataContext, vm)) {
                return;
            }
            try {
                // Paths are compared in full form and case-insensitively, so relative or
                // differently cased paths still find the source recording.
                var fullSourcePath = Path.GetFullPath(sourcePath);
                var origin = _recordedTakes.Takes.FirstOrDefault(take =>
                    string.Equals(Path.GetFullPath(take.FilePath),
                        fullSourcePath, StringComparison.OrdinalIgnoreCase));
                // Without a matching source recording, the take is registered with zero duration.
                _recordedTakes.RegisterTake(result.OutputPath, origin?.Duration ?? TimeSpan.Zero);
            } catch (Exception ex) {
                // A registration error is shown in the wizard instead of crashing the dispatcher
                // loop.
                vm.ReportError(ex);
            }
        });
    }

    private void OnCloseRequested(object? sender, EventArgs e) {
        // Events from views that are no longer current are ignored so they cannot close the newer
        // wizard.
        if(sender is DubbingWizardView view && ReferenceEquals(_open, view)) {
            _owner?.CloseWorkspaceDialog(view);
        }
    }

    private static void Dispatch(Action action) {
        // Already on the UI thread: run synchronously so the order of actions is kept.
        if(Dispatcher.UIThread.CheckAccess()) {
            action();
            return;
        }
        Dispatcher.UIThread.Post(action, default(DispatcherPriority));
    }
}
