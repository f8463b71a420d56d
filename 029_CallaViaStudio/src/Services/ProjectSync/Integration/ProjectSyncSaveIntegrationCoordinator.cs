/*
 * Lists the points a save fault hook can reach, and the startup recovery statuses, where Ready is
 * an alias of Completed.
 */
using System.Buffers;
using System.Net.Http.Json;
using System.Text.Json;
using CallaVia.Studio.Services.ProjectSync.Exchange;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

internal enum ProjectSyncSaveFaultPoint
{
    StagingWritten,
    BeforeNativeReplace,
    NativeReplaced,
    ArtifactChunkWritten,
    JournalPrepareWrite,
}

internal enum ProjectSyncStartupRecoveryStatus
{
    Completed,
    CleanupBlocked,
    Ready = Completed,
}
