using Avalonia.Controls;
using Avalonia.Styling;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// The resolve_resource control operation: the request is checked first, and the returned step
/// walks the resource scopes from the node (McpAvalonia12ResourceLookup) once the operation holds
/// its reservation. Values leave only in their safe encoding.
/// </summary>
internal static class McpUiResourceResolver
{
    internal sealed class ResourceResolutionException(string code) : Exception(code)
    {
        internal string Code { get; } = code;
    }

    internal static Func<object> Prepare(Control target, string? key, string keyKind, string mode, CancellationToken cancellationToken, Action recheck)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (key is not { Length: > 0 and <= 256 } || key.Any(char.IsControl) || keyKind != "string")
            throw new ResourceResolutionException("INVALID_UI_RESOURCE_KEY");
        ThemeVariant theme = mode switch
        {
            "actual" => target.ActualThemeVariant,
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            "default" => ThemeVariant.Default,
            _ => throw new ResourceResolutionException("INVALID_UI_RESOURCE_MODE")
        };
        return () =>
        {
            var result = McpAvalonia12ResourceLookup.Resolve(target, key, theme, () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                recheck();
            });
            return new
            {
                key = McpUiSafeValue.ResourceKey(key),
                theme = McpUiSafeValue.Encode(theme),
                found = result.Found,
                value = result.Found ? McpUiSafeValue.Encode(result.Value) : null,
                winningScope = result.WinningScope,
                winningScopeEstablished = result.WinningScopeEstablished,
                winningProviderBoundary = result.WinningProviderBoundary,
                trace = result.Trace
            };
        };
    }
}
