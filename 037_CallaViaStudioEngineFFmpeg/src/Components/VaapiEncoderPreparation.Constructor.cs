/*
 * Creates a VAAPI device on the compositor's render node and builds a frames pool sized to the
 * output, with a software layout chosen by the color plan. The pool is then wrapped in a
 * VaapiGpuFramePool that uses the compositor's DMA-buf render targets. The constructing thread's
 * id is kept as the owner.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal sealed unsafe partial class VaapiEncoderPreparation
{
    /// <summary>
    /// Opens VAAPI on the compositor's own render node and builds the encoder pool and its
    /// render targets on the calling (Program owner) thread.
    /// </summary>
    internal VaapiEncoderPreparation(ICompositorBackend backend, int width, int height, OutputColorPlan colorPlan)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(colorPlan);
        // A backend without the DMA-buf bi-planar render target interface, or without a render
        // node, is refused before anything is allocated.
        if (backend is not IDmaBufBiPlanarRenderTargetBackend dma || dma.GetVaapiRenderNode() is not { } renderNode)
            throw new NotSupportedException("The compositor device exposes no VAAPI render node.");
        _ownerThread = Environment.CurrentManagedThreadId;
        _backend = backend;
        _width = width;
        _height = height;
        ColorPlan = colorPlan;
        AVBufferRef* device = null;
        try
        {
            CheckCapability(ffmpeg.av_hwdevice_ctx_create(&device, AVHWDeviceType.AV_HWDEVICE_TYPE_VAAPI, renderNode, null, 0),
                "av_hwdevice_ctx_create(VAAPI)");
            _frames = ffmpeg.av_hwframe_ctx_alloc(device);
            if (_frames is null || _frames->data is null) throw new OutOfMemoryException("av_hwframe_ctx_alloc(VAAPI) failed.");
            var context = (AVHWFramesContext*)_frames->data;
            context->format = AVPixelFormat.AV_PIX_FMT_VAAPI;
            // HDR plans get P010LE and SDR plans get NV12, the layouts that the encoder frames
            // validation expects.
            context->sw_format = colorPlan.IsHdr ? AVPixelFormat.AV_PIX_FMT_P010LE : AVPixelFormat.AV_PIX_FMT_NV12;
            context->width = width;
            context->height = height;
            CheckCapability(ffmpeg.av_hwframe_ctx_init(_frames), "av_hwframe_ctx_init(VAAPI)");
            _pool = new VaapiGpuFramePool(_frames, width, height, dma, colorPlan);
        }
        catch
        {
            // On failure the pool reference is released and the field is cleared before the
            // exception is rethrown.
            if (_frames is not null)
            {
                var frames = _frames;
                ffmpeg.av_buffer_unref(&frames);
                _frames = null;
            }
            throw;
        }
        finally
        {
            // The local device reference is always dropped, because the frames pool holds its own
            // reference to the device; when device creation failed, the pointer is null and
            // av_buffer_unref ignores it.
            ffmpeg.av_buffer_unref(&device);
        }
    }
}
