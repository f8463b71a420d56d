/*
 * Taskbar toolbar actions with fixed unsigned numeric values for recording, streaming and
 * settings.
 */
namespace CallaVia.Studio.Services.Windows;

internal enum TaskbarToolbarAction : uint {
    Recording = 28929,
    Streaming = 28930,
    Settings = 28931
}
