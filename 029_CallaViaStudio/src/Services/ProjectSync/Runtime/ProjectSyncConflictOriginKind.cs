/*
 * Lists where a sync conflict came from: a replica, the authoritative head, a volatile replica, or
 * unknown.
 */
using System.Text.Json;
using System.Threading.Channels;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Runtime;

public enum ProjectSyncConflictOriginKind { Replica, AuthoritativeHead, ReplicaVolatile, Unknown }
