/*
 * Keeps the Windows audio device inventory through the exact-ID enumerator and, when subscribed,
 * refreshes it on native endpoint notifications. Each notification cancels any pending refresh and
 * schedules a new one 200 ms later on the thread pool. Bursts therefore collapse into one
 * re-enumeration, and its input and output lists are handed to SwapSnapshots together. If
 * registering the callback fails, the service relies on the base class alone. Dispose sets a flag
 * first, which both the scheduler and the pending task check, and then cancels, unregisters and
 * releases the notification objects.
 */
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace CallaVia.Studio.Audio.Windows;

/// <summary>MMDevice-native audio device inventory backend.</summary>
[SupportedOSPlatform("windows")]
public sealed class WasapiAudioDeviceService : PollingAudioDeviceService, IAudioDeviceService
{
    // Endpoint notifications are debounced; the re-enumerated device lists
    // are published through a single snapshot swap.
    private readonly WasapiExactAudioDeviceEnumerator _wasapiEnumerator;
    /// <summary>
    /// Stays null when subscription is off; Dispose unregisters and releases these only when both
    /// are set.
    /// </summary>
    private readonly MMDeviceEnumerator? _notificationEnumerator;
    private readonly WasapiNotificationClient? _notificationClient;
    /// <summary>
    /// Guards _debounceCts so that a notification and Dispose never replace or dispose it at the
    /// same time.
    /// </summary>
    private readonly Lock _debounceLock = new();
    /// <summary>
    /// Token source for the one pending debounced refresh. It is replaced on each notification and
    /// cleared on Dispose.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// 0 while live and 1 once Dispose has run. It is read with Volatile and set with Interlocked.
    /// </summary>
    private int _disposed;

    /// <summary>Initializes the production native endpoint adapter.</summary>
    public WasapiAudioDeviceService()
        : this(new NAudioWasapiEndpointCatalog(), subscribeToNotifications: true)
    {
    }

    /// <summary>
    /// Accepts any catalog and can skip native registration, in which case refreshes happen only
    /// through direct HandleEndpointNotification calls.
    /// </summary>
    internal WasapiAudioDeviceService(
        IWasapiEndpointCatalog catalog,
        bool subscribeToNotifications)
        : this(
            new WasapiExactAudioDeviceEnumerator(catalog),
            subscribeToNotifications)
    {
    }

    private WasapiAudioDeviceService(
        WasapiExactAudioDeviceEnumerator enumerator,
        bool subscribeToNotifications)
        : base(enumerator)
    {
        // Kept alongside the base reference so the diagnostic properties can reach the
        // enumerator's per-flow diagnostics.
        _wasapiEnumerator = enumerator;
        if (!subscribeToNotifications)
        {
            return;
        }

        try
        {
            _notificationEnumerator = new MMDeviceEnumerator();
            // The lambda discards the bool result so the call fits Action.
            _notificationClient = new WasapiNotificationClient(() => HandleEndpointNotification());
            // RegisterEndpointNotificationCallback returns an HRESULT, so a failure code becomes
            // an exception that the catch below absorbs.
            Marshal.ThrowExceptionForHR(
                _notificationEnumerator.RegisterEndpointNotificationCallback(
                    _notificationClient));
        }
        catch (Exception)
        {
            // Best-effort — fall back to polling-only discovery.
        }
    }

    /// <summary>Most recent input endpoint enumeration diagnostic.</summary>
    public WasapiEndpointEnumerationDiagnostic InputEnumerationDiagnostic =>
        _wasapiEnumerator.InputDiagnostic;

    /// <summary>Most recent output endpoint enumeration diagnostic.</summary>
    public WasapiEndpointEnumerationDiagnostic OutputEnumerationDiagnostic =>
        _wasapiEnumerator.OutputDiagnostic;

    /// <summary>Current default input — selects exact endpoint ID.</summary>
    public AudioDevice? DefaultInput =>
        FindDefault(InputDevices);

    /// <summary>Current default output — selects exact endpoint ID.</summary>
    public AudioDevice? DefaultOutput =>
        FindDefault(OutputDevices);

