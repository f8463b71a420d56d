using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components.Platform;

public unsafe partial class AvcodecRecordingOutput
{
    /// <summary>
    /// Creates the staged file, points the muxer at it through retained custom IO and writes the
    /// header; only publication gives the file its final name.
    /// </summary>
    private void CommitExternalOutput()
    {
        if (_formatCtx == null || _formatCtx->oformat == null)
            throw new InvalidOperationException("Recording output context was not prepared.");
        _formatCtx->interrupt_callback.callback = _interruptDelegate;
        if ((_formatCtx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
        {
            if (_recordingArtifact != null)
                throw new InvalidOperationException("Recording output already owns an artifact.");
            var artifact = RetainedOutputArtifact.CreateNew(
                _outputPath, RetainedOutputArtifactStagingPattern.CallaViaEnginePid, 1);
            _recordingArtifact = artifact;
            _retainedOutputAvio = RetainedFileAvioContext.CreateWriter(artifact.Stream, true);
            _formatCtx->pb = _retainedOutputAvio.Context;
            // FFmpeg must not close pb itself; CloseOutputIo and Dispose own it.
            _formatCtx->flags |= ffmpeg.AVFMT_FLAG_CUSTOM_IO;
        }

        ThrowIfRecordingIoFailed(ffmpeg.avformat_write_header(_formatCtx, null), "avformat_write_header");
        _headerWritten = true;
    }

    /// <summary>Flushes the staged file to disk and detaches the custom IO; returns the AVIO error, if any.</summary>
    private int CloseOutputIo()
    {
        var io = _retainedOutputAvio;
        if (io == null)
            return 0;
        io.FlushToDisk();
        int error = io.Context->error;
        if (_formatCtx != null)
            _formatCtx->pb = null;
        _retainedOutputAvio = null;
        io.Dispose();
        return error < 0 ? error : 0;
    }

    /// <summary>Writes one SubRip cue into the subtitle stream; times are nanoseconds on the recording timeline.</summary>
    public bool WriteSubtitleCue(string text, long startNs, long endNs)
    {
        if (string.IsNullOrEmpty(text) || endNs <= startNs || startNs < 0)
            return false;
        using (_writeLock.EnterScope())
        {
            var stream = _subtitleStream;
            var packet = _subtitlePacket;
            if (!_isRecording || !_headerWritten || _formatCtx == null || stream == null || packet == null)
                return false;
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            if (ffmpeg.av_new_packet(packet, bytes.Length) < 0)
                return false;
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, (nint)packet->data, bytes.Length);
            packet->stream_index = stream->index;
            packet->pts = ffmpeg.av_rescale_q(startNs / 1_000_000, SrtTimeBase, stream->time_base);
            packet->dts = packet->pts;
            packet->duration = ffmpeg.av_rescale_q((endNs - startNs) / 1_000_000, SrtTimeBase, stream->time_base);
            int result = ffmpeg.av_interleaved_write_frame(_formatCtx, packet);
            ffmpeg.av_packet_unref(packet);
            return result >= 0;
        }
    }
}
