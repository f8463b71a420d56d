/*
 * Loads a platform-specific browser plugin assembly into its own load context on first use and
 * calls its factory methods through reflection. A plugin exists only for x64 Windows or Linux. On
 * other platforms the binding is null, so Create returns null and document rendering throws. Gate
 * guards the lazy load and the closing flag, so no engine or renderer can be created once
 * ShutdownAsync has run. Shutdown calls into the plugin only when it was already loaded.
 * Reflection wrappers are removed, so callers see the plugin's own exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Browser;

namespace CallaVia.Studio.Services;

internal sealed class BrowserPluginLoadContext(string pluginAssemblyPath) : AssemblyLoadContext("CallaVia.Browser.Plugin")
{
    private readonly AssemblyDependencyResolver _resolver = new(pluginAssemblyPath);
    /// <summary>
    /// Contract and framework assemblies return null so they come from the default context; that
    /// keeps interface types such as IBrowserEngine identical on both sides, which the casts below
    /// depend on.
    /// </summary>
    private static bool IsShared(string? name) => name is "CallaVia.Studio.Browser" or "CallaVia.Studio.Core" ||
                                                    name is null || name.StartsWith("System.", StringComparison.Ordinal) ||
                                                    name is "System" or "netstandard" or "mscorlib";
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        if (IsShared(assemblyName.Name)) return null;
        // The resolver reads the plugin's dependency manifest next to its path; unresolved names
        // return null and fall back to default loading.
        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        return path is null ? null : LoadFromAssemblyPath(path);
    }
    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        // IntPtr.Zero leaves native library lookup to the default probing.
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        return path is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
    }
}

internal static class BrowserEnginePlugin
{
    private static readonly Lock Gate = new();
    /// <summary>
    /// Lazy loads once under its default thread-safe mode; an exception from Load is cached and
    /// rethrown by every later Value read.
    /// </summary>
    private static readonly Lazy<Binding?> Plugin = new(Load);
    /// <summary>
    /// Set once by ShutdownAsync and never reset.
    /// </summary>
    private static bool _closing;

    internal static Task<IBrowserDocumentRenderer> CreateDocumentRendererAsync(
        IReadOnlyDictionary<string, byte[]> resources,
        bool trustedScripts,
        CancellationToken cancellationToken)
    {
        MethodInfo method;
        lock (Gate)
        {
            if (_closing)
                throw new InvalidOperationException("Browser creation is closed during application shutdown.");
            var plugin = Plugin.Value;
            // CreateDocument can be null because Load does not require that method.
            method = plugin?.CreateDocument ??
                     throw new PlatformNotSupportedException("Offline document rendering is unavailable on this platform.");
        }
        // The call runs outside the lock; a result of another type makes the cast yield null and
        // throws.
        return Invoke(method, [resources, trustedScripts, cancellationToken]) as Task<IBrowserDocumentRenderer> ??
               throw new InvalidOperationException("Browser plugin returned an incompatible document renderer.");
    }

    internal static bool IsSupported => PlatformAssemblyName(
        OperatingSystem.IsWindows(),
        OperatingSystem.IsLinux(),
        RuntimeInformation.ProcessArchitecture) is not null;

    /// <summary>
    /// x64 with exactly one of windows or linux picks a name; both, neither or any other
    /// architecture, e.g. Arm64 Linux, gives null.
    /// </summary>
    internal static string? PlatformAssemblyName(bool windows, bool linux, Architecture architecture)
        => architecture != Architecture.X64 || windows == linux ? null
            : windows ? "CallaVia.Studio.Browser.Windows" : "CallaVia.Studio.Browser.Linux";

    internal static IBrowserEngine? Create(string url, int width, int height, int fps)
    {
        Binding? plugin;
        lock (Gate)
        {
            if (_closing)
                throw new InvalidOperationException("Browser creation is closed during application shutdown.");
            plugin = Plugin.Value;
        }
        if (plugin is null) return null;
        return Invoke(plugin.Create, [url, width, height, fps]) as IBrowserEngine ??
               throw new InvalidOperationException("Browser plugin returned an incompatible engine.");
    }

    internal static Task ShutdownAsync()
    {
        MethodInfo? method;
        lock (Gate)
        {
            _closing = true;
            // IsValueCreated avoids loading the plugin only to shut it down; after a failed load
            // it stays false, so a completed task is returned.
            method = Plugin.IsValueCreated ? Plugin.Value?.Shutdown : null;
        }
        // The null-coalescing throw binds inside the second branch, so it only applies when a
        // shutdown method was invoked.
        return method is null ? Task.CompletedTask : Invoke(method, null) as Task ??
               throw new InvalidOperationException("Browser shutdown did not return its completion task.");
    }

    private static Binding? Load()
    {
        var platform = PlatformAssemblyName(
            OperatingSystem.IsWindows(),
            OperatingSystem.IsLinux(),
            RuntimeInformation.ProcessArchitecture);
        if (platform is null) return null;
        var path = Path.Combine(AppContext.BaseDirectory, "cefsharp", platform + ".dll");
        // On a supported platform a missing payload throws instead of returning null, and Lazy
        // caches that failure.
        if (!File.Exists(path)) throw new FileNotFoundException("Browser plugin payload is missing.", path);
        var context = new BrowserPluginLoadContext(path);
        var assembly = context.LoadFromAssemblyPath(path);
        var factory = assembly.GetType(platform + ".CefBrowserFactory", throwOnError: true)!;
        var create = factory.GetMethod("Create", [typeof(string), typeof(int), typeof(int), typeof(int)]) ??
                     throw new MissingMethodException(factory.FullName, "Create");
        var runtimeManager = assembly.GetType(platform + ".CefRuntimeManager", throwOnError: true)!;
        var shutdown = runtimeManager.GetMethod("ShutdownProcessAsync", Type.EmptyTypes) ??
                       throw new MissingMethodException(runtimeManager.FullName, "ShutdownProcessAsync");
        // Storage is set during loading, before any Create or renderer call can reach the factory.
        ConfigureProfileStorage(factory, LocalSyncTestLaunch.Profile);
        return new Binding(
            create,
            shutdown,
            factory.GetMethod("CreateDocumentRendererAsync"));
    }

    internal static void ConfigureProfileStorage(Type factory, LocalSyncTestProfile profile)
    {
        // A disabled profile leaves storage untouched; otherwise the cache and log folders go
        // under its DataRoot.
        if (!profile.Enabled) return;
        Invoke(factory.GetMethod("ConfigureStorage", [typeof(string), typeof(string)]) ??
               throw new MissingMethodException(factory.FullName, "ConfigureStorage"),
            [
                Path.Combine(profile.DataRoot, "Browser", "Cef"),
                Path.Combine(profile.DataRoot, "Browser", "Logs"),
            ]);
    }

    private static object? Invoke(MethodInfo method, object?[]? arguments)
    {
        // Every bound method is static, so no target instance is passed.
        try { return method.Invoke(null, arguments); }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrows the plugin's own exception with its stack trace in place of the reflection
            // wrapper.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    /// <summary>
    /// Create and Shutdown are required by Load; CreateDocument is optional.
    /// </summary>
    private sealed record Binding(MethodInfo Create, MethodInfo Shutdown, MethodInfo? CreateDocument);
}
