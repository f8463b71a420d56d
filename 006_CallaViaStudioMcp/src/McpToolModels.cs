using CallaVia.Studio.Core.Settings;

namespace CallaVia.Studio.Mcp;

/// <summary>Returns a shared Studio overview from a separately owned snapshot.</summary>
public interface IMcpStudioOverviewHostBridge
{
    /// <summary>Captures a bounded overview without project editor ownership.</summary>
    McpStudioOverview GetStudioOverview();
}

/// <summary>Reads and applies general Studio settings.</summary>
public interface IMcpStudioSettingsHostBridge
{
    /// <summary>Captures the current general settings.</summary>
    GeneralSettingsSnapshot GetStudioSettings();

    /// <summary>Applies a settings request.</summary>
    McpStudioSettingsOperation<GeneralSettingsSnapshot> ApplyStudioSettings(
        McpStudioSettingsRequest request,
        CancellationToken cancellationToken);

    /// <summary>Returns the settings operation recorded for an idempotency key.</summary>
    McpStudioSettingsOperation<GeneralSettingsSnapshot> GetStudioSettingsOperation(string idempotencyKey);
}

/// <summary>Reads and applies recording path settings.</summary>
public interface IMcpRecordingPathSettingsHostBridge
{
    /// <summary>Captures the current recording path settings.</summary>
    RecordingPathSettingsSnapshot GetRecordingPathSettings();

    /// <summary>Applies a recording path settings request.</summary>
    McpStudioSettingsOperation<RecordingPathSettingsSnapshot> ApplyRecordingPathSettings(
        McpStudioSettingsRequest request,
        CancellationToken cancellationToken);

    /// <summary>Returns the settings operation recorded for an idempotency key.</summary>
    McpStudioSettingsOperation<RecordingPathSettingsSnapshot> GetRecordingPathSettingsOperation(string idempotencyKey);
}

/// <summary>Lists installed fonts.</summary>
public interface IMcpFontHostBridge
{
    /// <summary>Returns one filtered page of fonts.</summary>
    McpFontPage ListFonts(string filter, int offset, int limit);
}
