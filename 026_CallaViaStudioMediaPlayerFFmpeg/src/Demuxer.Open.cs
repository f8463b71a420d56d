/*
 * Opens a media input with FFmpeg, finds its best video and audio streams and opens a decoder
 * context for each one found, storing the contexts and indices on the demuxer. Each failure
 * throws, carrying FFmpeg's error text where FFmpeg returned a code.
 */
using System;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
    public partial class Demuxer
    {
        /// <summary>
        /// Opens the input, reads its stream info and opens a decoder for the best video and the
        /// best audio stream; a missing stream leaves its index at -1 and its codec context null.
        /// </summary>
        private unsafe void OpenInputAndFindStreams()
        {
            AVFormatContext* ctx = null;
            // avformat_open_input frees the context itself on failure, so there is nothing to
            // close before throwing; the field is set only once the open succeeded.
            int ret = ffmpeg.avformat_open_input(&ctx, _url, null, null);
            if (ret < 0)
                throw new InvalidOperationException($"Could not open '{_url}': {GetErrorText(ret)}");
            _formatContext = ctx;

            ret = ffmpeg.avformat_find_stream_info(_formatContext, null);
            if (ret < 0)
                throw new InvalidOperationException($"Could not read stream info of '{_url}': {GetErrorText(ret)}");

            // av_find_best_stream returns a negative error code when no stream of that type
            // exists; the next lines normalise any negative value to -1.
            VideoStreamIndex = ffmpeg.av_find_best_stream(_formatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            AudioStreamIndex = ffmpeg.av_find_best_stream(_formatContext, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, null, 0);
            if (VideoStreamIndex < 0) VideoStreamIndex = -1;
            if (AudioStreamIndex < 0) AudioStreamIndex = -1;
            // An input with only audio or only video is accepted; only one with neither is
            // rejected.
            if (VideoStreamIndex < 0 && AudioStreamIndex < 0)
                throw new InvalidOperationException($"'{_url}' has neither a video nor an audio stream.");

            if (VideoStreamIndex >= 0) VideoCodecCtx = OpenCodec(VideoStreamIndex);
            if (AudioStreamIndex >= 0) AudioCodecCtx = OpenCodec(AudioStreamIndex);
        }

        private unsafe AVCodecContext* OpenCodec(int streamIndex)
        {
            var parameters = _formatContext->streams[streamIndex]->codecpar;
            var codec = ffmpeg.avcodec_find_decoder(parameters->codec_id);
            if (codec == null)
                throw new NotSupportedException($"No decoder for codec {parameters->codec_id}.");

            var codecCtx = ffmpeg.avcodec_alloc_context3(codec);
            // Stream parameters are copied into the new context before opening; a failure in
            // either step frees the context before throwing, and the open is skipped when the copy
            // already failed.
            int ret = ffmpeg.avcodec_parameters_to_context(codecCtx, parameters);
            if (ret >= 0) ret = ffmpeg.avcodec_open2(codecCtx, codec, null);
            if (ret < 0)
            {
                ffmpeg.avcodec_free_context(&codecCtx);
                throw new InvalidOperationException($"Could not open decoder {parameters->codec_id}: {GetErrorText(ret)}");
            }
            return codecCtx;
        }
    }
}
