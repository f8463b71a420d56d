/*
 * Drives an FFmpeg video encoder's send/receive loop. Each frame submission that gets EAGAIN
 * drains the ready packets and then retries, and after acceptance it drains again so every ready
 * packet reaches publishPacket. Each public entry point wraps either the real codec calls
 * (NativeCodecIo) or caller delegates (DelegateCodecIo) in a struct that is passed by ref to one
 * generic core, so the same state machine runs against native FFmpeg or against substitute
 * callbacks. DrainAvailable calls publishPacket once per successful receive and classifies how the
 * drain stopped. The cores turn a drain with no progress, or an unexpected EOF, into exceptions,
 * and Flush requires the encoder to end at EOF.
 */
using System.Runtime.CompilerServices;
using FFmpegApi = FFmpeg.AutoGen.ffmpeg;
using NativeCodecContext = FFmpeg.AutoGen.AVCodecContext;
using NativeFrame = FFmpeg.AutoGen.AVFrame;
using NativePacket = FFmpeg.AutoGen.AVPacket;
using Result = CallaVia.Studio.Shared.FfmpegErrorCodes;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>
/// Encapsulates avcodec_receive_packet drain-before-admit and exact EAGAIN/EOF checks.
/// </summary>
internal static class AvcodecVideoIoMachine
{
    /// <summary>
    /// Read once from the shared error-code table and compared against every send and receive
    /// result that is not 0 or EOF.
    /// </summary>
    private static readonly int AvErrorAgain = Result.Again;

    /// <summary>
    /// The packet is the single buffer that every receive writes into, and avcodec_receive_packet
    /// unreferences it before refilling it. So publishPacket, which runs between receives, is the
    /// only point where each packet's contents can be taken.
    /// </summary>
    internal static unsafe void SendFrame(
        NativeCodecContext* codecContext, NativeFrame* frame, NativePacket* packet,
        Action publishPacket, Action frameAccepted)
    {
        if (codecContext == null)
        {
            throw new ArgumentNullException(nameof(codecContext));
        }
        if (frame == null)
        {
            throw new ArgumentNullException(nameof(frame));
        }
        if (packet == null)
        {
            throw new ArgumentNullException(nameof(packet));
        }
        ArgumentNullException.ThrowIfNull(publishPacket);
        ArgumentNullException.ThrowIfNull(frameAccepted);
        var io = new NativeCodecIo(codecContext, frame, packet);
        SendFrameCore(ref io, publishPacket, frameAccepted);
    }

    /// <summary>
    /// Runs the same loop as the pointer overload, but send and receive are arbitrary callbacks
    /// that return FFmpeg-style codes, so the state machine runs without a native codec.
    /// </summary>
    internal static void SendFrame(
        Func<int> sendFrame, Func<int> receivePacket,
        Action publishPacket, Action frameAccepted)
    {
        ArgumentNullException.ThrowIfNull(sendFrame);
        ArgumentNullException.ThrowIfNull(receivePacket);
        ArgumentNullException.ThrowIfNull(publishPacket);
        ArgumentNullException.ThrowIfNull(frameAccepted);
        var io = new DelegateCodecIo(sendFrame, receivePacket);
        SendFrameCore(ref io, publishPacket, frameAccepted);
    }

    internal static unsafe void Flush(NativeCodecContext* codecContext, NativePacket* packet, Action publishPacket)
    {
        if (codecContext == null)
        {
            throw new ArgumentNullException(nameof(codecContext));
        }
        if (packet == null)
        {
            throw new ArgumentNullException(nameof(packet));
        }
        ArgumentNullException.ThrowIfNull(publishPacket);
        // A null frame makes avcodec_send_frame put the encoder into end-of-stream draining.
        var io = new NativeCodecIo(codecContext, null, packet);
        FlushCore(ref io, publishPacket);
    }

    internal static void Flush(Func<int> sendEndOfStream, Func<int> receivePacket, Action publishPacket)
    {
        ArgumentNullException.ThrowIfNull(sendEndOfStream);
        ArgumentNullException.ThrowIfNull(receivePacket);
        ArgumentNullException.ThrowIfNull(publishPacket);
        var io = new DelegateCodecIo(sendEndOfStream, receivePacket);
        FlushCore(ref io, publishPacket);
    }

    private static void SendFrameCore<TCodecIo>(ref TCodecIo io, Action publishPacket, Action frameAccepted)
        where TCodecIo : struct, ICodecIo
    {
        // Sends until the result is 0. On EAGAIN it drains packets and retries, and a drain that
        // published nothing would make the retry spin forever, so ValidateRetryBoundary throws in
        // that case.
        while (true)
        {
            int sendResult = io.Send();
            if (sendResult == 0)
            {
                frameAccepted();
                break;
            }
            // EOF on a frame send means the encoder was already flushed, so this frame can never
            // be accepted.
            if (sendResult == FFmpegApi.AVERROR_EOF)
            {
                throw CreateFailure("avcodec_send_frame", sendResult);
            }
            if (sendResult != AvErrorAgain)
            {
                throw CreateFailure("avcodec_send_frame", sendResult);
            }
            ValidateRetryBoundary(DrainAvailable(ref io, publishPacket), "avcodec_send_frame");
        }

        // Drains whatever the encoder has ready after acceptance. EOF here would mean the stream
        // ended even though a real frame was just submitted.
        if (DrainAvailable(ref io, publishPacket) == ReceiveBoundary.EndOfStream)
        {
            throw new InvalidOperationException(
                "avcodec_receive_packet reached EOF after accepting a non-terminal video frame.");
        }
    }

