/*
 * Subscribes to GPU device-loss faults on construction and shows a single error notice for the
 * first fault; disposing ends the subscription.
 */
namespace CallaVia.Studio.Services.Notifications;

/// <summary>Tells the user, once per session, that the GPU device was lost.</summary>
internal sealed class GpuDeviceLossNotificationBinding : IDisposable
{
    private readonly INotificationService _notifications;
    private readonly IDisposable _subscription;
    private int _shown;

    internal GpuDeviceLossNotificationBinding(GpuDeviceLossDetectionService detection, INotificationService notifications)
    {
        ArgumentNullException.ThrowIfNull(detection);
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _subscription = detection.Subscribe(OnFault);
    }

    private void OnFault(GpuDeviceLossFault fault)
    {
        // The atomic swap lets exactly one fault through, even when faults arrive from concurrent
        // threads.
        if (Interlocked.Exchange(ref _shown, 1) != 0)
            return;
        // The adapter name and its trailing space appear only when the name is not blank.
        _notifications.ShowError(
            "Видеокарта недоступна",
            $"Графическое устройство {(string.IsNullOrWhiteSpace(fault.AdapterName) ? string.Empty : fault.AdapterName + " ")}" +
            "было потеряно. Сохраните презентацию и перезапустите приложение.");
    }

    public void Dispose() => _subscription.Dispose();
}
