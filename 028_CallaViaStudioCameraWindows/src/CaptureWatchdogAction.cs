/*
 * Three watchdog actions for capture, with None as the zero default.
 */
namespace CallaVia.Studio.Camera.Windows;

internal enum CaptureWatchdogAction
{
    None = 0,
    Reconnect = 1,
    GiveUp = 2,
}
