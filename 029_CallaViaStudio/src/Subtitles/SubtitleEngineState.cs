/*
 * Subtitle engine states, from idle through model download and load to running or error.
 */
namespace CallaVia.Studio.Subtitles;

public enum SubtitleEngineState { Idle, DownloadingModel, LoadingModel, Ready, Running, Error }
