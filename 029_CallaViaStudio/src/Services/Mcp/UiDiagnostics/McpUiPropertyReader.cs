/*
 * Reads the Avalonia properties and bindings of one UI node for diagnostics and returns anonymous
 * objects whose values are encoded by McpUiSafeValue. Registered gives a stable, sorted property
 * list, which Properties and Bindings both page through with the request's Offset and Limit,
 * checking the cancellation token for each item. Read decides for each property whether to redact
 * it, skip it, or read it through Avalonia's diagnostic API. Protected makes the redaction
 * decision by walking from the node up through visual parents and popups, looking for password
 * boxes or sensitively named elements. PopupPlacementTarget supplies the step from a popup to its
 * owner in that walk.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Diagnostics;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal static class McpUiPropertyReader
{
    /// <summary>
    /// Bounds both the ancestor walk in Protected and the parent search in PopupPlacementTarget.
    /// </summary>
    internal const int ProtectionDepthLimit = 32;

    /// <summary>
    /// Returns the styled, attached and direct properties of the node's runtime type, without
    /// duplicates, ordered by full owner type name and then property name using ordinal comparison,
    /// so offsets stay stable between calls.
    /// </summary>
    internal static IEnumerable<AvaloniaProperty> Registered(AvaloniaObject node)
    {
        var registry = AvaloniaPropertyRegistry.Instance;
        var type = node.GetType();
        return registry.GetRegistered(type).Concat(registry.GetRegisteredAttached(type))
            .Concat(registry.GetRegisteredDirect(type)).Distinct()
            .OrderBy(property => McpUiSafeValue.TypeName(property.OwnerType, true), StringComparer.Ordinal)
            .ThenBy(property => property.Name, StringComparer.Ordinal);
    }

    internal static object Properties(AvaloniaObject node, McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        // The name filter is a case-insensitive substring match; the owner filter must equal the
        // short or the full type name. Taking 4097 lets the code tell exactly 4096 matches apart
        // from a cut-off list.
        var all = Registered(node).Where(property =>
            (request.Property is null || property.Name.Contains(request.Property, StringComparison.OrdinalIgnoreCase)) &&
            (request.Owner is null || McpUiSafeValue.TypeName(property.OwnerType, false) == request.Owner ||
            McpUiSafeValue.TypeName(property.OwnerType, true) == request.Owner)).Take(4097).ToArray();
        var values = new List<object>();
        foreach (var property in all.Skip(request.Offset).Take(request.Limit))
        {
            cancellationToken.ThrowIfCancellationRequested();
            values.Add(Read(node, property));
        }
        // total is capped at 4097, and partial is set only above 4096. With 120 matches, Offset 0
        // and Limit 50 give 50 values and next_offset 50; Offset 100 gives 20 values and
        // next_offset null, because 100 + 20 >= 120.
        return new { values, total = all.Length, partial = all.Length > 4096, next_offset = request.Offset + values.Count >= all.Length ? (int?)null : request.Offset + values.Count };
    }

    private static object Read(AvaloniaObject node, AvaloniaProperty property)
    {
        // Redaction is decided before anything is read, so a redacted property's value is never
        // touched.
        var redacted = McpUiSafeValue.IsSensitive(property.Name) || Protected(node);
        var identity = new { name = property.Name, owner_type = McpUiSafeValue.TypeName(property.OwnerType, true), property_type = McpUiSafeValue.TypeName(property.PropertyType, true), read_only = property.IsReadOnly, direct = property.IsDirect, redacted };
        if (redacted)
        {
            return new { identity, value = new McpUiValue("redacted", null, null, false) };
        }
        if (property.IsDirect)
        {
            // The only direct properties read are ScrollViewer's Extent and Viewport, and only
            // when diagnostics support is on and the loaded ScrollViewer assembly reports version
            // 12.1.4.
            if (McpAvalonia12Diagnostics.IsSupported && typeof(ScrollViewer).Assembly.GetName().Version is { Major: 12, Minor: 1, Build: 4 } &&
                node is ScrollViewer scroll && (property == ScrollViewer.ExtentProperty || property == ScrollViewer.ViewportProperty))
            {
                var size = property == ScrollViewer.ExtentProperty ? scroll.Extent : scroll.Viewport;
                return new { identity, value = McpUiSafeValue.Encode(size, false), source = "avalonia-12.1.4-scrollviewer-cache", stale = false, donor_mutated = false };
            }
            return new { identity, value = new McpUiValue("not-read", null, McpUiSafeValue.TypeName(property.PropertyType, true), false), reason = "Direct property getters are application code and are not executed by read-only inspection." };
        }
        try
        {
            // GetDiagnostic returns the value together with its priority and whether the current
            // value is overridden. DataContext is described only by its runtime type name and is
            // never encoded.
            var diagnostic = node.GetDiagnostic(property);
            return new { identity, value = property.Name == "DataContext" ? new McpUiValue("opaque", null, diagnostic.Value?.GetType().FullName, false) : McpUiSafeValue.Encode(diagnostic.Value, false), priority = diagnostic.Priority.ToString(), overridden = diagnostic.IsOverriddenCurrentValue, binding = McpAvalonia12Diagnostics.Binding(node, property) };
        }
        catch (Exception exception)
        {
            // A failed read becomes an "unavailable" entry that names only the exception type, so
            // one bad property does not fail the whole page.
            return new { identity, value = new McpUiValue("unavailable", null, null, false), reason = exception.GetType().Name };
        }
    }

    /// <summary>
    /// Scans only the first 4096 sorted properties and keeps those with a binding expression.
    /// skipped counts every bound property seen, including the one that hits the limit, which is
    /// how next_offset knows more remain.
    /// </summary>
    internal static object Bindings(AvaloniaObject node, McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        var values = new List<object>();
        var skipped = 0;
        foreach (var property in Registered(node).Take(4096))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (BindingOperations.GetBindingExpressionBase(node, property) is not null)
            {
                // The comparison uses the value before the increment: with Offset 1, the first
                // bound property sees 0 < 1 and is skipped, and the second sees 1 < 1 and is kept.
                if (skipped++ < request.Offset)
                {
                    continue;
                }
                if (values.Count == request.Limit)
                {
                    break;
                }
                // For a protected node the binding details are withheld entirely.
                values.Add(new { property = property.Name, owner_type = McpUiSafeValue.TypeName(property.OwnerType, true), binding = Protected(node) ? (object)new { redacted = true } : McpAvalonia12Diagnostics.Binding(node, property) });
            }
        }
        // With Offset 0, Limit 2 and three bound properties, the third one raises skipped to 3
        // before the break, so 3 > 2 gives next_offset 2. With exactly two, skipped stays 2 and
        // next_offset is null.
        return new { cache_observed = McpAvalonia12Diagnostics.IsSupported, bindings = values, next_offset = skipped > request.Offset + values.Count ? request.Offset + values.Count : (int?)null };
    }

    /// <summary>
    /// An explicit PlacementTarget that is a Control comes first. Otherwise the result is the
    /// nearest Control found through Parent, within ProtectionDepthLimit steps, and only while the
    /// popup and every element passed keep StyledElement's own LogicalParent; in any other case it
    /// is null.
    /// </summary>
    internal static Control? PopupPlacementTarget(Popup popup)
    {
        if (popup.GetValue(Popup.PlacementTargetProperty) is Control target)
        {
            return target;
        }
        if (!HasSdkLogicalParent(popup))
        {
            return null;
        }
        StyledElement? current = popup.Parent;
        for (var depth = 0; current is not null && depth < ProtectionDepthLimit; current = current.Parent, depth++)
        {
            if (current is Control owner)
            {
                return owner;
            }
            if (!HasSdkLogicalParent(current))
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the interface map to find which method implements the ILogical.LogicalParent getter for
    /// this runtime type. The result is true only when StyledElement itself declares that method,
    /// and false when no getter is mapped.
    /// </summary>
    private static bool HasSdkLogicalParent(StyledElement node)
    {
        var mapping = node.GetType().GetInterfaceMap(typeof(ILogical));
        for (var index = 0; index < mapping.InterfaceMethods.Length; index++)
        {
            if (mapping.InterfaceMethods[index].Name == "get_LogicalParent")
            {
                var target = mapping.TargetMethods[index];
                return target.DeclaringType == typeof(StyledElement);
            }
        }
        return false;
    }

    /// <summary>
    /// Walks at most ProtectionDepthLimit steps upward and returns true as soon as it meets a
    /// TextBox with a password char other than '\0', or an element whose Name is sensitive.
    /// </summary>
    internal static bool Protected(AvaloniaObject? node)
    {
        var current = node;
        for (var depth = 0; depth < ProtectionDepthLimit; depth++)
        {
            if ((current as TextBox)?.PasswordChar is not null and not '\0' ||
                (current as StyledElement)?.Name is { } identity && McpUiSafeValue.IsSensitive(identity))
            {
                return true;
            }
            // A popup host steps straight to the Popup that owns it instead of to its visual
            // parent.
            var parent = current is PopupRoot or OverlayPopupHost
                ? (current as StyledElement)?.Parent as Popup
                : null;
            if (parent is not null)
            {
                current = parent;
                continue;
            }
            parent = current as Popup;
            if (parent is not null)
            {
                var target = PopupPlacementTarget(parent);
                // An open popup whose owner cannot be found counts as protected; a closed one
                // without a target ends the walk with false.
                if (target is null && parent.IsOpen)
                {
                    return true;
                }
                current = target;
            }
            else
            {
                // Any other element climbs the visual tree. The walk ends unprotected when no
                // parent remains or the depth limit is reached.
                current = (current as Visual)?.GetVisualParent();
            }
            if (current is null)
            {
                break;
            }
        }
        return false;
    }
}
