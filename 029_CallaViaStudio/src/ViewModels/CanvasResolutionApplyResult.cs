/*
 * Result of applying a canvas resolution: commit, native-mode entry, error.
 */
using System.Text.Json;

namespace CallaVia.Studio.ViewModels;

internal sealed record CanvasResolutionApplyResult(bool Committed, bool EnteredNative, Exception? Error);
