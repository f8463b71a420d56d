using System;
using System.Diagnostics.CodeAnalysis;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Provider-owned frame surfaces must exactly match the contract selected for
/// the encoder. Representations are never widened or inferred.
/// </summary>
internal static class VideoSurfaceAdmissionPolicy
{
    internal static bool TryValidateExact(
        VideoSurfaceDescriptor expected,
        VideoSurfaceDescriptor actual,
        [NotNullWhen(false)] out VideoSurfaceContractMismatchException? failure)
    {
        // Unspecified descriptors always fail, even when both sides are equal, so nothing is
        // admitted by inference.
        if (expected.IsSpecified && actual.IsSpecified && expected == actual)
        {
            failure = null;
            return true;
        }
        // On failure the out value is always set, as NotNullWhen(false) promises callers.
        failure = new VideoSurfaceContractMismatchException(expected, actual);
        return false;
    }
}

/// <summary>
/// A frame whose exact surface contract differs from the encoder-selected
/// route and which cannot go through a registered compatibility route.
/// </summary>
internal sealed class VideoSurfaceContractMismatchException : InvalidOperationException
{
    /// <summary>
    /// The message lists every descriptor field on both sides so a mismatch can be located from the
    /// log alone.
    /// </summary>
    internal VideoSurfaceContractMismatchException(
        VideoSurfaceDescriptor expected, VideoSurfaceDescriptor actual) :
        base($"Encoder frame surface contract mismatch. Expected: pixel={expected.PixelFormat}, " +
            $"primaries={expected.Color.Primaries}, transfer={expected.Color.Transfer}, " +
            $"matrix={expected.Color.Matrix}, range={expected.Color.Range}, " +
            $"chroma={expected.Color.ChromaLocation}, alpha={expected.AlphaMode}. " +
            $"Actual: pixel={actual.PixelFormat}, primaries={actual.Color.Primaries}, " +
            $"transfer={actual.Color.Transfer}, matrix={actual.Color.Matrix}, " +
            $"range={actual.Color.Range}, chroma={actual.Color.ChromaLocation}, " +
            $"alpha={actual.AlphaMode}.")
    {
        Expected = expected;
        Actual = actual;
    }

    internal VideoSurfaceDescriptor Expected { get; }
    internal VideoSurfaceDescriptor Actual { get; }
}
