/*
 * Loads the built Windows browser plug-in through its own AssemblyLoadContext, locates its factory
 * and runtime manager by name through reflection, and checks how an engine behaves when CEF cannot
 * initialise. PluginPath finds the plug-in's build output by walking up to the solution folder.
 * PluginContext resolves the plug-in's private dependencies and hands the shared contracts back to
 * the default context. Invoke unwraps reflection errors so that assertions see the real exception
 * types.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using CallaVia.Studio.Browser;
using CallaVia.Studio.Core;
using Xunit;

namespace CallaVia.Studio.Tests.BrowserWindows;

public class BrowserPluginTests
{
    /// <summary>
    /// Used both as the assembly file name and as the namespace prefix of the types looked up by
    /// reflection.
    /// </summary>
    private const string Platform = "CallaVia.Studio.Browser.Windows";

    // The plug-in's own build output: the files the app copies into its cefsharp/ folder.
    private static string PluginPath()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "CallaVia.Studio.sln"))) root = root.Parent!;
        // Reuses the last two folder names of the test output, so that the plug-in is taken from
        // the matching configuration and framework folder.
        return Path.Combine(root.FullName, "022_CallaViaStudioBrowserWindows", "bin",
            output.Parent!.Name, output.Name, Platform + ".dll");
    }

    // Loads the plug-in as the app's loader does: its own context, with the shared contracts
    // (Browser, Core, the framework) taken from the default one.
    private sealed class PluginContext(string path) : AssemblyLoadContext("browser-plugin-test")
    {
        /// <summary>
        /// The resolver works from the plug-in's .deps.json, whose presence the test asserts before
        /// loading.
        /// </summary>
        private readonly AssemblyDependencyResolver _resolver = new(path);

        protected override Assembly? Load(AssemblyName name)
        {
            // Returning null hands the load to the default context. Types from these assemblies
            // are then the same in the test and in the plug-in, which is what lets the engine be
            // treated as IBrowserEngine.
            if (name.Name is null or "CallaVia.Studio.Browser" or "CallaVia.Studio.Core" or "System" or "netstandard" or "mscorlib" ||
                name.Name.StartsWith("System.", StringComparison.Ordinal))
                return null;
            // A name the plug-in's dependency file cannot resolve also falls back to the default
            // context.
            return _resolver.ResolveAssemblyToPath(name) is { } resolved ? LoadFromAssemblyPath(resolved) : null;
        }
    }

    private static object? Invoke(MethodInfo method, params object?[]? arguments)
    {
        // The target is null, so only static methods can be called this way.
        try { return method.Invoke(null, arguments); }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrows the inner exception with its own stack trace; the following throw is never
            // reached and only ends the catch block for the language.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    [Fact]
    public async Task LoaderFindsTheFactoryByNameAndTheEngineCannotStartWithoutCef()
    {
        var path = PluginPath();
        Assert.True(File.Exists(Path.ChangeExtension(path, ".deps.json")));
        var assembly = new PluginContext(path).LoadFromAssemblyPath(path);
        var factory = assembly.GetType(Platform + ".CefBrowserFactory", throwOnError: true)!;
        // The overload is chosen by its exact parameter types, so another Create overload cannot
        // make the lookup ambiguous.
        var create = factory.GetMethod("Create", [typeof(string), typeof(int), typeof(int), typeof(int)])!;
        var configure = factory.GetMethod("ConfigureStorage", [typeof(string), typeof(string)])!;
        var createDocument = factory.GetMethod("CreateDocumentRendererAsync")!;
        var shutdown = assembly.GetType(Platform + ".CefRuntimeManager", throwOnError: true)!
            .GetMethod("ShutdownProcessAsync", Type.EmptyTypes)!;

        var root = Directory.CreateTempSubdirectory("cef-plugin-").FullName;
        try
        {
            var cache = Path.Combine(root, "Browser", "Cef");
            // Storage is configured before the engine is created, and the cache folder later
            // exists even though the start failed.
            Invoke(configure, cache, Path.Combine(root, "Browser", "Logs"));

            // The engine crosses the context boundary as the shared contract.
            using var engine = Assert.IsAssignableFrom<IBrowserEngine>(Invoke(create, "about:blank", 640, 360, 30));
            // The start failure's message carries the CEF initialisation result, and the engine
            // stays not running.
            Assert.Contains("Cef.Initialize=false", Assert.Throws<InvalidOperationException>(engine.Start).Message);
            Assert.False(engine.IsRunning);
            Assert.True(Directory.Exists(cache));
            // The engine also exposes capture-route telemetry, which records the failed
            // initialisation as the reason for the fallback.
            var route = ((ICaptureRouteTelemetrySource)engine).GetCaptureRouteSnapshot();
            Assert.Equal(CaptureRouteStatus.Failed, route.Status);
            Assert.Equal(CaptureFallbackReason.InitializationFailed, route.FallbackReason);

            // The failure is kept: a second start reports it again rather than retrying CEF.
            Assert.Throws<InvalidOperationException>(engine.Start);
            // Creating a document renderer in this environment faults with DllNotFoundException;
            // the task comes back through Invoke and is cast before awaiting.
            await Assert.ThrowsAsync<DllNotFoundException>(() => (Task<IBrowserDocumentRenderer>)Invoke(
                createDocument, new Dictionary<string, byte[]>(), false, CancellationToken.None)!);
            // A runtime that failed stays retained: shutdown reports the failure.
            await Assert.ThrowsAsync<InvalidOperationException>(() => (Task)Invoke(shutdown)!);
        }
        finally
        {
            // Runs even when an assertion fails, so the temporary cache and log folders are always
            // removed.
            Directory.Delete(root, recursive: true);
        }
    }
}
