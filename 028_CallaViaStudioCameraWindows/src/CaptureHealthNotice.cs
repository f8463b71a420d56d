/*
 * Three capture health notices, with None as the zero default.
 */
namespace CallaVia.Studio.Camera.Windows;

internal enum CaptureHealthNotice
{
    None = 0,
    NoSignal = 1,
    Restored = 2,
}
