/*
 * Records that describe a batch of motion samples to inspect, and pair each inspection result with
 * the sample it came from.
 */
using System.Text.Json.Serialization;
namespace CallaVia.Studio.Mcp; [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed record McpMotionBatchSample(string SlideId, long TimeMs, string Phase = "entry", int ReleasedClickOrdinal = 0, string? ToSlideId = null, long FromTimeMs = 0);
public sealed record McpMotionBatchRequest(IReadOnlyList<McpMotionBatchSample> Samples, int Width, int Height, int Columns);
/// <summary>
/// Keeps the input sample next to its inspection so each result can be matched to what was asked.
/// </summary>
public sealed record McpMotionBatchFrameResult(int Index, McpMotionBatchSample Sample, McpMotionInspection Inspection);
