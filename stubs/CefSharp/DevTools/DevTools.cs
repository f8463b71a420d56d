// Stand-in for CefSharp's DevTools protocol client (not served here): there is no browser to attach it to.
using CefSharp.DevTools.Emulation;
using CefSharp.DevTools.Runtime;

namespace CefSharp.DevTools
{
    public sealed class DevToolsClient : IDisposable
    {
        private DevToolsClient() { }

        /// <summary>
        /// Both throw here, and the constructor is private, so no client exists; CefSharp returns
        /// the Emulation and Runtime domain clients.
        /// </summary>
        public EmulationClient Emulation => throw Cef.NotInitialized();
        public RuntimeClient Runtime => throw Cef.NotInitialized();

        public void Dispose() { }
    }

    public class DevToolsMethodResponse;
}

namespace CefSharp.DevTools.Emulation
{
    public sealed class EmulationClient
    {
        private EmulationClient() { }

        public Task<DevToolsMethodResponse> SetEmulatedMediaAsync(string? media = null) =>
            Task.FromException<DevToolsMethodResponse>(Cef.NotInitialized());
    }
}

namespace CefSharp.DevTools.Runtime
{
    public sealed class RuntimeClient
    {
        private RuntimeClient() { }

        public Task<EvaluateResponse> EvaluateAsync(string expression, bool? returnByValue = null, bool? awaitPromise = null) =>
            Task.FromException<EvaluateResponse>(Cef.NotInitialized());
    }

    public sealed class EvaluateResponse : DevToolsMethodResponse
    {
        public RemoteObject Result { get; init; } = new();
        public ExceptionDetails? ExceptionDetails { get; init; }
    }

    public sealed class RemoteObject
    {
        public object? Value { get; init; }
        public string? Description { get; init; }
    }

    public sealed class ExceptionDetails
    {
        public string Text { get; init; } = "";
        public RemoteObject? Exception { get; init; }
    }
}
