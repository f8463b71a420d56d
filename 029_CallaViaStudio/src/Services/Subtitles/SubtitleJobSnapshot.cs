/*
 * Immutable record describing one subtitle job's video, operation, state, and optional output or
 * error.
 */
namespace CallaVia.Studio.Services.Subtitles;

public sealed record SubtitleJobSnapshot(
    string VideoPath,
    SubtitleJobOperation Operation,
    SubtitleJobState State,
    string? OutputPath = null,
    string? ErrorMessage = null);
