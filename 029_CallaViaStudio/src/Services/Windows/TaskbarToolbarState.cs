namespace CallaVia.Studio.Services.Windows;

/// <summary>What the taskbar buttons show and which of them may run now.</summary>
internal readonly record struct TaskbarToolbarState(
    bool Recording,
    bool CanRecord,
    bool Streaming,
    bool CanStream,
    bool CanOpenSettings)
{
    internal bool CanExecute(TaskbarToolbarAction action) => action switch
    {
        TaskbarToolbarAction.Recording => CanRecord,
        TaskbarToolbarAction.Streaming => CanStream,
        TaskbarToolbarAction.Settings => CanOpenSettings,
        _ => false
    };
}
