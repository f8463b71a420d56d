/*
 * Lists how a wait for recording status can end: completed, timed out, busy, or owner closed.
 */
using CallaVia.Studio.Engine;

namespace CallaVia.Studio.Services.Mcp;

internal enum McpRecordingStatusWaitOutcome
{
    Completed,
    TimedOut,
    Busy,
    OwnerClosed,
}
