/*
 * Keeps the monitor list that the touch calibration service reports, ready for binding.
 * LoadMonitors clears and refills AvailableMonitors, selects the primary monitor or else the first
 * one, and returns the same list it got from the service. IsCalibrationAvailable reads the service
 * on every access.
 */
using System.Collections.ObjectModel;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels.Managers;

/// <summary>
/// Display inventory source for peripheral consumers.
/// </summary>
public sealed class PeripheralManager : BaseViewModel
{
    private readonly ITouchCalibrationService _touchCalibrationService;

    public PeripheralManager(ITouchCalibrationService touchCalibrationService)
    {
        _touchCalibrationService = touchCalibrationService
            ?? throw new ArgumentNullException(nameof(touchCalibrationService));
    }

    public ObservableCollection<CallaVia.Studio.Camera.Monitor> AvailableMonitors { get; } = new();

    private CallaVia.Studio.Camera.Monitor? _selectedMonitor;
    public CallaVia.Studio.Camera.Monitor? SelectedMonitor
    {
        get => _selectedMonitor;
        set => SetProperty(ref _selectedMonitor, value);
    }

    public bool IsCalibrationAvailable => _touchCalibrationService.IsAvailable;

    public IList<CallaVia.Studio.Camera.Monitor> LoadMonitors()
    {
        // Clearing first means a repeated call replaces the list rather than appending to it. With
        // an empty result the collection stays empty and SelectedMonitor becomes null.
        AvailableMonitors.Clear();

        var monitors = _touchCalibrationService.GetMonitors();
        foreach (var monitor in monitors)
        {
            AvailableMonitors.Add(monitor);
        }

        // Default to primary monitor
        SelectedMonitor = monitors.FirstOrDefault(m => m.Primary) ?? monitors.FirstOrDefault();

        return monitors;
    }
}
