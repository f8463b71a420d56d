/*
 * Keeps a lock-guarded map from filter id to descriptor, seeded with the built-in color correction
 * filter, and turns saved filter configurations into instances ready for evaluation. Register
 * checks the boxed type of each parameter default before storing, and a later registration under
 * the same id replaces the earlier one. CreateInstance layers a configuration's settings over the
 * descriptor defaults, and BuildChain does this for a list while keeping its order.
 */
using CallaVia.Studio.Domain.Filters;

namespace CallaVia.Studio.Engine.Filters;

public sealed class FilterRegistry
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, IFilterDescriptor> _descriptors = new(StringComparer.Ordinal);

    /// <summary>
    /// A shared instance; each registry created with new gets its own separate map holding just the
    /// built-ins.
    /// </summary>
    public static FilterRegistry Instance { get; } = new();

    public FilterRegistry()
    {
        RegisterBuiltIns();
    }

    private void RegisterBuiltIns()
    {
        Register(new BuiltIn.ColorCorrectionFilterDescriptor());
    }

    public void Register(IFilterDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        if (string.IsNullOrEmpty(descriptor.Id))
            throw new ArgumentException("Filter descriptor must have a non-empty Id.", nameof(descriptor));

        // Each parameter kind expects a specific boxed CLR type for its Default:
        // Float/Int/Enum -> double, Bool -> bool, Color/Text/FilePath -> string.
        // Reject mismatches at registration time.
        foreach (var p in descriptor.Parameters)
        {
            if (!IsDefaultTypeValid(p))
                throw new ArgumentException(
                    $"Filter '{descriptor.Id}' parameter '{p.Key}': Default is {p.Default?.GetType().Name ?? "null"}, " +
                    $"expected {ExpectedClr(p.Type)} for {p.Type}.",
                    nameof(descriptor));
        }

        lock (_lock)
        {
            // Only the map update is locked; the validation above runs outside the lock.
            _descriptors[descriptor.Id] = descriptor;
        }
    }

    /// <summary>
    /// Any enum value outside these seven cases falls to false, so a parameter of such a type
    /// cannot be registered.
    /// </summary>
    private static bool IsDefaultTypeValid(FilterParameter p) => p.Type switch
    {
        FilterParameterType.Float or FilterParameterType.Int or FilterParameterType.Enum =>
            p.Default is double,
        FilterParameterType.Bool => p.Default is bool,
        FilterParameterType.Color or FilterParameterType.Text or FilterParameterType.FilePath =>
            p.Default is string,
        _ => false,
    };

    private static string ExpectedClr(FilterParameterType t) => t switch
    {
        FilterParameterType.Bool => "bool",
        FilterParameterType.Color or FilterParameterType.Text or FilterParameterType.FilePath => "string",
        _ => "double", // Float, Int, Enum
    };

    public IFilterDescriptor? Get(string id)
    {
        lock (_lock)
        {
            return _descriptors.TryGetValue(id, out var d) ? d : null;
        }
    }

    public IReadOnlyList<IFilterDescriptor> All()
    {
        lock (_lock)
        {
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // register filters.
            return new List<IFilterDescriptor>(_descriptors.Values);
        }
    }

    public IFilterInstance? CreateInstance(FilterConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        var descriptor = Get(config.Id);
        if (descriptor == null)
            return null;

        // Keys compare ordinally, so a setting whose key differs only in case from a parameter is
        // stored as a separate entry.
        var effective = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var p in descriptor.Parameters)
            effective[p.Key] = p.Default;

        // Overrides are stored as-is, without the type check Register applies: an unknown key is
        // kept, and a value of the wrong type makes the typed getters return their fallback.
        foreach (var (key, value) in config.Settings)
            effective[key] = value;

        return new FilterInstance(descriptor, config.Enabled, effective);
    }

    public IReadOnlyList<IFilterInstance> BuildChain(IReadOnlyList<FilterConfig> configs)
    {
        if (configs == null || configs.Count == 0)
            return Array.Empty<IFilterInstance>();

        var chain = new List<IFilterInstance>(configs.Count);
        foreach (var config in configs)
        {
            // Configurations for unregistered ids are dropped, so the chain can be shorter than
            // the input.
            var instance = CreateInstance(config);
            if (instance != null)
                chain.Add(instance);
        }

        return chain;
    }
}
