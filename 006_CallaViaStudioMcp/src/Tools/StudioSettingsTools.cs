using System.ComponentModel;
using System.Text.Json;
using System.Threading;

namespace CallaVia.Studio.Mcp.Tools;

#pragma warning disable LL0003
[ModelContextProtocol.Server.McpServerToolType]
public sealed class StudioSettingsTools(IMcpHostBridge bridge, SemaphoreSlim mutationLock)
{
    private readonly IMcpHostBridge _bridge = bridge;
    private readonly SemaphoreSlim _mutationLock = mutationLock;

    [ModelContextProtocol.Server.McpServerTool(Name = "studio_settings_get", ReadOnly = true, OpenWorld = false), Description("Read partial native Studio settings and a section-scoped application-lifetime configurationToken before a change. General includes five preferences and effective language/theme. Recording includes global output path/mode, current preview, search root and grouping. Paths are local host data; no filesystem readiness or write access is claimed. Does not initialize capture or open devices. Use schema offline.")]
    public async Task<ModelContextProtocol.Protocol.CallToolResult> Get(string sectionId = "general", CancellationToken cancellationToken = default)
    {
        try { CallaVia.Studio.Mcp.StudioControl.StudioSettingsValueParser.ValidateSection(sectionId); }
        catch (ArgumentException) { return StudioSettingsContractTools.Invalid(); }
        if (!HasSection(sectionId)) return Unavailable();
        try
        {
            return await _bridge.InvokeOnUiThreadAsync(() => sectionId switch
            {
                "general" when _bridge is IMcpStudioSettingsHostBridge host
                    => StudioSettingsContractTools.Result(new { sectionId, scope = "application", configured = false, settings = host.GetStudioSettings() }, false),
                "recording" when _bridge is IMcpRecordingPathSettingsHostBridge host
                    => StudioSettingsContractTools.Result(new { sectionId, scope = "application", configured = false, settings = host.GetRecordingPathSettings() }, false),
                _ => Unavailable()
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException) { return Unavailable(); }
    }

    [ModelContextProtocol.Server.McpServerTool(Name = "studio_settings_apply", Destructive = true, Idempotent = true, OpenWorld = false), Description("Apply one exact native Studio setting through the shared Settings UI operation: a general preference, or recording.outputPath as one complete path/mode object. Read schema, state and validate first. Requires current section configurationToken and unique section-scoped idempotencyKey. Reports runtime apply and durable save separately. Admitted failures keep receipts; after uncertainty read get_operation with the same sectionId or retry the identical request/key. Global settings have no document undo. Does not start capture or create an output directory.")]
    public async Task<ModelContextProtocol.Protocol.CallToolResult> Apply(
        string sectionId,
        string fieldId,
        string valueJson,
        string expectedConfigurationToken,
        string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        try { CallaVia.Studio.Mcp.StudioControl.StudioSettingsValueParser.ValidateSection(sectionId); }
        catch (ArgumentException) { return StudioSettingsContractTools.Invalid(); }
        if (!HasSection(sectionId)) return Unavailable();

        await _mutationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await _bridge.InvokeOnUiThreadAsync(() =>
            {
                var request = new McpStudioSettingsRequest(sectionId, fieldId, valueJson, expectedConfigurationToken, idempotencyKey);
                if (sectionId == "general"
                    && _bridge is IMcpStudioSettingsHostBridge host)
                {
                    var generalOperation = host.ApplyStudioSettings(request, cancellationToken);
                    return StudioSettingsContractTools.Result(generalOperation, generalOperation.Error is not null);
                }
                if (sectionId == "recording"
                    && _bridge is IMcpRecordingPathSettingsHostBridge recording)
                {
                    var recordingOperation = recording.ApplyRecordingPathSettings(request, cancellationToken);
                    return StudioSettingsContractTools.Result(recordingOperation, recordingOperation.Error is not null);
                }
                return Unavailable();
            }, cancellationToken).ConfigureAwait(false);
        }
        finally { _mutationLock.Release(); }
    }

    [ModelContextProtocol.Server.McpServerTool(Name = "studio_settings_get_operation", ReadOnly = true, OpenWorld = false), Description("Read an admitted settings operation's original receipt by sectionId and idempotencyKey after timeout or uncertainty. General is the default section for existing clients. Snapshot describes the old operation; get current state separately. Failed/uncertain receipts differ from unknown/unadmitted keys. Capacity is bounded for the host lifetime with no eviction. Does not retry a write or save.")]
    public async Task<ModelContextProtocol.Protocol.CallToolResult> Operation(string idempotencyKey, string sectionId = "general", CancellationToken cancellationToken = default)
    {
        try { CallaVia.Studio.Mcp.StudioControl.StudioSettingsValueParser.ValidateSection(sectionId); }
        catch (ArgumentException) { return StudioSettingsContractTools.Invalid(); }
        if (!HasSection(sectionId)) return Unavailable();
        if (!McpStudioSettingsRequest.IsValidOperationKey(idempotencyKey))
            return Failure("SETTINGS_OPERATION_KEY", "Use an admitted 1..128 ASCII letter/digit/hyphen/underscore operation key.");
        try
        {
            return await _bridge.InvokeOnUiThreadAsync(() => sectionId switch
            {
                "general" when _bridge is IMcpStudioSettingsHostBridge host
                    => host.GetStudioSettingsOperation(idempotencyKey) is { } operation
                        ? StudioSettingsContractTools.Result(new { operation }, false)
                        : Unknown(),
                "recording" when _bridge is IMcpRecordingPathSettingsHostBridge host
                    => host.GetRecordingPathSettingsOperation(idempotencyKey) is { } operation
                        ? StudioSettingsContractTools.Result(new { operation }, false)
                        : Unknown(),
                _ => Unavailable()
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException) { return Unavailable(); }
    }

    private static ModelContextProtocol.Protocol.CallToolResult Unknown()
        => Failure("SETTINGS_OPERATION_UNKNOWN", "This section has no admitted receipt for that key. Read current state; do not infer that a prior external write succeeded.");

    private bool HasSection(string sectionId) => sectionId == "general"
        ? _bridge is IMcpStudioSettingsHostBridge
        : _bridge is IMcpRecordingPathSettingsHostBridge;

    private static ModelContextProtocol.Protocol.CallToolResult Unavailable()
        => Failure("SETTINGS_UNAVAILABLE", "Native settings are unavailable from this host. Read studio_get_guide and current capability coverage; do not edit settings files as a substitute.");

    private static ModelContextProtocol.Protocol.CallToolResult Failure(string code, string hint)
        => StudioSettingsContractTools.Result(new { error = new { code, retry = false, hint } }, true);
}
