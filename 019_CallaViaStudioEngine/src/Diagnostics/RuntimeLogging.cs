/*
 * Defines a rendered log record, a ticket tied to a logger epoch and generation, and an
 * IOException subtype that reports why runtime log storage failed and how cleanup went.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Events;
using Serilog.Parsing;
using Serilog.Sinks.File;

namespace CallaVia.Studio.Engine.Diagnostics;

internal readonly record struct RuntimeRenderedLogRecord(
    long Sequence,
    DateTimeOffset TimestampUtc,
    long SourceRecordedMonoNs,
    LogEventLevel Level,
    string Text,
    bool EventTruncated);

internal readonly record struct RuntimeRenderedLogTicket(
    Guid LoggerEpoch,
    long Generation,
    bool Valid);

internal sealed class RuntimeLogStorageException : IOException
{
    internal RuntimeLogStorageException(
        RuntimeLogStorageFailureReason reason,
        Exception? primaryFailure = null,
        int cleanupFailureCount = 0,
        bool cleanupIncomplete = false)
        : base(
            $"Runtime log storage unavailable: {reason}; cleanup failures={cleanupFailureCount}.",
            primaryFailure)
    {
        Reason = reason;
        CleanupFailureCount = cleanupFailureCount;
        CleanupIncomplete = cleanupIncomplete;
        // Copying the primary failure's HResult lets callers that check HResult see the underlying
        // error code; without a primary failure, the base IOException value stays.
        if (primaryFailure is not null)
            HResult = primaryFailure.HResult;
    }

    internal RuntimeLogStorageFailureReason Reason { get; }
    internal int CleanupFailureCount { get; }
    internal bool CleanupIncomplete { get; }
}
