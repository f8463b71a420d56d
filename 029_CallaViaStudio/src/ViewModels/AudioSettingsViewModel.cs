/*
 * Exposes the monitoring output device and the master sync offset for binding. Reads and writes go
 * straight through to the mixer service, which is saved after every accepted change. The device
 * list comes from the device service. Its DevicesChanged events are coalesced into one batch of
 * change notifications posted to the UI thread. Writes to MonitoringDeviceId are the one path that
 * stores a device choice and raises its dependent notifications. Dispose sets a flag that stops
 * further device notifications and disables the refresh command.
 */
namespace CallaVia.Studio.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using CallaVia.Studio.Audio;
    using CallaVia.Studio.Commands;
    using CallaVia.Studio.Engine.Diagnostics;

    /// <summary>View model bound to Settings. Canonical data lives in
    /// <see cref="IAudioMixerService"/>.</summary>
    public sealed class AudioSettingsViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly IAudioMixerService _mixer;
        private readonly IAudioDeviceService _devices;
        /// <summary>
        /// Set to 1 by the first Dispose call through Interlocked. Other threads read it with
        /// Volatile, and so does the refresh command's can-execute check.
        /// </summary>
        private int _disposed;
        /// <summary>
        /// Holds 1 while a posted device-state refresh is waiting on the UI thread, so further
        /// DevicesChanged events before it runs post nothing more.
        /// </summary>
        private int _deviceStateRefreshPending;

        public AudioSettingsViewModel(IAudioMixerService mixer, IAudioDeviceService devices)
        {
            _mixer = mixer ?? throw new ArgumentNullException(nameof(mixer));
            _devices = devices ?? throw new ArgumentNullException(nameof(devices));
            RefreshDevicesCommand = new AsyncCommand(
                RefreshDevicesAsync,
                () => Volatile.Read(ref _disposed) == 0);
            _devices.DevicesChanged += OnDevicesChanged;
        }

        public IReadOnlyList<AudioDevice> AvailableMonitoringDevices => _devices.OutputDevices;

        public AsyncCommand RefreshDevicesCommand { get; }

        private async Task RefreshDevicesAsync()
        {
            try
            {
                // Canceled refreshes and argument errors are logged as warnings and swallowed; any
                // other exception propagates out of this method.
                await _devices.RefreshAsync();
            }
            catch (OperationCanceledException ex)
            {
                DiagnosticsLogger.Warn(
                    nameof(AudioSettingsViewModel),
                    "Monitoring device refresh was canceled: " + ex.Message);
            }
            catch (ArgumentException ex)
            {
                DiagnosticsLogger.Warn(
                    nameof(AudioSettingsViewModel),
                    "Monitoring device refresh was cancelled: " + ex.Message);
            }
        }

        public bool HasMonitoringDevices => AvailableMonitoringDevices.Count > 0;

        public bool UsesSystemDefaultMonitoringDevice =>
            string.IsNullOrEmpty(_mixer.MonitoringDeviceId);

        /// <summary>
        /// True when a specific device id is saved but no current output device has that path, for
        /// example a device that has been removed.
        /// </summary>
        public bool HasUnavailableMonitoringDevice =>
            !UsesSystemDefaultMonitoringDevice && SelectedMonitoringDevice == null;

        public string MonitoringDeviceId
        {
            get => _mixer.MonitoringDeviceId;
            set
            {
                // Writing the same id, including null over null, returns early with no save and no
                // notifications.
                if (_mixer.MonitoringDeviceId == value) return;
                _mixer.MonitoringDeviceId = value;
                _mixer.Save();
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedMonitoringDevice));
                OnPropertyChanged(nameof(UsesSystemDefaultMonitoringDevice));
                OnPropertyChanged(nameof(HasUnavailableMonitoringDevice));
            }
        }

        public AudioDevice? SelectedMonitoringDevice
        {
            get
            {
                var id = _mixer.MonitoringDeviceId;
                if (string.IsNullOrEmpty(id)) return null;
                foreach (var device in _devices.OutputDevices)
                {
                    if (string.Equals(device.Path, id, StringComparison.Ordinal)) return device;
                }

                return null;
            }
            set
            {
                // Clearing the selection is ignored while a specific device is saved, so a null
                // pushed by the bound list cannot erase the stored id. A null only passes when the
                // system default is already in use.
                if (value == null && !UsesSystemDefaultMonitoringDevice) return;
                MonitoringDeviceId = value?.Path;
            }
        }

        public float MasterSyncOffsetSeconds
        {
            get => _mixer.MasterSyncOffsetSeconds;
            set
            {
                // Differences below 1e-6 seconds count as equal: writing 0.1000001 over 0.1 saves
                // nothing and raises nothing.
                if (Math.Abs(_mixer.MasterSyncOffsetSeconds - value) < 1e-6f) return;
                _mixer.MasterSyncOffsetSeconds = value;
                _mixer.Save();
                OnPropertyChanged();
            }
        }

        public void UseSystemDefaultMonitoringDevice()
        {
            MonitoringDeviceId = null;
        }

        // Device changes can be reported from a background thread. Coalesce the
        // notifications into a single UI-thread refresh.
        private void OnDevicesChanged()
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            // Only the first event since the last refresh posts work; later events find the flag
            // already at 1 and return.
            if (Interlocked.Exchange(ref _deviceStateRefreshPending, 1) != 0) return;

            Avalonia.Threading.Dispatcher.UIThread.Post(RaiseDeviceStateChanged);
        }

        private void RaiseDeviceStateChanged()
        {
            // The flag is reset before raising, so a device change that arrives while these
            // notifications run posts a fresh refresh instead of being dropped.
            Interlocked.Exchange(ref _deviceStateRefreshPending, 0);
            if (Volatile.Read(ref _disposed) != 0) return;

            OnPropertyChanged(nameof(AvailableMonitoringDevices));
            OnPropertyChanged(nameof(SelectedMonitoringDevice));
            OnPropertyChanged(nameof(HasMonitoringDevices));
            OnPropertyChanged(nameof(HasUnavailableMonitoringDevice));
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _devices.DevicesChanged -= OnDevicesChanged;
            // CanExecuteChanged is raised on the UI thread: directly when already there, otherwise
            // by posting it.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                RefreshDevicesCommand.RaiseCanExecuteChanged();
                return;
            }

            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshDevicesCommand.RaiseCanExecuteChanged);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
