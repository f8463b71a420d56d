/*
 * Collects the scene items backed by a native model from the current and outgoing lists, and
 * merges repeated models into one request sized to the largest pixel extent seen. It then hands
 * the batch to the single render service those models share. The two 64-slot arrays are reused on
 * every call and cleared in finally, so no model references remain after a frame.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>Canvas-exact collection and serial production of native model frames.</summary>
internal sealed class NativeModel3DScenePrepass
{
    /// <summary>
    /// Keeps the last service weakly, so a frame with no native models still calls that service's
    /// Prepare with empty spans without holding it alive.
    /// </summary>
    private WeakReference<NativeModel3DRenderService>? _lastService;
    private readonly NativeModel3DModel[] _models = new NativeModel3DModel[64];
    private readonly NativeModel3DRequest[] _requests = new NativeModel3DRequest[64];
    internal void Prepare(
        ReadOnlySpan<SceneItem> current, ReadOnlySpan<SceneItem> outgoing,
        float scaleX, float scaleY, nint devicePointer,
        long timestampNs, SceneItemRenderContext context = default,
        SceneItemRenderContext outgoingContext = default)
    {
        int count = 0;
        try
        {
            Collect(
                current, scaleX, scaleY, context, ref count);
            Collect(outgoing, scaleX, scaleY, outgoingContext, ref count);
            // Every collected model must belong to the first model's service. A mix throws before
            // anything is rendered.
            NativeModel3DRenderService? service = count == 0 ? null : _models[0].Service;
            for (int index = 1; index < count; index++)
            if (!ReferenceEquals(service, _models[index].Service))
                throw new InvalidOperationException(
                    "A native Model3D scene must use one shared render service.");
            if (service is null)
            { _lastService?.TryGetTarget(out service); }
            else if (_lastService is null || !_lastService.TryGetTarget(out var previous) ||
                     !ReferenceEquals(previous, service))
            { _lastService = new(service); }
            if (service is null) return;
            service.Prepare(_models.AsSpan(0, count), _requests.AsSpan(0, count),
                devicePointer, timestampNs);
        }
        finally
        {
            // count is passed by ref, so after a throw it still covers every slot that Collect
            // filled.
            Array.Clear(_models, 0, count); Array.Clear(_requests, 0, count);
        }
    }

    private void Collect(
        ReadOnlySpan<SceneItem> items, float scaleX, float scaleY,
        SceneItemRenderContext context, ref int count)
    {
        foreach (var item in items)
        {
            // Skipped items: providers of another type, a null model, items that are invisible or
            // at zero opacity, and items whose scaled extent is not positive and finite.
            if (item.Video is not NativeModel3DFrameProvider provider ||
                provider.Model is not { } model)
            continue;
            var properties = SceneItemAnimationResolver.Resolve(item, context);
            if (!properties.Visible || properties.Opacity <= 0) continue;
            var bounds = properties.Bounds;
            if (!TryExtent(bounds.Width, scaleX, out uint width) ||
                !TryExtent(bounds.Height, scaleY, out uint height)) continue;
            int index = 0;
            while (index < count && !ReferenceEquals(_models[index], model)) index++;
            if (index == count)
            {
                if (count == _models.Length)
                    throw new InvalidOperationException("Native Model3D frame limit is 64 models.");
                _models[count++] = model; _requests[index] = new()
                { Width=width, Height=height };
            }
            else
            {
                // A model seen twice, for example in both current and outgoing, keeps the larger
                // width and height separately. For example, 300x200 and 250x400 give 300x400.
                _requests[index].Width = Math.Max(width, _requests[index].Width);
                _requests[index].Height = Math.Max(height, _requests[index].Height);
            }
        }
    }

    /// <summary>
    /// Rounds the scaled extent up and caps it at uint.MaxValue. For example, extent 100.2 at scale
    /// 1.5 gives 150.3, which becomes 151. A scale or product that is non-finite or not positive
    /// returns false with size 0.
    /// </summary>
    internal static bool TryExtent(float extent, float scale, out uint size)
    {
        size = 0;
        if (!float.IsFinite(scale) || scale <= 0) return false;
        double scaled = (double)extent*scale;
        if (!double.IsFinite(scaled) || scaled <= 0) return false;
        size = (uint)Math.Min(uint.MaxValue, Math.Ceiling(scaled)); return true;
    }
}
