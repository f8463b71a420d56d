using System.Diagnostics;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Puerta para detalle verboso. Sin el simbolo de compilacion [DEBUG_VERBOSE],
/// [Conditional] elide la llamada por completo y no evalua ni interpola nada.
/// </summary>
public static class VerboseLog
{
    /// <summary>
    /// The method must keep its void return, because Conditional is only allowed on void methods.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    public static void Write(string message) { }
}
