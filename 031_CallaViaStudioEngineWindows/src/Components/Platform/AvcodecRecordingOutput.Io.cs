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
}