    private static void FlushCore<TCodecIo>(ref TCodecIo io, Action publishPacket) where TCodecIo : struct, ICodecIo
    {
        while (true)
        {
            int sendResult = io.Send();
            // EOF on the end-of-stream send means draining had already started or finished, so the
            // flush is treated as done.
            if (sendResult == FFmpegApi.AVERROR_EOF)
            {
                return;
            }
            if (sendResult == 0)
            {
                break;
            }
            if (sendResult != AvErrorAgain)
            {
                throw CreateFailure("avcodec_send_frame(NULL)", sendResult);
            }
            // A drain that reaches EOF ends the flush. Packets followed by EAGAIN let the loop
            // resend the end-of-stream signal, and EAGAIN with no packets throws.
            ReceiveBoundary receiveBoundary = DrainAvailable(ref io, publishPacket);
            if (receiveBoundary == ReceiveBoundary.EndOfStream)
            {
                return;
            }
            if (receiveBoundary == ReceiveBoundary.NeedInputWithoutPacket)
            {
                throw new InvalidOperationException(
                    "avcodec_send_frame(NULL) returned EAGAIN without receive progress.");
            }
        }

        // Once end-of-stream is accepted, the encoder must emit all remaining packets and then
        // EOF. EAGAIN at this point would leave packets unflushed, so it throws.
        if (DrainAvailable(ref io, publishPacket) != ReceiveBoundary.EndOfStream)
        {
            throw new InvalidOperationException(
                "avcodec_receive_packet returned EAGAIN before EOF after avcodec_send_frame(NULL) was accepted.");
        }
    }

    private static void ValidateRetryBoundary(ReceiveBoundary boundary, string operation)
    {
        if (boundary == ReceiveBoundary.EndOfStream)
        {
            throw new InvalidOperationException(operation + " returned EAGAIN after the video encoder reached EOF.");
        }
        if (boundary == ReceiveBoundary.NeedInputWithoutPacket)
        {
            throw new InvalidOperationException(operation + " returned EAGAIN without receive progress.");
        }
    }

    private static ReceiveBoundary DrainAvailable<TCodecIo>(ref TCodecIo io, Action publishPacket)
        where TCodecIo : struct, ICodecIo
    {
        // Packets are counted only to tell whether EAGAIN came after progress. For example, two
        // packets then EAGAIN give NeedInputAfterPackets, while EAGAIN on the first receive gives
        // NeedInputWithoutPacket.
        int packetCount = 0;
        int receiveResult;
        while ((receiveResult = io.Receive()) == 0)
        {
            publishPacket();
            packetCount++;
        }
        return ClassifyReceiveBoundary(receiveResult, packetCount);
    }

    private static ReceiveBoundary ClassifyReceiveBoundary(int receiveResult, int packetCount)
    {
        if (receiveResult == AvErrorAgain)
        {
            return packetCount > 0 ? ReceiveBoundary.NeedInputAfterPackets : ReceiveBoundary.NeedInputWithoutPacket;
        }
        if (receiveResult == FFmpegApi.AVERROR_EOF)
        {
            return ReceiveBoundary.EndOfStream;
        }
        // Any code other than EAGAIN or EOF, including a negative error, is reported as an encoder
        // failure.
        throw CreateFailure("avcodec_receive_packet", receiveResult);
    }

    private static InvalidOperationException CreateFailure(string operation, int error)
        => new($"{operation} failed: FFmpeg error {error}.");

    /// <summary>
    /// Holds raw pointers without owning them, so the context, frame and packet have to stay alive
    /// for the duration of the call.
    /// </summary>
    private readonly struct NativeCodecIo : ICodecIo
    {
        private readonly unsafe NativeCodecContext* _codecContext;
        private readonly unsafe NativeFrame* _frame;
        private readonly unsafe NativePacket* _packet;

        internal unsafe NativeCodecIo(NativeCodecContext* codecContext, NativeFrame* frame, NativePacket* packet)
        {
            _codecContext = codecContext;
            _frame = frame;
            _packet = packet;
        }

        public unsafe int Send() => FFmpegApi.avcodec_send_frame(_codecContext, _frame);
        public unsafe int Receive() => FFmpegApi.avcodec_receive_packet(_codecContext, _packet);
    }

    private readonly struct DelegateCodecIo : ICodecIo
    {
        private readonly Func<int> _send;
        private readonly Func<int> _receive;

        internal DelegateCodecIo(Func<int> send, Func<int> receive)
        {
            _send = send;
            _receive = receive;
        }

        public int Send() => _send();
        public int Receive() => _receive();
    }

    /// <summary>
    /// Because the cores take this interface through a struct-constrained generic parameter, calls
    /// reach the wrapper without boxing it.
    /// </summary>
    private interface ICodecIo
    {
        int Send();
        int Receive();
    }

    /// <summary>
    /// NeedInputAfterPackets is the only boundary that lets either retry loop continue; the other
    /// two values end or fail the call.
    /// </summary>
    private enum ReceiveBoundary
    {
        NeedInputWithoutPacket,
        NeedInputAfterPackets,
        EndOfStream
    }
}