    AudioDevice? IAudioDeviceService.DefaultInput =>
        DefaultInput;

    AudioDevice? IAudioDeviceService.DefaultOutput =>
        DefaultOutput;

    /// <summary>
    /// Returns the first device flagged as default, or null when none is, as happens when the
    /// default lookup failed or matched no endpoint.
    /// </summary>
    private static AudioDevice? FindDefault(
        IReadOnlyList<AudioDevice> devices)
    {
        for (var index = 0; index < devices.Count; index++)
        {
            if (devices[index].IsDefault)
            {
                return devices[index];
            }
        }
        return null;
    }

    /// <summary>
    /// Returns false when already disposed and nothing is scheduled, and true when a refresh was
    /// scheduled. For example, notifications at 0, 50 and 100 ms cancel the first two delays, so a
    /// single enumeration runs at about 300 ms.
    /// </summary>
    internal bool HandleEndpointNotification()
    {
        CancellationToken token;
        using (_debounceLock.EnterScope())
        {
            if (Volatile.Read(in _disposed) != 0)
            {
                return false;
            }

            // Cancelling the earlier token makes that task's Delay throw
            // OperationCanceledException, which ends it quietly before it enumerates.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            token = _debounceCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(200, token)
                        .ConfigureAwait(false);

                    // Checked again after the delay because Dispose or a newer notification may
                    // have run meanwhile.
                    if (token.IsCancellationRequested
                        || Volatile.Read(in _disposed) != 0)
                    {
                        return;
                    }

                    var inputs = EnumerateInputDevices();
                    var outputs = EnumerateOutputDevices();
                    // A newer notification or Dispose during enumeration drops these results, so
                    // lists already superseded are never published.
                    if (token.IsCancellationRequested
                        || Volatile.Read(in _disposed) != 0)
                    {
                        return;
                    }
                    SwapSnapshots(inputs, outputs);
                }
                catch (OperationCanceledException)
                {
                    // newer notification superseded this one
                }
                catch (Exception)
                {
                    // COM at rest, device gone mid-enumeration, etc.
                }
            }, token);
            return true;
        }
    }

    /// <summary>
    /// Idempotently cancels the debounce, unregisters the endpoint
    /// callback, and disposes the notification enumerator.
    /// </summary>
    public override void Dispose()
    {
        // Only the first caller continues. Because the flag is set before the lock is taken, any
        // later notification returns false without creating a new token source.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        using (_debounceLock.EnterScope())
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }

        // Each teardown step has its own catch, so a failed unregister still lets the enumerator
        // and base be disposed.
        try
        {
            if (_notificationEnumerator != null
                && _notificationClient != null)
            {
                Marshal.ThrowExceptionForHR(
                    _notificationEnumerator
                        .UnregisterEndpointNotificationCallback(
                            _notificationClient));
            }
        }
        catch (Exception)
        {
            // Best-effort teardown.
        }

        try
        {
            _notificationEnumerator?.Dispose();
        }
        catch (Exception)
        {
            // Best-effort teardown.
        }

        // Base disposal runs last, after native callbacks can no longer schedule refreshes.
        base.Dispose();
    }

    /// <summary>IMMNotificationClient shim relaying to the service.</summary>
    private sealed class WasapiNotificationClient(Action onChanged) : IMMNotificationClient
    {
        public void OnDeviceStateChanged(
            string deviceId,
            DeviceState newState)
        {
            onChanged();
        }

        public void OnDeviceAdded(string pwstrDeviceId)
        {
            onChanged();
        }

        public void OnDeviceRemoved(string deviceId)
        {
            onChanged();
        }

        public void OnDefaultDeviceChanged(
            DataFlow flow,
            Role role,
            string defaultDeviceId)
        {
            onChanged();
        }

        /// <summary>
        /// Property changes do not trigger a refresh; only state, add, remove and default changes
        /// do.
        /// </summary>
        public void OnPropertyValueChanged(
            string pwstrDeviceId,
            PropertyKey key)
        {
        }
    }
}
