/*
 * Immutable value that describes one capturable window; IconData is optional.
 */
using System;

namespace CallaVia.Studio.ScreenCapture.Models;

public record CaptureWindow(
    IntPtr Handle,
    string Title,
    string ProcessName,
    int Pid,
    int Width,
    int Height,
    byte[]? IconData = null);
