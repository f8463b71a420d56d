using System.Runtime.InteropServices;

namespace CallaVia.Studio.Startup;

/// <summary>
/// Asks, before any UI exists, whether to start in safe mode after an unclean shutdown. Only
/// Windows has a native prompt; elsewhere the normal mode is kept.
/// </summary>
internal static partial class WindowsSafeModePrompt
{
    private const uint MbYesNo = 0x4, MbIconWarning = 0x30, MbTopMost = 0x40000;
    private const int IdYes = 6;

    internal static SafeModePromptDecision Show()
    {
        if (!OperatingSystem.IsWindows())
            return SafeModePromptDecision.NormalMode;
        var answer = MessageBoxW(
            IntPtr.Zero,
            "CallaVia Studio не завершил прошлый сеанс штатно. Запустить в безопасном режиме без камерного ИИ, браузерных источников, NDI и внешнего управления?",
            "CallaVia Studio",
            MbYesNo | MbIconWarning | MbTopMost);
        return answer == IdYes ? SafeModePromptDecision.SafeMode : SafeModePromptDecision.NormalMode;
    }

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
