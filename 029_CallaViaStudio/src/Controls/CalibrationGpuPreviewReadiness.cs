/*
 * Readiness of the GPU calibration preview; Starting is the zero, default state.
 */
namespace CallaVia.Studio.Controls;

enum CalibrationGpuPreviewReadiness
{
    Starting,
    WaitingForFrame,
    Ready,
    Unavailable
}
