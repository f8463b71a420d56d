/*
 * Reads Avalonia internals by reflection for UI diagnostics, gated on the Avalonia assembly
 * reporting version 12.1.4. On other versions the window-state probe yields null and binding
 * reports mark themselves unavailable. The private window-state field is resolved once into a
 * static field, while binding metadata is looked up by property name on each call. Style queries
 * pass straight through to McpAvalonia12ValueSource.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal static class McpAvalonia12Diagnostics
{
    /// <summary>
    /// Resolved once at type initialization; it is null when the field is missing or has another
    /// shape, and then CachedWindowState returns null.
    /// </summary>
    private static readonly FieldInfo? WindowStateCache = FindWindowStateCache();
    internal static bool IsSupported => typeof(AvaloniaObject).Assembly.GetName().Version is { Major: 12, Minor: 1, Build: 4 };

    internal static WindowState? CachedWindowState(Window window)
    {
        // Checks the version of the assembly holding Window as well as the one holding
        // AvaloniaObject.
        if (!IsSupported || typeof(Window).Assembly.GetName().Version is not { Major: 12, Minor: 1, Build: 4 } || WindowStateCache == null)
            return null;

        try
        {
            // A value outside the enum's defined members, such as a cast integer, is reported as
            // null rather than as a bogus state.
            return WindowStateCache.GetValue(window) is WindowState state && Enum.IsDefined(state) ? state : null;
        }
        catch (Exception ex) when (ex is FieldAccessException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    [DynamicDependency("_lastWindowState", typeof(Window))]
    private static FieldInfo? FindWindowStateCache()
    {
        FieldInfo? field = typeof(Window).GetField(
            "_lastWindowState",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        // Accepts the field only if it is an instance field declared on Window itself and typed
        // WindowState.
        return field is { IsStatic: false, DeclaringType: { } type }
               && type == typeof(Window)
               && field.FieldType == typeof(WindowState)
            ? field
            : null;
    }

    internal static object Binding(AvaloniaObject node, AvaloniaProperty property)
    {
        BindingExpressionBase? expression = BindingOperations.GetBindingExpressionBase(node, property);
        // Yields one of three shapes: no binding; a reflected report for an untyped expression on
        // a supported version; or hasBinding true but unavailable. Descriptions are redacted for
        // sensitive property names and withheld for expression types from other assemblies.
        return expression is null
            ? new { hasBinding = false, available = IsSupported }
            : expression is UntypedBindingExpressionBase late && IsSupported
                ? new
                {
                    hasBinding = true,
                    available = true,
                    description = McpUiSafeValue.IsSensitive(property.Name)
                        ? "[redacted]"
                        : late.GetType().Assembly == typeof(AvaloniaObject).Assembly
                            ? McpUiSafeValue.Text(ExpressionValue(late, "Description") as string ?? string.Empty)
                            : "[opaque-binding]",
                    status = ExpressionValue(late, "ErrorType")?.ToString(),
                    running = ExpressionValue(late, "IsRunning") as bool?,
                    dataValidation = ExpressionValue(late, "IsDataValidationEnabled") as bool?,
                    priority = ExpressionValue(late, "Priority")?.ToString()
                }
                : new { hasBinding = true, available = false };
    }

    // Avalonia 12 keeps these members out of its reference surface; the runtime assembly still
    // exposes them.
    private static object? ExpressionValue(UntypedBindingExpressionBase expression, string name) =>
        typeof(UntypedBindingExpressionBase)
            .GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.GetValue(expression);

    internal static object Styles(AvaloniaObject node, int offset, int limit, System.Threading.CancellationToken cancellationToken = default) => McpAvalonia12ValueSource.Styles(node, offset, limit, cancellationToken);
}
