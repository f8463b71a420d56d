/*
 * Declares a gate that reports and changes whether system touch is disabled. A change answers
 * Changed, Cancelled or Failed.
 */
namespace CallaVia.Studio.Services.Input;

public interface ISystemTouchGate
{
    bool IsSystemTouchDisabled { get; }
    bool WasSystemTouchDisabledAtStartup { get; }
    Task<SystemTouchGateChangeResult> SetSystemTouchDisabledAsync(bool disabled);
}

public enum SystemTouchGateChangeResult
{
    Changed,
    Cancelled,
    Failed,
}
