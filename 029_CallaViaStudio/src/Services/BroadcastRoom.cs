using CallaVia.Studio.Services.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace CallaVia.Studio.Services;

public enum BroadcastLevel
{
    Success,
    Warning
}

/// <summary>A one-line notice for the user, shown by <see cref="BroadcastRoom"/>.</summary>
public sealed class BroadcastEvent
{
    private BroadcastEvent(string text, BroadcastLevel level)
    {
        Text = text;
        Level = level;
    }

    public string Text { get; }
    public BroadcastLevel Level { get; }

    public static BroadcastEvent Message(string text, BroadcastLevel level) => new(text ?? string.Empty, level);
}

/// <summary>Hands notices to the app's notification service; false while none is registered.</summary>
public static class BroadcastRoom
{
    public static bool TryAdd(BroadcastEvent notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        if (App.Services?.GetService<INotificationService>() is not { } notifications)
            return false;
        if (notice.Level == BroadcastLevel.Warning)
            notifications.ShowWarning(string.Empty, notice.Text);
        else
            notifications.ShowInfo(string.Empty, notice.Text);
        return true;
    }
}
