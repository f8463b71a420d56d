/*
 * Non-reentrant flag, usable only on the UI thread, that lets one native settings mutation run at
 * a time; TryEnter fails while entered.
 */
using Avalonia.Threading;

namespace CallaVia.Studio.Services.Settings;

internal sealed class NativeSettingsMutationGate
{
    private bool _entered;

    internal bool TryEnter()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_entered) return false;
        _entered = true;
        return true;
    }

    internal void Exit()
    {
        Dispatcher.UIThread.VerifyAccess();
        _entered = false;
    }
}
