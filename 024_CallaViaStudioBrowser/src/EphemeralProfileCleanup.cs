/*
 * Result records listing deleted, deferred and retained entries, where each retention holds a
 * marker and a reason.
 */
namespace CallaVia.Studio.Browser;
public sealed record EphemeralProfileRetention(string Marker, string Reason);
public sealed record EphemeralProfileCleanupReport(string[] Deleted, string[] Deferred, EphemeralProfileRetention[] Retained);
