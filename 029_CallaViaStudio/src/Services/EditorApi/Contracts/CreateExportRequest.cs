/*
 * Export request record; unless given, cloud upload is off and the format is Vlsp.
 */
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Services.EditorApi.Contracts;

public sealed record CreateExportRequest(Guid PresentationId, Guid OrganizationId, bool UploadToCloud = false, ExportFormat Format = ExportFormat.Vlsp);
