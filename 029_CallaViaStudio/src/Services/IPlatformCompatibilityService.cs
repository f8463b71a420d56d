using CallaVia.Studio.Domain.Draw;

namespace CallaVia.Studio.Services;

/// <summary>
/// Support for each ink tool can be changed at run time through SetInkToolSupport.
/// </summary>
public interface IPlatformCompatibilityService
{
    /// <summary>
    /// Gets the current runtime identifier (e.g., "win-x64", "win-arm64").
    /// </summary>
    string RuntimeIdentifier { get; }

    /// <summary>
    /// Checks if an ink tool is supported on the current platform.
    /// </summary>
    /// <param name="tool">The ink tool to check.</param>
    /// <returns>True if the tool is supported, false otherwise.</returns>
    bool IsInkToolSupported(InkTool tool);

    /// <summary>
    /// Sets whether an ink tool is supported on the current platform.
    /// </summary>
    /// <param name="tool">The ink tool to mark.</param>
    /// <param name="isSupported">True to mark the tool as supported, false to mark it as unsupported.</param>
    void SetInkToolSupport(InkTool tool, bool isSupported);

    /// <summary>
    /// Gets the collection of supported ink tools.
    /// </summary>
    /// <returns>An enumerable collection of supported ink tools.</returns>
    IEnumerable<InkTool> GetSupportedTools();

    /// <summary>
    /// Gets the collection of unsupported ink tools.
    /// </summary>
    /// <returns>An enumerable collection of unsupported ink tools.</returns>
    IEnumerable<InkTool> GetUnsupportedTools();
}
