/*
 * Describes a filter type: stable identity and version, display name, capability flags and its
 * ordered parameter list.
 */
namespace CallaVia.Studio.Engine.Filters;

public interface IFilterDescriptor
{
    string Id { get; }
    int Version { get; }
    string DisplayName { get; }
    FilterCapabilities Capabilities { get; }
    IReadOnlyList<FilterParameter> Parameters { get; }
}
