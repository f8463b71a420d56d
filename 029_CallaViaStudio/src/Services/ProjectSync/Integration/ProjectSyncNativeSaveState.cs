using System.IO.Compression;
using System.Security.Cryptography;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

/// <summary>
/// Each save moves through these states and ends in Completed, Resolved, Aborted or Superseded.
/// </summary>
internal enum ProjectSyncNativeSaveState
{
    Prepared, Installed, Outboxed, FormatRejected, GraphReady,
    Publishing, ConflictRetained, Blocked, Superseded, Completed, Resolved, Aborted,
    Pending, Reserved, Preparing, SessionPrepared, Snapshotted, Mutation, CommitPrepared,
    Published, LocalPublished, AckPending, Acknowledged,
    // The publisher's name for a committed save waiting for its ACK, the state the journal calls AckPending.
    Acknowledging = AckPending,
}
