using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// ViewModel для элемента захвата экрана на слайде.
/// Поддерживает выбор монитора, запуск/остановку захвата.
/// </summary>
public class ScreenCaptureViewModel : ElementViewModelBase
{
    private int _screenIndex;
    private bool _isCapturing;

    public ScreenCaptureViewModel(IPlatformCompatibilityService? compatibilityService = null)
        : base(compatibilityService)
    {
    }

    /// <summary>
    /// Индекс выбранного экрана (0 — основной, 1+ — дополнительные).
    /// </summary>
    public int ScreenIndex
    {
        get => _screenIndex;
        set => SetProperty(ref _screenIndex, value);
    }

    /// <summary>
    /// Состояние захвата экрана.
    /// </summary>
    public bool IsCapturing
    {
        get => _isCapturing;
        set => SetProperty(ref _isCapturing, value);
    }

    public override bool IsSupported =>
        CompatibilityService?.IsInkToolSupported(InkTool.Monitor) ?? true;

    public void StartCapture()
    {
        // Does nothing when the tool is unsupported or capture is already running, so repeated
        // starts are harmless.
        if (!IsSupported || IsCapturing) return;
        IsCapturing = true;
    }

    public void StopCapture()
    {
        // Stopping when not capturing raises no change notification.
        if (!IsCapturing) return;
        IsCapturing = false;
    }
}
