/*
 * The stored recording path and its mode. Create leaves Path null in default mode.
 */
namespace CallaVia.Studio.Core.Settings;
public sealed record RecordingPathValue(string? Path, string Mode);
