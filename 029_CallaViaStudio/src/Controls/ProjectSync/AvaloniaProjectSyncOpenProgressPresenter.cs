/*
 * Shows a progress dialog for opening a synced project, owned by a window fetched from the factory
 * at call time. It returns a session that updates the status text and completes the dialog. Show
 * must run on the UI thread. Disposing the session takes effect only once and runs on the UI
 * thread, blocking when called from elsewhere.
 */
using Avalonia.Threading;
using CallaVia.Studio.Dialogs;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels.ProjectSync;
using Window = Avalonia.Controls.Window;

namespace CallaVia.Studio.Controls.ProjectSync;

internal sealed class AvaloniaProjectSyncOpenProgressPresenter : IProjectSyncOpenProgressPresenter
{
    private readonly Func<Window?> _ownerFactory;

    public AvaloniaProjectSyncOpenProgressPresenter(Func<Window?> ownerFactory)
    {
        _ownerFactory = ownerFactory;
    }

    public IProjectSyncOpenProgressSession Show(string status, Action cancel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(status);
        ArgumentNullException.ThrowIfNull(cancel);
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("Cloud open progress must be shown on the UI thread.");
        // A null owner makes Show throw instead of opening a dialog with no owner.
        Window owner = _ownerFactory() ?? throw new InvalidOperationException("Cloud open window is unavailable.");
        ProgressDialog dialog = new();
        dialog.SetTitle(LocalizationManager.Instance.Get("ProjectSync_Open_Dialog_Title"));
        dialog.SetStatus(status);
        // The delegate is kept so Close can unsubscribe this same instance.
        EventHandler onCancel = (_, _) => cancel();
        dialog.CancellationRequested += onCancel;
        dialog.Show(owner);
        return new Session(dialog, onCancel);
    }

    private sealed class Session : IProjectSyncOpenProgressSession
    {
        private readonly ProgressDialog _dialog;
        private readonly EventHandler _onCancel;
        /// <summary>
        /// 0 while open and 1 after Dispose; an int so Interlocked can set it.
        /// </summary>
        private int _disposed;

        public Session(ProgressDialog dialog, EventHandler onCancel)
        {
            _dialog = dialog;
            _onCancel = onCancel;
        }

        public void SetStatus(string status)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(status);
            if (Volatile.Read(ref _disposed) == 0)
                _dialog.SetStatus(status);
        }

        public void Dispose()
        {
            // Only the first Dispose call gets past here; later or concurrent calls return at
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            if (Dispatcher.UIThread.CheckAccess())
                Close();
            else
                Dispatcher.UIThread.InvokeAsync(Close, DispatcherPriority.Send).GetAwaiter().GetResult();
        }

        private void Close()
        {
            _dialog.CancellationRequested -= _onCancel;
            _dialog.Complete();
        }
    }
}
