/*
 * Resolves a resource key for a UI node by walking the node and then its styling parents,
 * searching each host's resources, theme dictionaries, merged dictionaries, styles and includes in
 * a fixed order. Resolve checks the UI thread, the arguments and whether storage access is
 * available, then builds a Lookup that owns all per-request state: the scope rows, the set of
 * providers on the current path, the winning row and the step and host counters. Each unit of work
 * goes through Step, which runs the caller's check action and counts against a budget. Exceeding a
 * scope, depth, host or step limit, or re-entering a provider or variant already on the path,
 * throws a ResourceResolutionException carrying a code. The result holds the value, the winning
 * scope and an anonymous trace of every scope visited.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

static class McpAvalonia12ResourceLookup
{
    /// <summary>
    /// Visit throws once 512 rows exist, before adding another, so at most 512 scopes are recorded
    /// per lookup.
    /// </summary>
    internal const int MaximumScopes = 512;
    /// <summary>
    /// Visit rejects depth greater than 64, so depths 0 through 64 are allowed under one host.
    /// </summary>
    internal const int MaximumDepth = 64;
    /// <summary>
    /// Run throws when the host counter reaches 64 at the top of the loop, so at most 64 hosts are
    /// searched.
    /// </summary>
    internal const int MaximumAncestors = 64;
    /// <summary>
    /// Step throws when the counter is already 4096 before incrementing, so the 4097th call fails.
    /// </summary>
    internal const int MaximumSteps = 4096;

    /// <summary>
    /// The check action runs once here before any work, so a throwing check stops the request
    /// before a Lookup is built.
    /// </summary>
    internal static Result Resolve(IResourceHost node, object key, ThemeVariant theme, Action check)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(check);

        check();
        return McpAvalonia12ResourceStorage.Available
            ? new Lookup(key, theme, check).Run(node)
            : throw new McpUiResourceResolver.ResourceResolutionException("UI_RESOURCE_RESOLUTION_UNAVAILABLE");
    }

    /// <summary>
    /// WinningScope is null when the winner is opaque, while WinningProviderBoundary still names
    /// the winning row's scope in that case.
    /// </summary>
    internal sealed record Result(
        bool Found,
        object? Value,
        string? WinningScope,
        bool WinningScopeEstablished,
        string? WinningProviderBoundary,
        object Trace);

    /// <summary>
    /// Id equals the row's index in the scope list, and ParentId is the Id of the row that led
    /// here, null for host rows.
    /// </summary>
    sealed record ScopeRow(int Id, int? ParentId, string Scope, string ProviderType, bool Opaque)
    {
        /// <summary>
        /// Visit overwrites this with found, missing, opaque-found or opaque-missing once the
        /// provider's search returns.
        /// </summary>
        public string Outcome { get; set; } = "pending";
    }

    sealed class Lookup
    {
        readonly object _key;
        readonly ThemeVariant _theme;
        readonly Action _check;
        readonly List<ScopeRow> _scopes = [];
        /// <summary>
        /// Holds providers on the current recursion path, compared by reference; Visit removes each
        /// in a finally block, so a provider reached along two separate paths is allowed and only
        /// re-entry counts as a cycle.
        /// </summary>
        readonly HashSet<IResourceNode> _active = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Set only by a direct dictionary hit or an opaque provider hit, and later hits overwrite
        /// it.
        /// </summary>
        ScopeRow? _winner;
        int _steps;
        /// <summary>
        /// Counts hosts entered; also numbers the ancestor scope names and is reported as
        /// hostsVisited.
        /// </summary>
        int _ancestors;

        public Lookup(object key, ThemeVariant theme, Action check)
        {
            _key = key;
            _theme = theme;
            _check = check;
        }

        internal Result Run(IResourceHost node)
        {
            HashSet<IResourceHost> ancestors = new(ReferenceEqualityComparer.Instance);
            IResourceHost? current = node;
            object? value = null;
            bool found = false;

            while (current is not null)
            {
                Step();
                // Checked before the host is added, so this caps hosts rather than detecting a
                // repeat.
                if (_ancestors == MaximumAncestors)
                    throw new McpUiResourceResolver.ResourceResolutionException("UI_RESOURCE_LOOKUP_LIMIT");
                if (!ancestors.Add(current))
                    throw new McpUiResourceResolver.ResourceResolutionException("UI_RESOURCE_LOOKUP_CYCLE");

                // The first host is named "node" and later ones "ancestor/1", "ancestor/2" and so
                // on.
                var scope = _ancestors == 0 ? "node" : "ancestor/" + _ancestors;
                ++_ancestors;
                if (Visit(current, scope, null, 0, out value))
                {
                    found = true;
                    break;
                }

                Step();
                // The walk stops, with found false, when the host is not an IStyleHost or its
                // styling parent is not an IResourceHost.
                current = (current as IStyleHost)?.StylingParent as IResourceHost;
                Step();
            }

            Step();
            // An opaque winner leaves this false, so the trace reports a winner while the Result
            // withholds WinningScope.
            var winnerBoundaryEstablished = _winner is not null && !_winner.Opaque;
            return new(
                found,
                found ? value : null,
                winnerBoundaryEstablished ? _winner!.Scope : null,
                winnerBoundaryEstablished,
                _winner?.Scope,
                new
                {
                    strategy = "controlled-lookup",
                    scopes = _scopes,
                    winningScopeId = _winner?.Id,
                    scopesVisited = _scopes.Count,
                    hostsVisited = _ancestors,
                    stepsVisited = _steps,
                    maxScopes = MaximumScopes,
                    maxDepth = MaximumDepth,
                    maxHosts = MaximumAncestors,
                    maxSteps = MaximumSteps,
                    winningScopeEstablished = _winner is not null,
                    winningProviderOpaque = _winner?.Opaque == true,
                    stepLimitHit = false,
                    localResultCacheHit = false,
                    cache = "one-controlled-lookup; live-order; request-local-scope-ids"
                });
        }

        /// <summary>
        /// directImplementation lets a caller force the kind, as for host styles treated as Styles
        /// or the compact dictionary treated as a Dictionary.
        /// </summary>
        bool Visit(IResourceNode provider, string scope, int? parent, int depth, out object? value,
            McpAvalonia12ResourceStorage.Kind? directImplementation = null)
        {
            Step();
            // Both limits are checked before the row is added, so a failed visit leaves no row
            // behind.
            if (_scopes.Count == MaximumScopes || depth > MaximumDepth)
                throw new McpUiResourceResolver.ResourceResolutionException("UI_RESOURCE_LOOKUP_LIMIT");
            if (!_active.Add(provider))
                throw new McpUiResourceResolver.ResourceResolutionException("UI_RESOURCE_LOOKUP_CYCLE");

            try
            {
                var kind = directImplementation ?? McpAvalonia12ResourceStorage.LookupKind(provider);
                // The Id is the list count before the add, which keeps Id equal to the row's
                // index.
                var row = new ScopeRow(_scopes.Count, parent, scope,
                    McpUiSafeValue.TypeName(provider.GetType(), true),
                    kind == McpAvalonia12ResourceStorage.Kind.Opaque);
                _scopes.Add(row);
                var found = kind switch
                {
                    McpAvalonia12ResourceStorage.Kind.Dictionary => Dictionary((ResourceDictionary)provider, row, depth, out value),
                    McpAvalonia12ResourceStorage.Kind.StyledElement => Element((StyledElement)provider, row, depth, out value),
                    McpAvalonia12ResourceStorage.Kind.Application => ApplicationResources((Avalonia.Application)provider, row, depth, out value),
                    McpAvalonia12ResourceStorage.Kind.Styles => StylesResources((Styles)provider, row, depth, out value),
                    McpAvalonia12ResourceStorage.Kind.Style => StyleResources((Avalonia.Styling.StyleBase)provider, row, depth, out value),
                    McpAvalonia12ResourceStorage.Kind.Fluent => Fluent((FluentTheme)provider, row, depth, out value),
                    McpAvalonia12ResourceStorage.Kind.ResourceInclude or McpAvalonia12ResourceStorage.Kind.StyleInclude => Include(provider, row, depth, out value),
                    _ => Opaque(provider, row, out value)
                };
                Step();
                row.Outcome = row.Opaque ? found ? "opaque-found" : "opaque-missing" : found ? "found" : "missing";
                return found;
            }
            finally
            {
                _ = _active.Remove(provider);
            }
        }

        /// <summary>
        /// Search order is the dictionary's own entries, then its theme dictionaries, then merged
        /// dictionaries from last to first.
        /// </summary>
        bool Dictionary(ResourceDictionary dictionary, ScopeRow row, int depth, out object? value)
        {
            Step();
            var direct = dictionary.TryGetValue(_key, out value);
            Step();
            if (direct)
            {
                _winner = row;
                return true;
            }

            if (McpAvalonia12ResourceStorage.DictionaryThemes(dictionary) is not null)
            {
                Step();
                // With no theme or the Default theme, only the "default" theme dictionary is tried
                // below.
                var requested = _theme is not null && _theme != ThemeVariant.Default;
                Step();
                if (requested)
                {
                    // For a requested variant V whose InheritVariant is W, the order is V as
                    // "requested", W as "inherited/0", W's parent as "inherited/1", and finally
                    // Default.
                    if (Theme(dictionary, _theme!, row, "requested", depth, out value))
                        return true;

                    var variant = _theme!.InheritVariant;
                    // Reference comparison catches an InheritVariant chain that loops back on
                    // itself.
                    HashSet<ThemeVariant> seenVariants = new(ReferenceEqualityComparer.Instance);
                    var ancestor = 0;
                    while (variant is not null)
                    {
                        Step();
                        if (!seenVariants.Add(variant))
                            throw new McpUiResourceResolver.ResourceResolutionException("UI_RESOURCE_LOOKUP_CYCLE");
                        if (Theme(dictionary, variant, row, "inherited/" + ancestor++, depth, out value))
                            return true;
                        variant = variant.InheritVariant;
                    }
                }
                if (Theme(dictionary, ThemeVariant.Default, row, "default", depth, out value))
                    return true;
            }

            var children = McpAvalonia12ResourceStorage.DictionaryMerged(dictionary);
            if (children is not null)
            {
                // Walking backwards lets later merged dictionaries win; with three entries the
                // order is merged/2, merged/1, merged/0, and the scope keeps the original index.
                for (var index = children.Count - 1; index >= 0; --index)
                {
                    Step();
                    if (Visit((IResourceNode)children[index]!, row.Scope + "/merged/" + index, row.Id, depth + 1, out value))
                        return true;
                }
            }
            // Cleared explicitly so a miss reports null whatever the last child search wrote.
            value = null;
            return false;
        }

        /// <summary>
        /// Looks up one variant in the theme dictionaries and visits its provider as a child scope
        /// labelled with the edge name.
        /// </summary>
        bool Theme(ResourceDictionary dictionary, ThemeVariant variant, ScopeRow row, string edge, int depth, out object? value)
        {
            Step();
            var themes = (System.Collections.Generic.Dictionary<ThemeVariant, IThemeVariantProvider>?)
                McpAvalonia12ResourceStorage.DictionaryThemes(dictionary);
            if (themes is null)
            {
                value = null;
                return false;
            }
            bool found = themes.TryGetValue(variant, out var provider);
            Step();
            if (found)
                return Visit(provider!, row.Scope + "/theme/" + edge, row.Id, depth + 1, out value);
            value = null;
            return false;
        }

        /// <summary>
        /// The element's own resources are searched before its styles, and the styles are visited
        /// as a Styles node.
        /// </summary>
        bool Element(StyledElement element, ScopeRow row, int depth, out object? value)
        {
            var resources = McpAvalonia12ResourceStorage.HostResources(element);
            if (resources is not null && Visit(resources, row.Scope + "/resources", row.Id, depth + 1, out value))
                return true;

            var styles = McpAvalonia12ResourceStorage.HostStyles(element);
            if (styles is not null && Visit(styles, row.Scope + "/styles", row.Id, depth + 1, out value, McpAvalonia12ResourceStorage.Kind.Styles))
                return true;
            value = null;
            return false;
        }

        bool ApplicationResources(Avalonia.Application application, ScopeRow row, int depth, out object? value)
        {
            var resources = McpAvalonia12ResourceStorage.HostResources(application);
            if (resources is not null && Visit(resources, row.Scope + "/resources", row.Id, depth + 1, out value))
                return true;
            Step();
            // Unlike a control's styles, the application's Styles is visited without a null check
            // once its resources miss.
            var styles = application.Styles;
            Step();
            return Visit(styles, row.Scope + "/styles", row.Id, depth + 1, out value, McpAvalonia12ResourceStorage.Kind.Styles);
        }

        bool StylesResources(Styles styles, ScopeRow row, int depth, out object? value)
        {
            var resources = McpAvalonia12ResourceStorage.StylesResources(styles);
            if (resources is not null && Visit(resources, row.Scope + "/resources", row.Id, depth + 1, out value))
                return true;

            var children = McpAvalonia12ResourceStorage.StylesChildren(styles);
            // Children are searched last to first, so later styles win over earlier ones.
            for (var index = children.Count - 1; index >= 0; --index)
            {
                Step();
                if (Visit((IResourceNode)children[index]!, row.Scope + "/child/" + index, row.Id, depth + 1, out value))
                    return true;
            }
            value = null;
            return false;
        }

        bool StyleResources(Avalonia.Styling.StyleBase style, ScopeRow row, int depth, out object? value)
        {
            var resources = McpAvalonia12ResourceStorage.StyleResources(style);
            if (resources is not null && Visit(resources, row.Scope + "/resources", row.Id, depth + 1, out value))
                return true;

            var children = McpAvalonia12ResourceStorage.StyleChildren(style);
            if (children is not null)
            {
                // Unlike Styles, a style's nested children are searched in forward order from
                // index 0.
                for (var index = 0; index < children.Count; ++index)
                {
                    Step();
                    if (Visit((IResourceNode)children[index]!, row.Scope + "/child/" + index, row.Id, depth + 1, out value))
                        return true;
                }
            }
            value = null;
            return false;
        }

        bool Fluent(FluentTheme fluent, ScopeRow row, int depth, out object? value)
        {
            // The compact dictionary is searched first, as a Dictionary, only when density is
            // Compact; otherwise the theme is searched like any Styles node under the same row.
            if (McpAvalonia12ResourceStorage.FluentDensity(fluent) == DensityStyle.Compact &&
                Visit(McpAvalonia12ResourceStorage.FluentCompact(fluent), row.Scope + "/compact",
                    row.Id, depth + 1, out value, McpAvalonia12ResourceStorage.Kind.Dictionary))
                return true;
            return StylesResources(fluent, row, depth, out value);
        }

        bool Include(IResourceNode include, ScopeRow row, int depth, out object? value)
        {
            // An include still loading counts as a miss without reading Loaded.
            if (McpAvalonia12ResourceStorage.IncludeLoading(include))
            {
                value = null;
                return false;
            }
            Step();
            // Only ResourceInclude and StyleInclude are expected here; any other type throws the
            // unavailable code.
            IResourceNode? loaded = include switch
            {
                ResourceInclude resource => resource.Loaded,
                StyleInclude style => style.Loaded,
                _ => throw new McpUiResourceResolver.ResourceResolutionException(
                        "UI_RESOURCE_RESOLUTION_UNAVAILABLE")
            };
            Step();
            return Visit(loaded!, row.Scope + "/loaded", row.Id, depth + 1, out value);
        }

        /// <summary>
        /// The provider's own TryGetResource is used with the key and theme, so nothing inside it
        /// is traced; a hit makes this opaque row the winner.
        /// </summary>
        bool Opaque(IResourceNode provider, ScopeRow row, out object? value)
        {
            Step();
            var found = provider.TryGetResource(_key, _theme, out value);
            Step();
            if (found)
                _winner = row;
            return found;
        }

        void Step()
        {
            // The check action runs before the counter is tested, so it sees every step, including
            // the one that exceeds the limit.
            _check();
            if (_steps++ == MaximumSteps)
                throw new McpUiResourceResolver.ResourceResolutionException("UI_RESOURCE_LOOKUP_LIMIT");
        }
    }
}
