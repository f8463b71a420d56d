/*
 * Lists the results of a cloud publish: published, no content change, conflict retained, blocked,
 * not publishable, or waiting for a baseline or in a queue.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CallaVia.Studio.Services.ProjectSync.Exchange;
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal enum ProjectSyncCloudPublishKind { Published, NoContentChange, ConflictRetained, Blocked, NotPublishable, WaitingBaseline, WaitingQueued }
