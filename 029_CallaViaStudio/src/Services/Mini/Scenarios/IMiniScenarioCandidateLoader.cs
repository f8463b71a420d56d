/*
 * Declares the loader that turns a source file under a workspace owner root into a
 * MiniScenarioDraftCandidate. It has trusted, untrusted and TXT import variants. All three end
 * with the same two optional callbacks, null by default: one takes a cleanup Exception and one
 * takes a MiniScenarioResourceWorkspace whose cleanup is pending.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

namespace CallaVia.Studio.Services.Mini.Scenarios;

internal interface IMiniScenarioCandidateLoader
{
    Task<MiniScenarioDraftCandidate> LoadTrustedAsync(
        string sourcePath,
        string workspaceOwnerRoot,
        CancellationToken cancellationToken,
        Action<Exception>? cleanupFailureSink = null,
        Action<MiniScenarioResourceWorkspace>? cleanupPendingSink = null);

    Task<MiniScenarioDraftCandidate> LoadUntrustedAsync(
        string sourcePath,
        string workspaceOwnerRoot,
        CancellationToken cancellationToken,
        Action<Exception>? cleanupFailureSink = null,
        Action<MiniScenarioResourceWorkspace>? cleanupPendingSink = null);

    Task<MiniScenarioDraftCandidate> ImportTxtAsync(
        string sourcePath,
        string workspaceOwnerRoot,
        MiniScenarioTxtImportOptions options,
        CancellationToken cancellationToken,
        Action<Exception>? cleanupFailureSink = null,
        Action<MiniScenarioResourceWorkspace>? cleanupPendingSink = null);
}

internal enum MiniScenarioTxtImportErrorCode
{
    SourceNotFound,
    InvalidEncoding,
    EmptyText,
    ReadFailed,
}

/// <summary>
/// The text encodings a scenario text can be tagged with: UTF-8 with or without a BOM, and UTF-16
/// and UTF-32 in both little- and big-endian order.
/// </summary>
internal enum MiniScenarioTextEncoding
{
    Utf8,
    Utf8Bom,
    Utf16LittleEndian,
    Utf16BigEndian,
    Utf32LittleEndian,
    Utf32BigEndian,
}
