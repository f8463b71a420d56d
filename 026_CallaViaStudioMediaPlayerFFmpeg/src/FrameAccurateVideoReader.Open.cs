using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

public sealed unsafe partial class FrameAccurateVideoReader
{
    /// <summary>
    /// Opens the file and a software decoder for its best video stream, within the same 30-second
    /// budget and cancellation as every other operation; a failed open releases what it took.
    /// </summary>
    public FrameAccurateVideoReader(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _converter = new FfmpegSoftwareVideoConverter();
        _interrupt = Interrupt;
        BeginOperation(cancellationToken);
        try
        {
            var format = avformat_alloc_context();
            if (format == null) throw new OutOfMemoryException("avformat_alloc_context failed.");
            format->interrupt_callback.callback = _interrupt;
            Check(avformat_open_input(&format, path, null, null));
            _format = format;
            Check(avformat_find_stream_info(_format, null));

            AVCodec* decoder = null;
            _stream = av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &decoder, 0);
            if (_stream < 0 || decoder == null) throw new NotSupportedException("The file has no decodable video stream.");
            var stream = _format->streams[_stream];
            _timeBase = av_q2d(stream->time_base);
            if (!(_timeBase > 0)) throw new NotSupportedException("The video stream has no valid time base.");

            _codec = avcodec_alloc_context3(decoder);
            if (_codec == null) throw new OutOfMemoryException("avcodec_alloc_context3 failed.");
            Check(avcodec_parameters_to_context(_codec, stream->codecpar));
            _codec->pkt_timebase = stream->time_base;
            Check(avcodec_open2(_codec, decoder, null));

            _packet = av_packet_alloc();
            _decoded = av_frame_alloc();
            _current = av_frame_alloc();
            _previous = av_frame_alloc();
            _ahead = av_frame_alloc();
            if (_packet == null || _decoded == null || _current == null || _previous == null || _ahead == null)
                throw new OutOfMemoryException("FFmpeg frame allocation failed.");

            _startTicks = stream->start_time != AV_NOPTS_VALUE ? stream->start_time : 0;
            StartTime = _startTicks * _timeBase;
            Duration = stream->duration > 0 && stream->duration != AV_NOPTS_VALUE
                ? stream->duration * _timeBase
                : _format->duration > 0 ? _format->duration / (double)AV_TIME_BASE : 0;
            var rate = stream->avg_frame_rate.num > 0 ? stream->avg_frame_rate : stream->r_frame_rate;
            FrameRate = rate.den > 0 ? av_q2d(rate) : 0;
            Width = _codec->width;
            Height = _codec->height;
            for (var i = 0; i < _format->nb_streams; i++)
            {
                var type = _format->streams[i]->codecpar->codec_type;
                HasAudio |= type == AVMediaType.AVMEDIA_TYPE_AUDIO;
                HasSubtitles |= type == AVMediaType.AVMEDIA_TYPE_SUBTITLE;
            }
        }
        catch
        {
            // Nothing native was taken when the libraries could not be loaded at all.
            if (_format != null) Dispose();
            throw;
        }
    }
}
