/*
 * Combines camera AI effect requests from several owners into one request. Update stores a cloned
 * copy under its owner and remembers it as the latest, and Remove drops an owner's entry. Build
 * folds every stored entry's AI flags and auto-frame limits into a new clone.
 */
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services.CameraSources;

internal sealed class CameraAiDemandStore
{
    /// <summary>
    /// Keys compare by reference, so two distinct owners that are Equal still keep separate
    /// entries.
    /// </summary>
    private readonly Dictionary<object, Request> _requests = new(ReferenceEqualityComparer.Instance);
    private Request _latest = new(new CameraEffectsDto(), string.Empty);

    internal void Update(object owner, CameraEffectsDto effects, string resourceBasePath)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _latest = new Request(effects.Clone(), resourceBasePath);
        _requests[owner] = _latest;
    }

    internal bool Remove(object owner) => _requests.Remove(owner);

    internal Request Build()
    {
        // The base is the first request in enumeration order with background removal or auto-frame
        // on; failing that, the latest update, or the empty default when nothing was stored.
        Request selected = _latest;
        bool anySelected = false, background = false, auto = false, denoise = false;
        int denoiseStrength = 0;
        double maxZoom = double.PositiveInfinity, headroom = 0, smoothing = 0;
        foreach (Request request in _requests.Values)
        {
            CameraEffectsDto effects = request.Effects;
            if (!anySelected && (effects.EnableAiBackgroundRemoval || effects.EnableAiAutoFrame))
            {
                selected = request;
                anySelected = true;
            }
            background |= effects.EnableAiBackgroundRemoval;
            denoise |= effects.EnableAiDenoise;
            if (effects.EnableAiDenoise) denoiseStrength = Math.Max(denoiseStrength, effects.AiDenoiseStrength);
            if (!effects.EnableAiAutoFrame) continue;
            auto = true;
            // The strictest limits win: max zooms 2 and 3 give 2, and headrooms 0.1 and 0.2 give
            // 0.2.
            maxZoom = Math.Min(maxZoom, effects.AiAutoFrameMaxZoom);
            headroom = Math.Max(headroom, effects.AiAutoFrameHeadroom);
            smoothing = Math.Max(smoothing, effects.AiAutoFrameSmoothingSeconds);
        }

        CameraEffectsDto combined = selected.Effects.Clone();
        combined.EnableAiBackgroundRemoval = background;
        combined.EnableAiDenoise = denoise;
        combined.AiDenoiseStrength = denoiseStrength;
        combined.EnableAiAutoFrame = auto;
        if (auto)
        {
            combined.AiAutoFrameMaxZoom = maxZoom;
            combined.AiAutoFrameHeadroom = headroom;
            combined.AiAutoFrameSmoothingSeconds = smoothing;
        }
        return new Request(combined, selected.ResourceBasePath);
    }

    internal sealed record Request(CameraEffectsDto Effects, string ResourceBasePath);
}
