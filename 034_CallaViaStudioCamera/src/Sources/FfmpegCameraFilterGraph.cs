using System.Globalization;
using CallaVia.Studio.Camera.Abstractions;
using global::FFmpeg.AutoGen;

namespace CallaVia.Studio.Camera.Sources;

/// <summary>Geometry and pixel format a filter graph's buffer source was configured for.</summary>
internal readonly record struct CameraFilterFrameFormat(int Width, int Height, int PixelFormat)
{
    public static unsafe CameraFilterFrameFormat Read(AVFrame* frame) =>
        new(frame->width, frame->height, frame->format);
}

/// <summary>The CPU filter graph between the decoder and the frame handlers.</summary>
internal static unsafe class FfmpegCameraFilterGraph
{
    /// <summary>
    /// Hardware-decoded frames are copied to system memory in <paramref name="scratch"/>; software
    /// frames go to the graph as they are.
    /// </summary>
    public static AVFrame* PrepareCpuInput(AVFrame* decoded, AVFrame* scratch, CameraGpuPathTelemetry telemetry)
    {
        if (decoded->hw_frames_ctx == null)
            return decoded;

        ffmpeg.av_frame_unref(scratch);
        ThrowIfError(ffmpeg.av_hwframe_transfer_data(scratch, decoded, 0), "hwframe_transfer");
        ThrowIfError(ffmpeg.av_frame_copy_props(scratch, decoded), "frame_copy_props");
        var bytes = ffmpeg.av_image_get_buffer_size((AVPixelFormat)scratch->format, scratch->width, scratch->height, 1);
        if (bytes > 0)
            telemetry.RecordHardwareFrameTransfer(bytes);
        return scratch;
    }

    /// <summary>
    /// Builds buffer → <paramref name="description"/> → buffersink for frames shaped like
    /// <paramref name="frame"/>. The description carries the output format (nv12 for the GPU
    /// pipeline, bgra otherwise) through the base filter.
    /// </summary>
    public static AVFilterGraph* Create(AVFrame* frame, AVRational timeBase, string description,
        bool gpuPipeline, out AVFilterContext* source, out AVFilterContext* sink)
    {
        source = null;
        sink = null;
        var graph = ffmpeg.avfilter_graph_alloc();
        if (graph == null) throw new OutOfMemoryException("Could not allocate the camera filter graph.");
        AVFilterInOut* outputs = null;
        AVFilterInOut* inputs = null;
        try
        {
            var aspect = frame->sample_aspect_ratio.num > 0 ? frame->sample_aspect_ratio : new AVRational { num = 1, den = 1 };
            var args = string.Create(CultureInfo.InvariantCulture,
                $"video_size={frame->width}x{frame->height}:pix_fmt={frame->format}:time_base={timeBase.num}/{timeBase.den}:pixel_aspect={aspect.num}/{aspect.den}");
            AVFilterContext* src;
            AVFilterContext* snk;
            ThrowIfError(ffmpeg.avfilter_graph_create_filter(&src, ffmpeg.avfilter_get_by_name("buffer"), "in", args, null, graph), "buffer");
            ThrowIfError(ffmpeg.avfilter_graph_create_filter(&snk, ffmpeg.avfilter_get_by_name("buffersink"), "out", null, null, graph), "buffersink");

            outputs = ffmpeg.avfilter_inout_alloc();
            inputs = ffmpeg.avfilter_inout_alloc();
            if (outputs == null || inputs == null) throw new OutOfMemoryException("Could not allocate filter graph links.");
            outputs->name = ffmpeg.av_strdup("in");
            outputs->filter_ctx = src;
            inputs->name = ffmpeg.av_strdup("out");
            inputs->filter_ctx = snk;

            var chain = string.IsNullOrWhiteSpace(description) ? "null" : description;
            ThrowIfError(ffmpeg.avfilter_graph_parse_ptr(graph, chain, &inputs, &outputs, null), $"parse '{chain}' (gpu={gpuPipeline})");
            ThrowIfError(ffmpeg.avfilter_graph_config(graph, null), "graph_config");
            source = src;
            sink = snk;
            return graph;
        }
        catch
        {
            ffmpeg.avfilter_graph_free(&graph);
            throw;
        }
        finally
        {
            ffmpeg.avfilter_inout_free(&inputs);
            ffmpeg.avfilter_inout_free(&outputs);
        }
    }

    /// <summary>False when the graph has no frame ready (EAGAIN) or is drained (EOF).</summary>
    public static bool TryGetFrame(AVFilterContext* sink, AVFrame* frame)
    {
        var result = ffmpeg.av_buffersink_get_frame(sink, frame);
        if (result >= 0) return true;
        if (result == ffmpeg.AVERROR(ffmpeg.EAGAIN) || result == ffmpeg.AVERROR_EOF) return false;
        ThrowIfError(result, "buffersink");
        return false;
    }

    private static void ThrowIfError(int result, string stage)
    {
        if (result >= 0) return;
        var buffer = stackalloc byte[256];
        ffmpeg.av_strerror(result, buffer, 256);
        throw new InvalidOperationException($"Camera filter graph {stage} failed: {System.Runtime.InteropServices.Marshal.PtrToStringAnsi((nint)buffer)} ({result}).");
    }
}
