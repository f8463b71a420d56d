/*
 * Keeps idempotency receipts for UI control operations within a control session, identified by a
 * random GUID in hex. A caller first runs Check, which returns null when a request may go ahead.
 * Otherwise it returns an error or the stored receipt for that operation ID. The caller then runs
 * Reserve and later Complete or Fail on the Entry. Receipts are matched by a SHA-256 fingerprint
 * of the whole request, and a session holds at most 512. Begin replaces the session only when
 * given the current session ID, and replaying it with that same old ID returns the same result. A
 * lock guards the shared session and entry state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal sealed class McpUiControlLedger {
    internal const int Capacity = 512;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Hex form with no separators, so IDs from ui_get_info round-trip as plain strings.
    /// </summary>
    private string _session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The session that the most recent Begin replaced, kept with its result so a retried Begin can
    /// be answered without rotating again.
    /// </summary>
    private string? _lastResetFrom;
    private McpUiDiagnosticsResult? _lastResetResult;

    internal string Session {
        get {
            using var _ = _gate.EnterScope();
            return _session;
        }
    }

    internal int Count {
        get {
            using var _ = _gate.EnterScope();
            return _entries.Count;
        }
    }

    internal McpUiDiagnosticsResult? Check(McpUiDiagnosticsRequest request) {
        using var _ = _gate.EnterScope();
        return CheckLocked(request);
    }

    private McpUiDiagnosticsResult? CheckLocked(McpUiDiagnosticsRequest request) {
        // Checks run in order: session, ID format, existing receipt, capacity. A stale session
        // therefore wins over every other error.
        if (request.ControlSession != _session) return Expired();
        if (!ValidId(request.OperationId))
            return McpUiDiagnosticsResult.Error(
                "INVALID_UI_OPERATION_ID",
                "Use an operationId of 1..64 ASCII letters, digits, dot, underscore or hyphen. Keep it unchanged when querying/retrying an uncertain operation.");
        if (_entries.TryGetValue(request.OperationId, out var entry)) {
            // Any difference in the serialized request yields a different hash, so reusing an ID
            // with other arguments is a conflict rather than a replay.
            if (entry.Fingerprint != Fingerprint(request))
                return McpUiDiagnosticsResult.Error(
                    "UI_OPERATION_CONFLICT",
                    "This operationId was already accepted with different arguments. No new UI operation was dispatched.");
            return entry.Result;
        }
        // Existing IDs are answered above even when full. Only new IDs are refused at 512.
        return _entries.Count < Capacity ? null : McpUiDiagnosticsResult.Error(
            "UI_OPERATION_LIMIT",
            "The control session retained 512 receipts. Query any uncertain results, then explicitly begin a new control session. Old session IDs will never replay.");
    }

    internal Entry Reserve(McpUiDiagnosticsRequest request) {
        using var _ = _gate.EnterScope();
        // Reserve holds the lock itself and throws for any request that Check would not have let
        // through, including a duplicate ID.
        if (CheckLocked(request) != null)
            throw new InvalidOperationException("A UI operation can only be reserved once in its current session.");
        var entry = new Entry(_session, request.OperationId, request.Operation, request.NodeId, Fingerprint(request));
        _entries.Add(entry.OperationId, entry);
        return entry;
    }

    internal McpUiDiagnosticsResult Get(string? session, string? operationId) {
        using var _ = _gate.EnterScope();
        if (session != _session) return Expired();
        // A null ID, or one never seen in this session, gets UI_OPERATION_UNKNOWN.
        return operationId is not null && _entries.TryGetValue(operationId, out var entry)
            ? entry.Result
            : McpUiDiagnosticsResult.Error(
                "UI_OPERATION_UNKNOWN",
                "No receipt is available for this ID. This response is not proof that an earlier operation in another session had no effect; do not replay it with a new ID.");
    }

    internal McpUiDiagnosticsResult? CheckReset(string? expectedSession) {
        using var _ = _gate.EnterScope();
        return CheckResetLocked(expectedSession);
    }

    private McpUiDiagnosticsResult? CheckResetLocked(string? expectedSession) {
        if (expectedSession == _session) return null;
        // Example: session A, Begin(A) moves to B and records A. Begin(A) again returns the stored
        // B result, while Begin(B) would move to C and make A expired. A null ID never matches the
        // stored one.
        return expectedSession is not null && expectedSession == _lastResetFrom ? _lastResetResult : Expired();
    }

    internal McpUiDiagnosticsResult Begin(string expectedSession) {
        using var _ = _gate.EnterScope();
        if (CheckResetLocked(expectedSession) is { } conflict) return conflict;
        RotateLocked();
        _lastResetFrom = expectedSession;
        _lastResetResult = McpUiDiagnosticsResult.Success(
            new { controlSession = _session, generation = Capacity, active = true });
        return _lastResetResult;
    }

    /// <summary>
    /// Unlike Begin, this records no replaced session, so any old ID is simply expired afterwards.
    /// </summary>
    internal void Rotate() {
        using var _ = _gate.EnterScope();
        RotateLocked();
    }

    private void RotateLocked() {
        _session = Guid.NewGuid().ToString("N");
        _entries.Clear();
        _lastResetFrom = null;
        _lastResetResult = null;
    }

    /// <summary>
    /// Accepts 1 to 64 characters, each an ASCII letter or digit, '-', '.' or '_'.
    /// </summary>
    private static bool ValidId(string? id) => id is { Length: > 0 } and { Length: <= 64 }
                                               && id.All(character => char.IsAsciiLetterOrDigit(character)
                                                                      || character is '-' or '.' or '_');

    /// <summary>
    /// Hashes the JSON serialization of the full request, producing lowercase hex.
    /// </summary>
    private static string Fingerprint(McpUiDiagnosticsRequest request) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request)));

    private static McpUiDiagnosticsResult Expired() => McpUiDiagnosticsResult.Error(
        "UI_CONTROL_SESSION_EXPIRED",
        "This control session is no longer current. Read ui_get_info. An old operation ID is never treated as a fresh request after session reset; do not replay uncertain actions under a new ID.");

    internal sealed class Entry {
        private readonly McpUiDiagnosticsResult _accepted;
        private McpUiDiagnosticsResult _result;

        internal Entry(string session, string operationId, string operation, string? nodeId, string fingerprint) {
            Session = session;
            OperationId = operationId;
            Operation = operation;
            NodeId = nodeId;
            Fingerprint = fingerprint;
            _accepted = Snapshot("accepted", details: null, errorType: null);
            // Every entry starts as accepted, and this same instance is the comparand that lets
            // Publish detect the first transition.
            _result = _accepted;
        }

        internal string Session { get; }
        internal string OperationId { get; }
        internal string Operation { get; }
        internal string? NodeId { get; }
        internal string Fingerprint { get; }
        /// <summary>
        /// The volatile read lets a thread that has not taken the lock still see a published
        /// result.
        /// </summary>
        internal McpUiDiagnosticsResult Result => Volatile.Read(ref _result);
        internal McpUiDiagnosticsResult Complete(object details) => Publish(Snapshot("dispatched", details, null));
        internal McpUiDiagnosticsResult Fail(Exception error, string code = "UI_CONTROL_FAILED_OR_PARTIAL") =>
            Publish(Snapshot("failed_or_partial", null, error.GetType().Name, code));

        private McpUiDiagnosticsResult Publish(McpUiDiagnosticsResult result) {
            // Only the first Complete or Fail replaces the accepted result. Later calls get back
            // that first outcome, not their own.
            var original = Interlocked.CompareExchange(ref _result, result, _accepted);
            return ReferenceEquals(original, _accepted) ? result : original;
        }

        private McpUiDiagnosticsResult Snapshot(
            string status,
            object? details,
            string? errorType,
            string? errorCode = null) =>
            McpUiDiagnosticsResult.Success(new {
                controlSession = Session,
                operationId = OperationId,
                operation = Operation,
                nodeId = NodeId,
                status,
                details,
                errorType,
                error = errorType is null
                    ? null
                    : new {
                        code = errorCode!,
                        resultSemantics =
                            "The UI handler failed. Partial side effects are possible; do not automatically replay this operation."
                    },
                replayed = false,
                resultImageIncluded = false
            }) with { IsError = status == "failed_or_partial" };
    }
}
