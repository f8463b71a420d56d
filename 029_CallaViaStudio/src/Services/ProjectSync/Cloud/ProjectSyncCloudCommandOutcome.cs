/*
 * Lists how a cloud command can end: not applied, succeeded, or unknown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CallaVia.Studio.Services.ProjectSync.Exchange;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal enum ProjectSyncCloudCommandOutcome { NotApplied, Succeeded, Unknown }
