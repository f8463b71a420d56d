using NetLibDirectshowCapture;
using System;

namespace NetLibDirectshowCapture
{
    /// <summary>
    /// CallBack that is called when a new Log entry appear in library
    /// </summary>
    /// <param name="type">Type of log entry. Error, Warning..</param>
    /// <param name="msg">Logged message</param>
    public delegate void LogCallBackDelegate(LogType type, string msg);
}
