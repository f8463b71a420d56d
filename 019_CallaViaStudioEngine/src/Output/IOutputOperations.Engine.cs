using System.Collections.Concurrent;
using System.Text.Json;
using CallaVia.Studio.Core.FrameProviders;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Engine.Context.Output;
using CallaVia.Studio.Core.AI.Voice;
using CallaVia.Studio.Core.Diagnostics;
using CallaVia.Studio.Core.Graphics;
using CallaVia.Studio.Core.Projection;
using CallaVia.Studio.Core.Media.Transcoding;
using CallaVia.Studio.Core.Projection.Surfaces;
using CallaVia.Studio.Core.Projection.Routing;
using CallaVia.Studio.Core.Time;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Traits;
using CallaVia.GraphicsCore;
using CallaVia.GraphicsCore.Capabilities;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Context.Media;
using CallaVia.Studio.Engine.Compositing;
using CallaVia.Studio.Core.Media.Recording;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Core.Media.Hardware;
using CallaVia.Studio.Core.Media.Transcription;
using CallaVia.Studio.Core.Processing;
using CallaVia.Studio.Core.Projection.Hardware.Displays;
using CallaVia.Studio.Core.Projection.Hardware;
using CallaVia.Studio.Core.Projection.Output;
using CallaVia.Studio.Engine.Projection.Routing;
using CallaVia.Studio.Engine.Content;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Effects;
using CallaVia.Studio.Audio.Recording;
using CallaVia.Studio.Shared.Diagnostics;
using CallaVia.Studio.Engine.Context.Video;
using CallaVia.Studio.Engine.Context.Graphics;
using CallaVia.Studio.Engine.Projection.Output;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.Projection.Hardware;
using CallaVia.Studio.Engine.Projection.Governance;
using CallaVia.Studio.Engine.Projection.Surfaces;
using CallaVia.Studio.Engine.Projection.Overlay;
using CallaVia.Studio.Engine.Projection.Telemetry;
using CallaVia.Studio.Engine.Projection.Writers;
using CallaVia.Studio.Engine.ScreenCapture;
using CallaVia.Studio.Engine.Ai;
using CallaVia.Studio.Shared.Metrics;
using CallaVia.Studio.Audio.Mixer;
using CallaVia.GraphicsCore.ResourceGeneration;
using CallaVia.TrackTime;
using CallaVia.Studio.Core.Tasks;
using CallaVia.Studio.Core.Processing.Blend;
using CallaVia.Studio.Core.Processing.Context;
using CallaVia.Studio.Core.Processing.Filters;
using CallaVia.Studio.Core.Processing.Stickers;
using CallaVia.Studio.Core.Processing.Texts;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Per-bus audio readings tagged with an epoch; the counters count clipped, non-finite and
/// limiter-overload events.
/// </summary>
public readonly record struct AudioBusMetrics(string BusId, long Epoch, float Peak, long ClippedSamples, long NonFiniteSamples, long LimiterOverloadFrames, double LimiterGain, long OutputLatencyNs, LoudnessReading Loudness)
{
    /// <summary>
    /// Set separately from the positional values, so it defaults to false unless the creator
    /// supplies it.
    /// </summary>
    public bool PeakOverflow { get; init; }
}
