namespace CallaVia.Studio.Core;

/// <summary>
/// Reads the developer switches and service overrides (CALLAVIA_*) from the process environment.
/// </summary>
public static class DevelopmentEnvironment
{
    public static string? GetVariable(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        return Environment.GetEnvironmentVariable(name);
    }
}
