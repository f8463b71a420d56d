using Avalonia.Controls;

namespace CallaVia.Studio.Services.Notifications;

/// <summary>Short user-facing notices shown over the main window.</summary>
public interface INotificationService
{
    /// <summary>Shows notices in <paramref name="host"/>; those raised earlier are shown then.</summary>
    void Attach(TopLevel host);

    void ShowInfo(string title, string message);

    void ShowWarning(string title, string message);

    void ShowError(string title, string message);

    /// <summary>A warning whose click runs <paramref name="action"/>.</summary>
    void ShowWarningAction(string title, string message, Action action);
}
