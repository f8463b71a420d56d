/*
 * Resolves the Cloud sync origin and holds the exceptions and ambient actor identity used around
 * Cloud steps. FromEnvironment uses the environment variable first, falls back to a JSON file
 * beside the app, and accepts only a bare HTTPS origin or a loopback HTTP origin.
 * ProjectSyncCloudActorScope keeps the current actor in async-local state that Enter sets and
 * disposal restores.
 */
using System.IO;
using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// Resolves the Cloud sync API origin for the runtime. Environment wins over
/// the bundled configuration. No origin returns null. Invalid configuration fails closed.
/// </summary>
internal static class ProjectSyncCloudEndpointOptions
{
    internal const string BaseUrlEnvironmentVariable = "CALLAVIA_CLOUD_SYNC_BASE_URL";
    private const string BundledConfigurationFileName = "callavia.environment.json";

    public static Uri? FromEnvironment(
        Func<string, string?>? readEnvironment = null,
        Func<string?>? readBundledBaseUrl = null)
    {
        // Both sources can be replaced through the parameters; by default the process environment
        // and the bundled file are read.
        readEnvironment ??= Environment.GetEnvironmentVariable;
        // The bundled file is consulted only when the variable is null. An empty value is not
        // null, fails Uri.TryCreate and throws rather than falling back.
        var configured = readEnvironment(BaseUrlEnvironmentVariable)
            ?? (readBundledBaseUrl ?? ReadBundledBaseUrl)();
        if (configured is null) return null;
        if (!Uri.TryCreate(configured, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrWhiteSpace(uri.Host)
            || uri.AbsolutePath != "/"
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
        {
            throw new InvalidOperationException(
                "CALLAVIA_CLOUD_SYNC_BASE_URL or callavia.environment.json must contain a Cloud HTTPS origin or loopback HTTP origin.");
        }
        return uri;
    }

    private static string? ReadBundledBaseUrl()
    {
        var path = Path.Combine(AppContext.BaseDirectory, BundledConfigurationFileName);
        // A missing file means no origin, unlike a malformed file, which throws.
        if (!File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException($"{BundledConfigurationFileName} must contain a JSON object.");
            // A missing section also means no origin, but a section that is present in the wrong
            // shape throws.
            if (!document.RootElement.TryGetProperty("projectSyncCloud", out var section)) return null;
            if (section.ValueKind != JsonValueKind.Object
                || !section.TryGetProperty("baseUrl", out var baseUrl)
                || baseUrl.ValueKind != JsonValueKind.String)
            {
                throw new InvalidOperationException($"{BundledConfigurationFileName} must contain a string projectSyncCloud.baseUrl.");
            }
            return baseUrl.GetString();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are wrapped; the InvalidOperationExceptions thrown
            // inside the try are not caught by this filter and pass through unchanged.
            throw new InvalidOperationException($"Failed to read {BundledConfigurationFileName}.", ex);
        }
    }
}

/// <summary>
/// Cloud HTTP, auth, or response failure.
/// </summary>
internal sealed class ProjectSyncCloudTransportException : Exception
{
    internal ProjectSyncCloudTransportException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

internal sealed class ProjectSyncCloudActorMismatchException : Exception
{
    internal ProjectSyncCloudActorMismatchException()
        : base("Cloud step belongs to another Studio account; nothing was sent.")
    {
    }
}

/// <summary>
/// Ambient actor identity for Cloud steps; the previous actor returns when the scope is disposed.
/// </summary>
internal static class ProjectSyncCloudActorScope
{
    /// <summary>
    /// AsyncLocal carries the value into awaited continuations and child tasks, while a value set
    /// inside a child async call does not flow back to its caller.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<ProjectSyncActorIdentity?> CurrentActor = new();

    internal static ProjectSyncActorIdentity? Current => CurrentActor.Value;

    internal static IDisposable Enter(ProjectSyncActorIdentity actor)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The outer actor is captured so that disposing a nested scope brings it back; scopes must
        // be disposed innermost first.
        var previous = CurrentActor.Value;
        CurrentActor.Value = actor;
        return new Restore(previous);
    }

    private sealed class Restore(ProjectSyncActorIdentity? previous) : IDisposable
    {
        public void Dispose()
        {
            // Restores the captured actor whatever the current value is, so disposing an outer
            // scope before an inner one leaves the outer scope's predecessor in place.
            CurrentActor.Value = previous;
        }
    }
}
