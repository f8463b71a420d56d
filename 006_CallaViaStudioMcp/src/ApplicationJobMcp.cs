/*
 * Declares immutable records for an application job request and for converter import and export
 * settings. Records compare by value and are built positionally.
 */
using System.Security.Claims;
using CallaVia.Studio.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.AspNetCore.Authentication;
using ModelContextProtocol.Authentication;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace CallaVia.Studio.Mcp;

/// <summary>
/// The document token and expected revision may be null, and the parameters travel as one raw JSON
/// string.
/// </summary>
public sealed record McpApplicationJobRequest(string ControlSession, string OperationId, string Kind, string? DocumentToken, long? ExpectedRevision, string ParametersJson);
/// <summary>
/// With only Format and InputPath given, this yields page 1 onward, a null LastPage, editable mode
/// and 200 dpi.
/// </summary>
public sealed record McpConverterImportOptions(string Format, string InputPath, string Destination = "current", string Placement = "afterCurrent", int FirstPage = 1, int? LastPage = null, string Mode = "editable", int Dpi = 200);
public sealed record McpConverterExportOptions(string Format, string OutputPath, bool CompressImages = false);
