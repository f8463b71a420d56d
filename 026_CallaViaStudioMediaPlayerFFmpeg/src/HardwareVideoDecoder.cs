/*
 * Decodes the demuxer's video packets on a background task and raises VideoFrameDecoded with a
 * DecodedVideoFrame that holds a BGRA SKBitmap and its time in seconds. The constructor reads the
 * stream time base. It attaches a hardware device context to the demuxer's codec context when the
 * platform offers a known device type, then sets up a fixed-size BGRA target for software
 * conversion. Each decoded frame is downloaded to system memory if it lives on the hardware
 * device, scaled or copied into BGRA, and then copied into a new bitmap. The loop stops taking
 * packets while the video clock reports more than 60 frames.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.Arm;
using FFmpeg.AutoGen;
using SkiaSharp;

namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
    public class HardwareVideoDecoder : IDisposable
    {
        public event Action<DecodedVideoFrame>? VideoFrameDecoded;

        private readonly Demuxer _demuxer;
        private readonly BlockingCollection<nint> _packets;
        private readonly IVideoClock _videoClock;
        private Task? _task;
        private CancellationTokenSource? _cts;
        private bool _disposed;

        // Hardware acceleration
        private unsafe AVBufferRef* _hwDeviceCtx = null;
        /// <summary>
        /// True only after a device context was created; ConvertFrameToSKBitmap still checks each
        /// frame's pixel format before downloading it.
        /// </summary>
        private bool _hwAccelEnabled = false;

        // Software conversion
        private unsafe SwsContext* _swsCtx = null;
        /// <summary>
        /// _swFrame's data pointers point into _swBuffer rather than owning it, so Dispose frees
        /// the two separately.
        /// </summary>
        private unsafe AVFrame* _swFrame = null;
        private unsafe byte* _swBuffer = null;
        private int _swBufferSize = 0;

        // Timing
        private double _videoTimeBase = 1.0;
        /// <summary>
        /// Counts the frames passed to ProcessFrame, including those whose conversion failed; it is
        /// used for timestamps only when a frame has none.
        /// </summary>
        private int _frameNumber = 0;

        public unsafe HardwareVideoDecoder(Demuxer demuxer, IVideoClock videoClock)
        {
            _demuxer = demuxer ?? throw new ArgumentNullException(nameof(demuxer));
            _videoClock = videoClock ?? throw new ArgumentNullException(nameof(videoClock));
            _packets = demuxer.VideoPackets;

            // With no video codec context, no converter is set up and DecodePacket returns at once
            // for every packet.
            if (_demuxer.VideoCodecCtx != null)
            {
                var stream = _demuxer.FormatContext->streams[_demuxer.VideoStreamIndex];
                _videoTimeBase = ffmpeg.av_q2d(stream->time_base);

                // Try hardware acceleration
                InitializeHardwareAcceleration();

                // Initialize software converter as fallback
                InitializeConverter(_demuxer.VideoCodecCtx);
            }
        }

        private unsafe void InitializeHardwareAcceleration()
        {
            var codecCtx = _demuxer.VideoCodecCtx;
            if (codecCtx == null) return;

            // No hardware decoding for these codecs
            switch (codecCtx->codec_id)
            {
                case AVCodecID.AV_CODEC_ID_NONE:
                case AVCodecID.AV_CODEC_ID_MJPEG:
                case AVCodecID.AV_CODEC_ID_RAWVIDEO:
                    // These codecs return before any device is created, so they always decode in
                    // software.
                    return;
            }

            // Check if hardware acceleration is available
            var hwDeviceType = GetHardwareType();
            if (hwDeviceType == null) return;

            var type = ffmpeg.av_hwdevice_find_type_by_name(hwDeviceType);
            if (type == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE) return;

            AVBufferRef* hwDeviceCtx = null;
            // A non-zero result means the device could not be opened; acceleration then stays off
            // and decoding continues in software.
            if (ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, type, null, null, 0) == 0)
            {
                _hwDeviceCtx = hwDeviceCtx;
                // The codec context gets its own reference, so releasing _hwDeviceCtx in Dispose
                // leaves the codec's reference in place.
                codecCtx->hw_device_ctx = ffmpeg.av_buffer_ref(_hwDeviceCtx);
                _hwAccelEnabled = true;
            }
        }

        /// <summary>
        /// Picks the first device type FFmpeg recognizes from a per-OS preference list: d3d11va
        /// then dxva2 on Windows, vaapi then vdpau on Linux, videotoolbox on macOS, and null
        /// anywhere else.
        /// </summary>
        private string? GetHardwareType()
        {
            // Return the best available hardware acceleration for the platform
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (IsHWTypeAvailable("d3d11va"))
                    return "d3d11va";
                else if (IsHWTypeAvailable("dxva2")) 
                    return "dxva2";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                if (IsHWTypeAvailable("vaapi"))
                    return "vaapi";
                else if (IsHWTypeAvailable("vdpau")) 
                    return "vdpau";

            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                if (IsHWTypeAvailable("videotoolbox")) 
                    return "videotoolbox";          
            };
            return null;
        }
        private bool IsHWTypeAvailable(string typeName)
        {
            // This checks only that the FFmpeg build knows the type name; opening a device can
            // still fail later.
            var type = ffmpeg.av_hwdevice_find_type_by_name(typeName);
            return type != AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
        }

        /// <summary>
        /// Sizes the BGRA target from the codec dimensions at construction. Frames of a different
        /// size after a mid-stream change are scaled to fit this buffer.
        /// </summary>
        private unsafe void InitializeConverter(AVCodecContext* codecCtx)
        {
            int width = codecCtx->width;
            int height = codecCtx->height;

            // Software conversion fallback
            _swFrame = ffmpeg.av_frame_alloc();
            // Example: 1920x1080 BGRA with alignment 1 needs 1920*1080*4 = 8,294,400 bytes, and
            // linesize[0] becomes 7680.
            _swBufferSize = ffmpeg.av_image_get_buffer_size(AVPixelFormat.AV_PIX_FMT_BGRA, width, height, 1);

            // Allocate buffer for BGRA
            _swBuffer = (byte*)ffmpeg.av_malloc((ulong)_swBufferSize);
            byte_ptrArray4 dstData = new(){
                [0] = _swBuffer,
                [1] = null,
                [2] = null,
                [3] = null
            };
            int_array4 dstLinesize = new()
            {
                [0] = 0,
                [1] = 0,
                [2] = 0,
                [3] = 0
            };

            ffmpeg.av_image_fill_arrays(ref dstData, ref dstLinesize, _swBuffer, AVPixelFormat.AV_PIX_FMT_BGRA, width, height, 1);

            // av_image_fill_arrays fills four-entry arrays, so they are copied into the first four
            // of the frame's data and linesize slots.
            for (uint i = 0; i < 4; i++)
            {
                _swFrame->data[i] = dstData[i];
                _swFrame->linesize[i] = dstLinesize[i];
            }

            _swFrame->width = width;
            _swFrame->height = height;
            _swFrame->format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
        }

        public void Start()
        {
            if (_disposed) return;

            _cts = new CancellationTokenSource();
            _task = Task.Run(() => DecodeLoop(_cts.Token));
        }

        public void Stop()
        {
            _cts?.Cancel();
            try
            {
                _task?.Wait(TimeSpan.FromSeconds(2));
            }
            catch { /* Task may have been cancelled */ }
        }

        private unsafe void DecodeLoop(CancellationToken token)
        {
            var frame = ffmpeg.av_frame_alloc();
            var codecCtx = _demuxer.VideoCodecCtx;

            try
            {
                while (!_packets.IsCompleted && !token.IsCancellationRequested)
                {
                    // Back-pressure: no packet is taken while the clock holds more than 60 frames,
                    // and the loop polls every 10 ms instead; cancellation still ends it.
                    if (_videoClock.FrameCount > 60)
                    {
                        Thread.Sleep(10);
                        continue;
                    }

                    nint packetPtr;
                    try
                    {
                        packetPtr = _packets.Take(token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch
                    {
                        // Take also throws when adding completes while it waits, which ends the
                        // loop the same way.
                        break;
                    }

                    var packet = (AVPacket*)packetPtr;
                    try
                    {
                        DecodePacket(packet, frame, codecCtx);
                    }
                    finally
                    {
                        // The finally frees each taken packet even if decoding throws, because
                        // this loop owns it.
                        ffmpeg.av_packet_free(&packet);
                    }
                }

                // At the end of the stream, a null packet drains the frames the decoder still holds.
                if (_packets.IsCompleted && !token.IsCancellationRequested)
                {
                    DecodePacket(null, frame, codecCtx);
                }
            }
            finally
            {
                ffmpeg.av_frame_free(&frame);
            }
        }

        private unsafe void DecodePacket(AVPacket* packet, AVFrame* frame, AVCodecContext* codecCtx)
        {
            if (codecCtx == null) return;

            int ret = ffmpeg.avcodec_send_packet(codecCtx, packet);
            if (ret < 0) return;

            while (true)
            {
                ret = ffmpeg.avcodec_receive_frame(codecCtx, frame);
                // With the null flush packet, draining continues until the codec returns
                // AVERROR_EOF.
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF || ret < 0)
                    break;

                ProcessFrame(frame);
                // Unreferences the frame's buffers before the frame is reused for the next
                // receive; the bitmap already holds its own copy of the pixels.
                ffmpeg.av_frame_unref(frame);
            }
        }

        private unsafe void ProcessFrame(AVFrame* frame)
        {
            try
            {
                // Calculate PTS
                double pts = CalculateFramePts(frame);
                // The timestamp is computed before conversion; a failed conversion (null) raises
                // no event but still advances _frameNumber.
                SKBitmap? bitmap = ConvertFrameToSKBitmap(frame);

                if (bitmap != null)
                {
                    var decodedFrame = new DecodedVideoFrame(bitmap, pts);
                    // The decoder keeps no reference to the frame after raising the event.
                    VideoFrameDecoded?.Invoke(decodedFrame);
                }

                _frameNumber++;
            }
            catch (Exception)
            {
            }
        }

        private unsafe double CalculateFramePts(AVFrame* frame)
        {
            if (frame->pts != ffmpeg.AV_NOPTS_VALUE)
            {
                // Example: pts 180000 with a 1/90000 time base gives 2.0 s.
                return frame->pts * _videoTimeBase;
            }
            else if (frame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE)
            {
                return frame->best_effort_timestamp * _videoTimeBase;
            }
            else
            {
                // Estimate based on frame number and framerate
                var codecCtx = _demuxer.VideoCodecCtx;
                double fps = 25.0;

                if (codecCtx != null && codecCtx->framerate.num > 0)
                {
                    // Example: a framerate of 30000/1001 gives about 29.97 fps, so frame 60 maps
                    // to about 2.002 s; 25 fps is used when neither rate is set.
                    fps = (double)codecCtx->framerate.num / codecCtx->framerate.den;
                }
                else if (codecCtx != null && codecCtx->time_base.num > 0)
                {
                    // A codec time base of 1/25 is read as 25 frames per second.
                    fps = (double)codecCtx->time_base.den / codecCtx->time_base.num;
                }

                return _frameNumber / fps;
            }
        }

        private unsafe SKBitmap? ConvertFrameToSKBitmap(AVFrame* frame)
        {
            AVFrame* processedFrame = frame;
            bool needsCleanup = false;

            try
            {
                // Handle hardware frames
                if (_hwAccelEnabled && IsHardwareFrame(frame))
                {
                    // A hardware frame's pixels live on the device, so they are first transferred
                    // into a new system-memory frame.
                    processedFrame = DownloadHardwareFrame(frame);
                    if (processedFrame == null) return null;
                    needsCleanup = true;
                }

                return ConvertToSkBitmap(processedFrame);
            }
            finally
            {
                if (needsCleanup && processedFrame != null)
                {
                    // The downloaded frame is freed here; the returned bitmap has its own copy of
                    // the pixels.
                    ffmpeg.av_frame_free(&processedFrame);
                }
            }
        }

        private unsafe bool IsHardwareFrame(AVFrame* frame)
        {
            var desc = ffmpeg.av_pix_fmt_desc_get((AVPixelFormat)frame->format);
            return desc != null && (desc->flags & ffmpeg.AV_PIX_FMT_FLAG_HWACCEL) != 0;
        }

        private unsafe AVFrame* DownloadHardwareFrame(AVFrame* hwFrame)
        {
            AVFrame* swFrame = ffmpeg.av_frame_alloc();
            if (swFrame == null) return null;

            if (ffmpeg.av_hwframe_transfer_data(swFrame, hwFrame, 0) < 0)
            {
                ffmpeg.av_frame_free(&swFrame);
                return null;
            }

            return swFrame;
        }

        private unsafe SKBitmap? ConvertToSkBitmap(AVFrame* frame)
        {
            int width = frame->width;
            int height = frame->height;
            AVPixelFormat currentFormat = (AVPixelFormat)frame->format;

            // Fast path for BGRA

            if (currentFormat == AVPixelFormat.AV_PIX_FMT_BGRA)
            {
                // A frame that is already BGRA is copied straight into a bitmap without using the
                // scaler.
                return CreateBitmapFromBGRA(frame);
            }

            // Otherwise convert to BGRA. The scaler is rebuilt when the frame's size or format
            // changes, and always writes the BGRA target's own size.
            _swsCtx = ffmpeg.sws_getCachedContext(_swsCtx,
                width, height, currentFormat,
                _swFrame->width, _swFrame->height, AVPixelFormat.AV_PIX_FMT_BGRA,
                ffmpeg.SWS_BILINEAR,
                null, null, null);

            if (_swsCtx == null) return null;

            // Scales the whole frame, rows 0 to height, into _swFrame; e.g. a 1280x720 yuv420p
            // frame is resized to fit a 1920x1080 target.
            int result = ffmpeg.sws_scale(_swsCtx,
                frame->data, frame->linesize, 0, height,
                _swFrame->data, _swFrame->linesize);

            // sws_scale returns the number of output rows it wrote; anything other than the target
            // height yields no bitmap.
            if (result != _swFrame->height) return null;

            // _swFrame is reused for every frame, so the bitmap must copy it before the next
            // conversion overwrites it.
            return CreateBitmapFromBGRA(_swFrame);
        }

        private unsafe SKBitmap CreateBitmapFromBGRA(AVFrame* frame)
        {
            var bitmap = new SKBitmap(
                frame->width,
                frame->height,
                SKColorType.Bgra8888,
                SKAlphaType.Premul);

            nint pixelPtr = bitmap.GetPixels();
            int srcStride = frame->linesize[0];
            int dstStride = bitmap.RowBytes;

            // Rows are copied one at a time because the source linesize can include padding and
            // differ from the bitmap's RowBytes; e.g. with both at 7680, each row copies 7680
            // bytes.
            for (int y = 0; y < frame->height; y++)
            {
                nint srcLine = (nint)(frame->data[0] + y * srcStride);
                nint dstLine = pixelPtr + y * dstStride;

                // Copy pixel data (4 bytes per pixel for BGRA)
                int copyBytes = Math.Min(srcStride, dstStride);
                // Copies at most the smaller of the two strides, so the copy stays within both the
                // source row and the destination row.
                Buffer.MemoryCopy(srcLine.ToPointer(), dstLine.ToPointer(), dstStride, copyBytes);
            }

            return bitmap;
        }

        public unsafe void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Stop is called before freeing the scaler, target frame, buffer and device reference
            // that the loop uses.
            Stop();

            // Cleanup software converter
            if (_swsCtx != null)
            {
                ffmpeg.sws_freeContext(_swsCtx);
                _swsCtx = null;
            }

            if (_swFrame != null)
            {
                var frame = _swFrame;
                ffmpeg.av_frame_free(&frame);
                _swFrame = null;
            }

            if (_swBuffer != null)
            {
                ffmpeg.av_free(_swBuffer);
                _swBuffer = null;
            }

            // Cleanup hardware acceleration
            if (_hwDeviceCtx != null)
            {
                var hwCtx = _hwDeviceCtx;
                // Releases only this decoder's reference; the codec context's reference is
                // released together with that context.
                ffmpeg.av_buffer_unref(&hwCtx);
                _hwDeviceCtx = null;
            }
        }
    }
}
