namespace CallaVia.Studio.Engine.Filters;

/// <summary>
/// Immutable metadata + parameter schema for a video filter type.
/// </summary>
public interface IFilterDescriptor
{
    string Id { get; }
    int Version { get; }
    string DisplayName { get; }
    FilterCapabilities Capabilities { get; }
    IReadOnlyList<FilterParameter> Parameters { get; }
}

/// <summary>
/// Min and Max are both 0 when not given.
/// </summary>
public sealed record FilterParameter(
    string Key,
    FilterParameterType Type,
    object Default,
    double Min = 0,
    double Max = 0,
    string? DisplayName = null);
