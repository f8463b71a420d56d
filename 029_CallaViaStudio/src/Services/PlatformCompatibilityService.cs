/*
 * Keeps a per-tool ink support table and computes a runtime identifier once, at construction. The
 * constructor marks every InkTool value as supported, and callers such as
 * PlatformCompatibilitySetup can then override single tools.
 */
using CallaVia.Studio.Domain.Draw;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Services;

/// <summary>
/// Platform compatibility service that handles cross-platform differences
/// for ink tool support and runtime identifier detection.
/// </summary>
public class PlatformCompatibilityService : IPlatformCompatibilityService
{
    public string RuntimeIdentifier { get; }

    /// <summary>
    /// Holds one entry per tool. The constructor adds every enum value, so lookups only miss if the
    /// enum gains values the table never saw.
    /// </summary>
    private readonly Dictionary<InkTool, bool> _toolSupport = new();

    public PlatformCompatibilityService()
    {
        RuntimeIdentifier = GetRuntimeIdentifier();
        InitializeDefaultSupport();
    }

    /// <summary>
    /// A tool with no entry counts as unsupported rather than throwing.
    /// </summary>
    public bool IsInkToolSupported(InkTool tool) => _toolSupport.GetValueOrDefault(tool, false);

    public void SetInkToolSupport(InkTool tool, bool isSupported)
    {
        _toolSupport[tool] = isSupported;
    }

    public IEnumerable<InkTool> GetSupportedTools() =>
        _toolSupport.Where(kvp => kvp.Value).Select(kvp => kvp.Key);

    public IEnumerable<InkTool> GetUnsupportedTools() =>
        _toolSupport.Where(kvp => !kvp.Value).Select(kvp => kvp.Key);

    private static string GetRuntimeIdentifier()
    {
        var arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

        // Builds an OS prefix plus the lowercased process architecture, for example Windows on X64
        // gives "win-x64". An unrecognised OS still gets a value, such as "unknown-arm64".
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) 
            ? $"win-{arch}"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) 
                ? $"osx-{arch}"
                : RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                    ? $"linux-{arch}"
                    : $"unknown-{arch}";
    }

    /// <summary>
    /// Runs during construction, so every tool reads as supported until something calls
    /// SetInkToolSupport.
    /// </summary>
    private void InitializeDefaultSupport()
    {
        // Default: all tools are supported
        foreach (var tool in Enum.GetValues<InkTool>())
        {
            _toolSupport[tool] = true;
        }
    }
}
