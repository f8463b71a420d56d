/*
 * Resolves one media canvas size and pins it on the first successful call. Each Resolve reads both
 * size sources under one lock, rejects disagreement between them, and picks the configured size,
 * then the active renderer size, then the already bound size, then the requested output size. Once
 * bound, a call that resolves to another size throws instead of rebinding.
 */
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Binds the media canvas to the effective video output contract. Optional renderers may report a
/// different dimension — notably MAX halving odd axes for NV12 — but that must never create a second
/// canvas or alter the native resolution of files already displayed in the editor.
/// </summary>
internal sealed class MediaCanvasResolutionBinding
{
    private readonly Func<(int Width, int Height)>? _configuredResolution;
    private readonly Func<(int Width, int Height)>? _activeRenderResolution;
    private readonly Lock _gate = new();
    private (int Width, int Height)? _boundResolution;

    internal MediaCanvasResolutionBinding(
        Func<(int Width, int Height)>? configuredResolution,
        Func<(int Width, int Height)>? activeRenderResolution = null)
    {
        _configuredResolution = configuredResolution;
        _activeRenderResolution = activeRenderResolution;
    }

    internal (int Width, int Height) Resolve(int requestedOutputWidth, int requestedOutputHeight)
    {
        lock (_gate)
        {
            (int Width, int Height)? configured = null;
            if (_configuredResolution != null)
            {
                var (width, height) = _configuredResolution();
                configured = NormalizeRequired(width, height, "configured media canvas");
            }

            (int Width, int Height)? active = null;
            if (_activeRenderResolution != null)
            {
                var (width, height) = _activeRenderResolution();
                // A renderer reporting 0x0 counts as not reporting, but a half-zero size such as
                // 0x720 still reaches NormalizeRequired and throws.
                if (width != 0 || height != 0)
                    active = NormalizeRequired(width, height, "active media renderer");
            }

            // Both sides are compared after normalization, so sizes that normalize to the same
            // value do not conflict.
            if (configured is { } canonical && active is { } renderer && canonical != renderer)
            {
                throw new InvalidOperationException(
                    $"Configured media canvas is {canonical.Width}x{canonical.Height}, " +
                    $"but the active renderer is {renderer.Width}x{renderer.Height}. " +
                    "Complete the canvas configuration transaction before starting another output.");
            }

            // Example: with no callbacks and nothing bound, a 1920x1080 request is normalized and
            // bound; a later 1280x720 request falls to the bound size and returns it without
            // error.
            var resolved = configured ?? active ??
                           _boundResolution ??
                           NormalizeRequired(
                               requestedOutputWidth,
                               requestedOutputHeight,
                               "requested media canvas fallback");

            // A mismatch here can only come from a configured or active size that changed since
            // binding.
            if (_boundResolution is { } bound)
            {
                if (bound != resolved)
                {
                    throw new InvalidOperationException(
                        $"Media canvas is already bound to {bound.Width}x{bound.Height}, " +
                        $"but main video configuration is now {resolved.Width}x{resolved.Height}. " +
                        "Complete the canvas configuration transaction before starting another output.");
                }

                return bound;
            }

            // Only a call that gets past every throw binds a size.
            _boundResolution = resolved;
            return resolved;
        }
    }

    private static (int Width, int Height) NormalizeRequired(int width, int height, string owner)
    {
        if (width <= 0 || height <= 0)
            throw new InvalidOperationException($"{owner} resolution must be positive, got {width}x{height}.");
        return OutputResolutionPlan.NormalizeNv12Dimensions(width, height);
    }
}
