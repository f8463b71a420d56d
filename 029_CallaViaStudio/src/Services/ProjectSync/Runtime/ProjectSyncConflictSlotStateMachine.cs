/*
 * Lists where sync content originated, and single-flight results: completed, busy, or suspended.
 */
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Runtime;

public enum ProjectSyncOriginKind { Web, Studio, Legacy, Cloud, ThisDevice }

internal enum ProjectSyncSingleFlightStatus { Completed, Busy, Suspended }
