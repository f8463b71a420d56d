using System;
using NetLibDirectshowCapture;
using System.Runtime.InteropServices;

namespace NetLibDirectshowCapture
{
    /// <summary>
    /// Callback that is called when a native log entry appear
    /// </summary>
    /// <param name="type">Type of log entry. Error, Warning..</param>
    /// <param name="msg">Logged message</param>
    /// <param name="param">Unused Parameter</param>
    [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
    unsafe internal delegate void DSNativeLoggerCallBackDelegate(DShow.LogType type, char* msg, void* param);

}
