/*
 * Gathers the presentation's settings view models and the separately supplied subtitle, cloud,
 * virtual camera, light and key binding view models behind one object for the properties panel. At
 * construction it gives the cloud view model two callbacks: one saves the current presentation to
 * a temporary file and returns its path, and the other loads a presentation from a given path. A
 * capture service supplied later is passed to the virtual camera with the record settings, and
 * then an automatic start is attempted.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Recording;

namespace CallaVia.Studio.Controls.Properties;

public class PresentationPropertiesViewModel : BaseViewModel
{
    private readonly PresentationViewModel _presentation;
    private readonly CameraSettingsViewModel _cameraSettings;
    private readonly RecordSettingsViewModel _recordSettings;
    private readonly StreamingSettingsViewModel _streamingSettings;
    private readonly DrawingSettingsViewModel _drawingSettings;
    private readonly SubtitlePropertiesViewModel _subtitleViewModel;
    private readonly CloudPresentationViewModel _cloudViewModel;
    private readonly VirtualCameraViewModel _virtualCamera;
    private readonly LightControlViewModel _lightControl;
    private readonly KeyBindingsSettingsViewModel _keyBindingsSettings;
    private MediaCaptureService? _captureService;

    public PresentationPropertiesViewModel(
        PresentationViewModel presentation,
        SubtitlePropertiesViewModel subtitleViewModel,
        VirtualCameraViewModel virtualCamera,
        CloudPresentationViewModel cloudViewModel,
        LightControlViewModel lightControl,
        KeyBindingsSettingsViewModel keyBindingsSettings)
    {
        _presentation = presentation ?? throw new ArgumentNullException(nameof(presentation));
        // These four are read from the presentation once, here, so the properties below return the
        // objects it held at construction.
        _cameraSettings = presentation.CameraSettings;
        _recordSettings = presentation.RecordSettings;
        _streamingSettings = presentation.StreamingSettings;
        _drawingSettings = presentation.DrawingSettings;
        _subtitleViewModel = subtitleViewModel ?? throw new ArgumentNullException(nameof(subtitleViewModel));
        _virtualCamera = virtualCamera ?? throw new ArgumentNullException(nameof(virtualCamera));
        _cloudViewModel = cloudViewModel ?? throw new ArgumentNullException(nameof(cloudViewModel));
        _lightControl = lightControl ?? throw new ArgumentNullException(nameof(lightControl));
        _keyBindingsSettings = keyBindingsSettings ?? throw new ArgumentNullException(nameof(keyBindingsSettings));
        
        // The cloud view model calls back into this object through these two delegates to save and
        // to load.
        _cloudViewModel.SetCurrentPresentationPathProvider(ExportCurrentPresentationToTempFileAsync);
        _cloudViewModel.SetOpenPresentationFunc(OpenPresentationAsync);
    }

    private async Task<string?> ExportCurrentPresentationToTempFileAsync()
    {
        try
        {
            // The name carries a UTC timestamp to the second, so two exports within the same
            // second get the same path.
            var tempPath = Path.Combine(Path.GetTempPath(), $"presentation_{DateTime.UtcNow:yyyyMMdd_HHmmss}.vlsp");
            await _presentation.SavePresentationToFileAsync(tempPath);
            return tempPath;
        }
        catch (Exception)
        {
            // Any save failure yields null instead of a path, so the caller receives no exception.
            return null;
        }
    }

    private async Task OpenPresentationAsync(string filePath)
    {
        try
        {
            // Exceptions from loading are caught and discarded here, so they never reach the cloud
            // view model.
            await _presentation.LoadPresentationFromFileAsync(filePath);
        }
        catch (Exception)
        {
        }
    }

    public SubtitlePropertiesViewModel SubtitleViewModel => _subtitleViewModel;
    public CloudPresentationViewModel CloudViewModel => _cloudViewModel;
    public VirtualCameraViewModel VirtualCamera => _virtualCamera;

    public PresentationViewModel Presentation => _presentation;

    public DrawingSettingsViewModel DrawingSettings => _drawingSettings;

    public CameraSettingsViewModel CameraSettings => _cameraSettings;

    public RecordSettingsViewModel RecordSettings => _recordSettings;

    public StreamingSettingsViewModel StreamingSettings => _streamingSettings;
    
    public LightControlViewModel LightControl => _lightControl;
    
    public KeyBindingsSettingsViewModel KeyBindingsSettings => _keyBindingsSettings;
    
    public void SetCaptureService(MediaCaptureService? captureService)
    {
        _captureService = captureService;
        // Passing null only clears the stored service; the virtual camera is not called in that
        // case.
        if (_captureService != null)
        {
            _virtualCamera.SetCaptureService(_captureService, _recordSettings);
            
            // Not awaited, so this method returns before the delay and the start attempt have
            // finished.
            AutoStartVirtualCameraAsync();
        }
    }

    private async Task AutoStartVirtualCameraAsync()
    {
        // Waits one second before calling AutoStartIfEnabledAsync.
        await Task.Delay(1000);
        await _virtualCamera.AutoStartIfEnabledAsync();
    }
}
