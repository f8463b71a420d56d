/*
 * Holds three values: an output path, a subtitle codec name and a subtitle stream index.
 */
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Subtitles;

namespace CallaVia.Studio.Engine.Interfaces;

public sealed record SubtitleMuxResult(string OutputPath, string SubtitleCodec, int SubtitleStreamIndex);
