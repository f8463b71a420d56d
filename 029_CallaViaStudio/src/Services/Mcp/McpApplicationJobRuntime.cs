/*
 * Describes application job handlers and the context a running job uses to reach the host. The
 * context bundles the host bridge, the admitted request, an optional document session, an
 * authority check and a progress callback, so a job can confirm that it still has authority and
 * that its document is unchanged. UI-thread work goes through the bridge, and a committed result
 * is kept as a JSON element.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>
/// RequiresDocument tells whether the job needs a document session; ExecuteAsync receives the
/// context, a string argument and a cancellation token.
/// </summary>
internal sealed record McpApplicationJobHandler(
    string Kind,
    bool RequiresDocument,
    Func<McpApplicationJobContext, string, CancellationToken, Task<object>> ExecuteAsync);

internal sealed class McpApplicationJobContext
{
    public McpApplicationJobContext(
        IMcpHostBridge bridge,
        McpApplicationJobRequest request,
        PresentationDocumentSession? document,
        Func<bool> currentAuthority,
        Action<int, int> progress)
    {
        _bridge = bridge;
        _currentAuthority = currentAuthority;
        Document = document;
        Request = request;
        Progress = new InlineProgress(progress);
    }

    internal PresentationDocumentSession? Document { get; }

    internal McpApplicationJobRequest Request { get; }

    internal IProgress<(int Percent, int EstimatedRemainingMinutes)> Progress { get; }

    internal JsonElement? CommittedResult { get => _committedResult; }

    /// <summary>
    /// The bridge must also implement IMcpWorkspaceHostBridge, or the cast throws
    /// InvalidCastException.
    /// </summary>
    internal McpWorkspaceSnapshot CaptureWorkspace() =>
        ((IMcpWorkspaceHostBridge)_bridge).GetProjectWorkspace();

    /// <summary>
    /// Web defaults give camelCase property names, and each call replaces any earlier result.
    /// </summary>
    internal void RecordCommitted(object result) => _committedResult = JsonSerializer.SerializeToElement(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    internal void ValidateDocument()
    {
        // Authority is checked first, so a retired job is cancelled even when it has no document.
        if (!_currentAuthority()) throw new OperationCanceledException("Application job authority retired.");
        if (Document is not { } document)
        {
            return;
        }

        var workspace = CaptureWorkspace();
        // Every condition must hold: if the request expected revision 7 but the project is now at
        // 8, the method throws.
        if (!document.IsClosing
            && document.State == PresentationDocumentState.Open
            && !document.StorageContext.IsClosed
            && workspace.ActiveDocumentToken == Request.DocumentToken
            && document.Project.ContentVersion == Request.ExpectedRevision
            && document.TextEditing.Active is null or { IsClosed: true })
        {
            return;
        }

        throw new InvalidOperationException("The admitted document lifetime, active tab or revision changed.");
    }

    internal Task<T> InvokeAsync<T>(Func<T> callback, CancellationToken token) =>
        _bridge.InvokeOnUiThreadAsync(callback, token);

    internal async Task<T> InvokeTaskAsync<T>(Func<Task<T>> callback, CancellationToken token) =>
        await (await _bridge.InvokeOnUiThreadAsync(callback, token).ConfigureAwait(false)).ConfigureAwait(false);

    private sealed class InlineProgress : IProgress<(int Percent, int EstimatedRemainingMinutes)>
    {
        private readonly Action<int, int> _publish;

        public InlineProgress(Action<int, int> publish) => _publish = publish;

        public void Report((int Percent, int EstimatedRemainingMinutes) value) => _publish(value.Percent, value.EstimatedRemainingMinutes);
    }
    private readonly IMcpHostBridge _bridge;
    private readonly Func<bool> _currentAuthority;
    private JsonElement? _committedResult;
}

/// <summary>
/// Owner is the resource still to be released, and the original failure becomes the inner
/// exception.
/// </summary>
internal sealed class McpApplicationJobCleanupException(Exception failure, IAsyncDisposable owner)
    : Exception("Application job cleanup remains owned.", failure)
{
    internal IAsyncDisposable Owner => owner;
}
