/*
 * Loads the backend for the current operating system once per process and exposes it as Current.
 * On Linux and macOS the assembly is loaded from the base directory with Assembly.LoadFrom. On
 * Windows it goes through a private load context rooted at the screen-capture folder. That context
 * gives the plugin the app's own contract and core assemblies, and it binds the WinRT assemblies
 * in the default context after checking their identity and SHA-256 bytes. It rejects any managed
 * or native dependency that resolves outside the plugin folder.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;

namespace CallaVia.Studio.ScreenCapture;

public static class ScreenCapturePlatformLoader
{
    /// <summary>
    /// Lazy runs Load at most once even under concurrent access, and a load exception is cached and
    /// rethrown on each later read of Current.
    /// </summary>
    private static readonly Lazy<IScreenCapturePlatform> Platform = new(Load);

    public static IScreenCapturePlatform Current => Platform.Value;

    private static IScreenCapturePlatform Load()
    {
        string? platformName = OperatingSystem.IsWindows()
            ? "Windows"
            : OperatingSystem.IsLinux()
                ? "Linux"
                : OperatingSystem.IsMacOS()
                    ? "Mac"
                    : null;
        // On any other operating system, Current yields null rather than throwing.
        if (platformName is null) return null!;

        string assemblyName = $"CallaVia.Studio.ScreenCapture.{platformName}";
        // The Windows backend exposes a ScreenCaptureFactory type; the others expose
        // ScreenCapturePlatform, e.g. CallaVia.Studio.ScreenCapture.Linux.ScreenCapturePlatform.
        string typeName = platformName == "Windows"
            ? $"{assemblyName}.ScreenCaptureFactory"
            : $"{assemblyName}.ScreenCapturePlatform";
        string assemblyPath = platformName == "Windows"
            ? Path.Combine(AppContext.BaseDirectory, "screen-capture", $"{assemblyName}.dll")
            : Path.Combine(AppContext.BaseDirectory, $"{assemblyName}.dll");
        try
        {
            if (platformName == "Windows")
                return LoadWindowsBackend(assemblyPath);
            var assembly = Assembly.LoadFrom(assemblyPath);
            var type = assembly.GetType(typeName, throwOnError: true)!;
            return (IScreenCapturePlatform)Activator.CreateInstance(type)!;
        }
        catch (Exception ex)
        {
            // Every load failure, including the Windows path and manifest checks, surfaces as this
            // exception with the original as its inner exception.
            throw new InvalidOperationException($"Screen capture platform could not be loaded: {assemblyName}.", ex);
        }
    }

    internal static IScreenCapturePlatform LoadWindowsBackend(string assemblyPath)
    {
        // Checked before touching the disk: a relative path, or a name differing in any character
        // or in case, is refused.
        if (!Path.IsPathFullyQualified(assemblyPath) ||
            !string.Equals(Path.GetFileName(assemblyPath),
                "CallaVia.Studio.ScreenCapture.Windows.dll", StringComparison.Ordinal))
            throw new ArgumentException(
                "Capture backend requires its exact fully qualified assembly path.",
                nameof(assemblyPath));
        // Normalizing removes segments such as "..", so the plugin directory derived from this
        // path is canonical.
        string fullPath = Path.GetFullPath(assemblyPath);
        if (!File.Exists(fullPath)) throw new FileNotFoundException("Capture plugin payload is missing.", fullPath);
        // The dependency resolver in the load context reads this manifest to map each dependency
        // to a file in the payload.
        string deps = Path.ChangeExtension(fullPath, ".deps.json");
        if (!File.Exists(deps))
            throw new FileNotFoundException("Capture plugin dependency manifest is missing.", deps);

        var context = new ScreenCapturePluginLoadContext(fullPath);
        Type type = context.LoadFromAssemblyPath(fullPath)
            .GetType("CallaVia.Studio.ScreenCapture.Windows.ScreenCaptureFactory", throwOnError: true)!;
        // The as-cast yields null if the plugin's type implements some other copy of the contract,
        // which then becomes an error here instead of an invalid cast.
        return Activator.CreateInstance(type) as IScreenCapturePlatform ??
            throw new InvalidOperationException("Capture plugin returned an incompatible platform contract.");
    }
}

/// <summary>Shares contracts with the app and keeps native capture libraries in the plugin.</summary>
internal sealed class ScreenCapturePluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    /// <summary>
    /// The trailing separator keeps a sibling folder such as "screen-capture2" from passing the
    /// prefix test against "screen-capture".
    /// </summary>
    private readonly string _pluginDirectory;
    /// <summary>
    /// Static, so WinRT binding from every plugin context is serialized in the default context.
    /// </summary>
    private static readonly Lock WinRtGate = new();

    internal ScreenCapturePluginLoadContext(string pluginAssemblyPath)
        : base("CallaVia.ScreenCapture.Plugin", isCollectible: false)
    {
        _pluginDirectory = Path.GetDirectoryName(Path.GetFullPath(pluginAssemblyPath)) +
            Path.DirectorySeparatorChar;
        _resolver = new AssemblyDependencyResolver(pluginAssemblyPath);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        string? name = assemblyName.Name;
        // Handing back the host's assemblies makes the plugin's interface types identical to the
        // app's, which the cast in LoadWindowsBackend depends on.
        if (name == "CallaVia.Studio.ScreenCapture")
            return typeof(IScreenCapturePlatform).Assembly;
        if (name == "CallaVia.Studio.Core")
            return typeof(Core.GpuDeviceProvider).Assembly;
        // These WinRT lifetime assemblies keep process-global identity state.
        if (name is "WinRT.Runtime" or "Microsoft.Windows.SDK.NET")
            return LoadSharedWinRt(assemblyName);
        // Returning null defers to the default context, so framework assemblies come from the
        // shared runtime.
        if (name is null || name.StartsWith("System.", StringComparison.Ordinal) ||
            name is "System" or "netstandard" or "mscorlib")
            return null;
        string? resolved = _resolver.ResolveAssemblyToPath(assemblyName);
        if (resolved is not null)
        {
            // Even a manifest-resolved path must stay inside the payload folder.
            RequirePayloadPath(resolved);
            return LoadFromAssemblyPath(resolved);
        }
        // These interop libraries are required, so a missing one fails here instead of deferring
        // to the default context.
        if (name.StartsWith("Vortice.", StringComparison.Ordinal) ||
            name.StartsWith("SharpGen.", StringComparison.Ordinal))
            throw new FileNotFoundException($"Private capture dependency is missing: {name}.");
        // Satellite resource dependencies are optional; logic-only plugins intentionally omit
        // resource DLLs, and failing here can abort native frame-pool delegate construction.
        return null;
    }

    private Assembly LoadSharedWinRt(AssemblyName name)
    {
        if (name.Name == "Microsoft.Windows.SDK.NET")
        {
            // Binds WinRT.Runtime first so it passes the same checks; the recursion stops because
            // the inner name differs.
            LoadSharedWinRt(new AssemblyName("WinRT.Runtime"));
        }
        string path = _resolver.ResolveAssemblyToPath(name) ??
            throw new FileNotFoundException("Capture payload has no WinRT dependency.", name.Name);
        RequirePayloadPath(path);
        // The lock covers the lookup, the possible load and every check, so two callers cannot
        // both load a copy.
        using var lockScope = WinRtGate.EnterScope();
        // Reuses a copy that is already loaded, matching the simple name without regard to case.
        Assembly? loaded = AssemblyLoadContext.Default.Assemblies.FirstOrDefault(assembly =>
            string.Equals(assembly.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));
        loaded ??= AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
        bool sameFullIdentity = string.Equals(AssemblyName.GetAssemblyName(path).FullName,
            loaded.FullName, StringComparison.Ordinal);
        bool sameContext = ReferenceEquals(AssemblyLoadContext.Default,
            AssemblyLoadContext.GetLoadContext(loaded));
        // An empty Location means the assembly has no file on disk, so its bytes could not be
        // compared.
        if (!sameFullIdentity || !sameContext || string.IsNullOrEmpty(loaded.Location))
            throw new FileLoadException(
                "The process WinRT runtime does not match the capture payload.", path);
        using var requestedStream = File.OpenRead(path);
        using var loadedStream = File.OpenRead(loaded.Location);
        // Matching names and versions are not enough; the payload file and the loaded file must
        // have identical contents.
        if (!SHA256.HashData(requestedStream).AsSpan().SequenceEqual(
                SHA256.HashData(loadedStream)))
            throw new FileLoadException(
                "The process WinRT runtime bytes do not match the capture payload.", path);
        return loaded;
    }

    private void RequirePayloadPath(string path)
    {
        // Comparison ignores case on Windows, where paths are case-insensitive, and is exact
        // elsewhere.
        if (!Path.GetFullPath(path).StartsWith(
                _pluginDirectory, OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new FileLoadException(
                "Capture dependency resolved outside its private payload.", path);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        string? path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // Returning zero lets the runtime fall back to its default native probing.
        if (path is null) return nint.Zero;
        RequirePayloadPath(path);
        return LoadUnmanagedDllFromPath(path);
    }
}
