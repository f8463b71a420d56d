/*
 * Queues or posts notices to a WindowNotificationManager created by Attach, logging each one
 * first. Before Attach, notices wait in a bounded queue. Attach installs the manager and drains
 * the queue under one lock, so a notice raised meanwhile is either queued before the drain or
 * posted to the new manager.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.Notifications;

/// <summary>
/// Shows notices through Avalonia's window notification manager on the UI thread. Every notice is
/// also logged; notices raised before a window is attached wait for it.
/// </summary>
public sealed class NotificationService : INotificationService
{
    /// <summary>
    /// When full, the oldest pending notice is dropped: a 33rd notice before Attach discards the
    /// first.
    /// </summary>
    private const int MaximumPending = 32;
    private static readonly TimeSpan InfoExpiration = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ProblemExpiration = TimeSpan.FromSeconds(10);
    private readonly Lock _gate = new();
    private readonly Queue<Notification> _pending = new();
    private WindowNotificationManager? _manager;

    public void Attach(TopLevel host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Must run on the UI thread, since it builds the manager and shows the drained notices
        // directly.
        Dispatcher.UIThread.VerifyAccess();
        var manager = new WindowNotificationManager(host)
        {
            Position = NotificationPosition.BottomRight,
            MaxItems = 4,
        };
        Notification[] pending;
        lock (_gate)
        {
            _manager = manager;
            pending = _pending.ToArray();
            _pending.Clear();
        }
        // Shown outside the lock so the lock is not held while the UI works.
        foreach (var notification in pending)
            manager.Show(notification);
    }

    public void ShowInfo(string title, string message)
        => Show(new Notification(title, message, NotificationType.Information, InfoExpiration));

    public void ShowWarning(string title, string message)
        => Show(new Notification(title, message, NotificationType.Warning, ProblemExpiration));

    public void ShowError(string title, string message)
        => Show(new Notification(title, message, NotificationType.Error, ProblemExpiration));

    public void ShowWarningAction(string title, string message, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Show(new Notification(title, message, NotificationType.Warning, ProblemExpiration, action));
    }

    private void Show(Notification notification)
    {
        var log = $"{notification.Type}: {notification.Title} — {notification.Message}";
        // Information is logged with Log; warnings and errors are logged with Warn.
        if (notification.Type == NotificationType.Information)
            DiagnosticsLogger.Log("Notification", log);
        else
            DiagnosticsLogger.Warn("Notification", log);

        WindowNotificationManager? manager;
        lock (_gate)
        {
            manager = _manager;
            if (manager is null)
            {
                if (_pending.Count == MaximumPending)
                    _pending.Dequeue();
                _pending.Enqueue(notification);
                return;
            }
        }
        // Show can be called off the UI thread, so display is posted; the manager captured under
        // the lock is the one used.
        Dispatcher.UIThread.Post(() => manager.Show(notification));
    }
}
