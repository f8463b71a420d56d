/*
 * Holds one immutable reading of an encoder name, dynamic-bitrate flag, queued bitrate in kbps and
 * optional controller state.
 */
#pragma warning disable CA1001, CA1031, CA2000, CA2016, CA2213, IDE0305, VSTHRD002
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using CallaVia.Studio.Engine.Output.Streaming;

namespace CallaVia.Studio.Engine.FFmpeg.Streaming;

/// <summary>
/// Record equality compares all four fields, and Controller may be null.
/// </summary>
internal readonly record struct PortableStreamingBitrateSnapshot(
    string Encoder,
    bool DynamicEnabled,
    int QueuedBitrateKbps,
    StreamingEncoderRateSnapshot? Controller);
