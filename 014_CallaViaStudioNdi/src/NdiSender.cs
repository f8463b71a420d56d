/*
 * Publishes video and audio through one native NDI sender handle, either as raw frames with
 * SDK-synthesized timecodes or as program frames with caller timestamps. Under the video gate,
 * each frame is copied into one of two owned native buffers, submitted asynchronously, and only
 * then is the buffer index flipped, so the frame the SDK may still read is not overwritten. Audio
 * runs under a separate gate that converts interleaved samples into a reused planar array. The
 * first submission on either path fixes raw or program mode, and a failed video submission or
 * destroy quarantines the sender.
 */
using System.Runtime.InteropServices;
using NewTek;
using NewTek.NDI;

namespace CallaVia.Studio.Ndi;

/// <summary>
/// NDI-output сериализует video/audio отдельными locks над независимыми portable state.
/// Общее NDI SDK sender instance обязано оставаться живым дольше каждого вызова; direction-owned
/// adaptation state и video buffers живут до совпадающего SDK destroy contract.
/// </summary>
public sealed class NdiSender : INdiProgramOutputSender
{
    /// <summary>
    /// Kept as an int in _submissionMode so Interlocked can move it once from Unspecified to Raw or
    /// Program; nothing shown resets it.
    /// </summary>
    private enum SubmissionMode { Unspecified, Raw, Program }
    private readonly System.Action<string>? _log;private readonly INdiSenderBackend _backend;private readonly INdiSenderBufferAllocator _bufferAllocator;
    private readonly Lock _videoGate=new();private readonly Lock _audioGate=new();
    /// <summary>
    /// Two video slots, with byte sizes tracking each allocation (0 means none); sizes only grow
    /// until ReleaseVideoBuffers.
    /// </summary>
    private readonly nint[] _videoBuffers=new nint[2];private readonly int[] _videoBufferBytes=new int[2];
    /// <summary>
    /// _terminalVideoFailure is volatile because it is set under the video gate but read under the
    /// audio gate by raw audio; _nextVideoBuffer is the slot the next copy writes, 0 or 1.
    /// </summary>
    private nint _send;private bool _disposed;private volatile bool _terminalVideoFailure;private int _nextVideoBuffer;
    /// <summary>
    /// The retained program frame keeps its p_data pointer into a video slot, so a repeat can
    /// resubmit it without copying.
    /// </summary>
    private int _submissionMode;private bool _hasProgramVideoFrame;private NDIlib.video_frame_v2_t _lastProgramVideoFrame;
    private float[] _planar=Array.Empty<float>();
    public NdiSender(string name,INdiRuntime runtime,System.Action<string>? log=null):
        this(name,runtime,log,NativeNdiSenderBackend.Instance){}
    internal NdiSender(string name,INdiRuntime runtime,System.Action<string>? log,INdiSenderBackend backend,
        INdiSenderBufferAllocator? bufferAllocator=null){
        _log=log;_backend=backend??throw new ArgumentNullException(nameof(backend));
        _bufferAllocator=bufferAllocator??NativeNdiSenderBufferAllocator.Instance;
        // An unavailable or null runtime leaves _send at zero without throwing: raw sends then
        // return silently and program sends throw.
        if(runtime is null||!runtime.IsAvailable){SafeLog("NDI sender '"+name+"' не создан: runtime недоступен ("+(runtime?.UnavailableReason??"null")+").");return;}
        // The native UTF-8 name is freed in the finally right after Create, whether Create
        // returned or threw.
        var utf8=UTF.StringToUtf8(name);
        try{var desc=new NDIlib.send_create_t{p_ndi_name=utf8,p_groups=IntPtr.Zero,clock_video=false,clock_audio=false};
            _send=_backend.Create(ref desc);
        }finally{Marshal.FreeHGlobal(utf8);}
        if(_send==IntPtr.Zero)SafeLog("NDI sender '"+name+"': send_create вернул null.");
    }
    /// <summary>
    /// Read under the video gate so the answer agrees with a concurrent Dispose or quarantine.
    /// </summary>
    public bool IsActive{get{using(_videoGate.EnterScope())return _send!=IntPtr.Zero&&!_disposed&&!_terminalVideoFailure;}}
    /// <summary>
    /// A zero timeout means the count is read without waiting; a missing handle or quarantine
    /// reports 0.
    /// </summary>
    internal int ConnectionCount{get{using(_videoGate.EnterScope())return _send==IntPtr.Zero||_terminalVideoFailure
                ?0:_backend.GetConnectionCount(_send,0);}}
    /// <param name="data">BGRA32 pixels.</param><param name="width">Source width.</param><param name="height">Source height.</param><param name="stride">Bytes per row.</param>
    public void SendVideoBgra(nint data,int width,int height,int stride,int fpsN=60,int fpsD=1){
        // Raw BGRA drops invalid input silently; width 1920 needs stride ≥ 7680, and a width whose
        // ×4 overflows throws OverflowException.
        if(data==IntPtr.Zero||width<=0||height<=0||stride<checked(width*4)||fpsN<=0||fpsD<=0)return;
        using(_videoGate.EnterScope()){
            if(_send==IntPtr.Zero)return;
            ThrowIfVideoSubmissionQuarantined();
            // Row padding is copied too: 7680 × 1080 = 8,294,400 bytes.
            int frameSize=checked(stride*height);
            // Mode is claimed before the copy, so a rejected mix leaves buffers and index
            // untouched.
            EnsureSubmissionMode(SubmissionMode.Raw);
            var pinnedData=CopyToNextVideoBuffer(data,frameSize);
            // long.MaxValue is the SDK's synthesize-timecode value.
            var video=new NDIlib.video_frame_v2_t{
                xres=width,yres=height,FourCC=NDIlib.FourCC_type_e.FourCC_type_BGRA,
                frame_rate_N=fpsN,frame_rate_D=fpsD,picture_aspect_ratio=0.0f,
                frame_format_type=NDIlib.frame_format_type_e.frame_format_type_progressive,
                timecode=long.MaxValue,p_data=pinnedData,line_stride_in_bytes=stride,
                p_metadata=IntPtr.Zero,timestamp=0};
            SubmitVideoFrame(ref video);
        }
    }

    /// <param name="data">NV12 bytes: packed Y rows followed immediately by packed UV rows.</param>
    /// <param name="width">Positive even visible width.</param><param name="height">Positive even visible height.</param>
    /// <param name="stride">Y-plane row length in bytes; UV rows use the same value.</param>
    public void SendVideoNv12(nint data,int width,int height,int stride,int fpsN=60,int fpsD=1){
        // Unlike BGRA, invalid NV12 arguments throw, and they do so before the gate is taken.
        ValidateNv12Frame(data,width,height,stride,fpsN,fpsD);
        using(_videoGate.EnterScope()){
            if(_send==IntPtr.Zero)return;
            ThrowIfVideoSubmissionQuarantined();
            // Y rows plus half as many UV rows at the same stride: 1920 × 1080 gives 2,073,600 +
            // 1,036,800 = 3,110,400 bytes.
            int frameSize=checked(stride*height+stride*(height/2));
            EnsureSubmissionMode(SubmissionMode.Raw);
            var video=CreateNv12Frame(CopyToNextVideoBuffer(data,frameSize),width,height,stride,fpsN,fpsD,long.MaxValue);
            SubmitVideoFrame(ref video);
        }
    }

    void INdiProgramOutputSender.SendProgramVideoNv12(nint data,int width,int height,int stride,int fpsN,int fpsD,
        long presentationTimestampNs)
    {
        ValidateNv12Frame(data,width,height,stride,fpsN,fpsD);
        // Converted before locking, so a negative timestamp throws without touching state;
        // 1,234,567 ns becomes 12,345.
        long timecode=ToProgramTimecode(presentationTimestampNs,nameof(presentationTimestampNs));
        using(_videoGate.EnterScope())
        {
            // Unlike the raw path, a missing handle, disposal or quarantine throws here instead of
            // returning.
            ThrowIfProgramSubmissionUnavailable();
            // Compared after truncation: 1,000,099 ns following 1,000,050 ns both give 10,000 and
            // is rejected.
            ValidateProgramVideoTimecode(timecode,presentationTimestampNs);
            int frameSize=checked(stride*height+stride*(height/2));
            EnsureSubmissionMode(SubmissionMode.Program);
            var video=CreateNv12Frame(CopyToNextVideoBuffer(data,frameSize),width,height,stride,fpsN,fpsD,timecode);
            SubmitVideoFrame(ref video);
            // Retained only after SubmitVideoFrame returned, since it throws on failure; the copy
            // points at the buffer just submitted.
            _lastProgramVideoFrame=video;
            _hasProgramVideoFrame=true;
        }
    }

    void INdiProgramOutputSender.RepeatProgramVideoFrame(long presentationTimestampNs)
    {
        long timecode=ToProgramTimecode(presentationTimestampNs,nameof(presentationTimestampNs));
        using(_videoGate.EnterScope())
        {
            ThrowIfProgramSubmissionUnavailable();
            if(!_hasProgramVideoFrame)
                throw new InvalidOperationException("A program repeat requires a successfully submitted source frame.");
            ValidateProgramVideoTimecode(timecode,presentationTimestampNs);
            EnsureSubmissionMode(SubmissionMode.Program);
            var repeat=_lastProgramVideoFrame;
            repeat.timecode=timecode;
            // No flip, because no new copy was made: after a program send the index already names
            // the other slot, and flipping would make the next copy overwrite the buffer just
            // resubmitted.
            SubmitVideoFrame(ref repeat,advanceProducerBuffer:false);
            _lastProgramVideoFrame=repeat;
        }
    }

    /// <summary>
    /// Even sizes are required because NV12 chroma covers 2×2 pixel blocks; stride ≥ width since
    /// each Y sample is one byte.
    /// </summary>
    private static void ValidateNv12Frame(nint data,int width,int height,int stride,int fpsN,int fpsD)
    {
        if(data==IntPtr.Zero)throw new ArgumentException("NV12 frame data pointer must be non-zero.",nameof(data));
        if(width<=0||(width&1)!=0)throw new ArgumentOutOfRangeException(nameof(width),width,"NV12 width must be positive and even.");
        if(height<=0||(height&1)!=0)throw new ArgumentOutOfRangeException(nameof(height),height,"NV12 height must be positive and even.");
        if(stride<width)throw new ArgumentOutOfRangeException(nameof(stride),stride,"NV12 stride must be at least width.");
        if(fpsN<=0)throw new ArgumentOutOfRangeException(nameof(fpsN),fpsN,"Frame-rate numerator must be positive.");
        if(fpsD<=0)throw new ArgumentOutOfRangeException(nameof(fpsD),fpsD,"Frame-rate denominator must be positive.");
    }

    private static NDIlib.video_frame_v2_t CreateNv12Frame(nint ownedData,int width,int height,int stride,int fpsN,
        int fpsD,long timecode)
    {
        return new NDIlib.video_frame_v2_t{xres=width,yres=height,
            FourCC=NDIlib.FourCC_type_e.NDIlib_FourCC_video_type_NV12,frame_rate_N=fpsN,frame_rate_D=fpsD,
            picture_aspect_ratio=0,frame_format_type=NDIlib.frame_format_type_e.frame_format_type_progressive,
            timecode=timecode,p_data=ownedData,line_stride_in_bytes=stride,p_metadata=IntPtr.Zero,
            timestamp=0};
    }

    private void SubmitVideoFrame(ref NDIlib.video_frame_v2_t frame,bool advanceProducerBuffer=true)
    {
        try
        {
            _backend.SendVideoAsync(_send,ref frame);
            // Advance only after SDK submission.
            if(advanceProducerBuffer)_nextVideoBuffer^=1;
        }
        catch(Exception exception)
        {
            // After a throwing async send the SDK may or may not hold the buffer, so all later
            // video and program work is refused and the index stays unflipped; dropping retention
            // keeps a repeat from resubmitting that pointer.
            _terminalVideoFailure=true;
            ClearProgramVideoRetention();
            SafeLog("NDI async video submission failed; sender quarantined until destroy: "
                +$"{exception.GetType().Name}: {exception.Message}");
            throw new InvalidOperationException(
                "NDI async video submission failed; native buffer ownership is unknown.",exception);
        }
    }

    private static long ToProgramTimecode(long timestampNs,string parameterName)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(timestampNs,parameterName);
        // Integer division truncates; anything under 100 ns maps to 0.
        return timestampNs/100L;
    }

    private void ValidateProgramVideoTimecode(long timecode,long presentationTimestampNs)
    {
        // The first program frame accepts any non-negative timecode, including 0.
        if(_hasProgramVideoFrame&&timecode<=_lastProgramVideoFrame.timecode)
            throw new ArgumentOutOfRangeException(nameof(presentationTimestampNs),presentationTimestampNs,
                "Program video timecodes must strictly advance in native 100 ns units.");
    }

    private void EnsureSubmissionMode(SubmissionMode mode)
    {
        // Claims the mode only while it is Unspecified, atomically across both gates; the returned
        // old value shows a new claim, the same mode, or a conflict.
        var observed=Interlocked.CompareExchange(ref _submissionMode,(int)mode,(int)SubmissionMode.Unspecified);
        if(observed!=(int)SubmissionMode.Unspecified&&observed!=(int)mode)
            throw new InvalidOperationException("Raw and program media cannot be mixed within one NDI sender epoch.");
    }

    private void ThrowIfProgramSubmissionUnavailable()
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        if(_send==IntPtr.Zero)
            throw new InvalidOperationException("Program submission requires an active NDI sender.");
        ThrowIfVideoSubmissionQuarantined();
    }

    private void ClearProgramVideoRetention()
    {
        _hasProgramVideoFrame=false;
        _lastProgramVideoFrame=default;
    }

    private void ThrowIfVideoSubmissionQuarantined()
    {
        if(_terminalVideoFailure)
            throw new InvalidOperationException(
                "NDI sender is quarantined after an ambiguous async video submission or destroy failure.");
    }
    /// <summary>
    /// Writes the slot not handed to the SDK by the previous submission; the source must have at
    /// least frameBytes readable bytes.
    /// </summary>
    private unsafe nint CopyToNextVideoBuffer(nint source,int frameBytes)
    {
        EnsureVideoBuffer(_nextVideoBuffer,frameBytes);
        nint destination=_videoBuffers[_nextVideoBuffer];
        Buffer.MemoryCopy((void*)source,(void*)destination,frameBytes,frameBytes);
        return destination;
    }
    private void EnsureVideoBuffer(int slot,int frameBytes)
    {
        // Slots only grow: an 8,294,400-byte slot is reused for a 3,110,400-byte frame.
        if(_videoBufferBytes[slot]>=frameBytes)return;
        var replacement=_bufferAllocator.Allocate(frameBytes);
        var obsolete=_videoBuffers[slot];
        _videoBuffers[slot]=replacement;_videoBufferBytes[slot]=frameBytes;
        // The replacement is stored before the old buffer is freed, so a throwing Allocate leaves
        // the slot intact.
        if(obsolete!=IntPtr.Zero)_bufferAllocator.Free(obsolete);
    }
    [System.Diagnostics.Conditional("DEBUG_VERBOSE")]private static void WriteVerbose(string message){}
    /// <summary>
    /// Logger exceptions are swallowed so a failing callback cannot replace the exception being
    /// thrown or abort Dispose.
    /// </summary>
    private void SafeLog(string message){try{_log?.Invoke(message);}catch(Exception){}}

    /// <param name="interleaved">Interleaved float samples.</param><param name="channels">Channel count.</param><param name="sampleRate">Samples per second.</param>
    public void SendAudioInterleaved(ReadOnlySpan<float> interleaved,int channels,int sampleRate){if(channels<=0||sampleRate<=0||interleaved.Length<channels)return;
        // A trailing partial frame is dropped: 7 samples over 2 channels send 3 frames.
        int n=interleaved.Length/channels;if(n<=0)return;
        // Raw audio returns silently on a missing handle or quarantine.
        using(_audioGate.EnterScope()){if(_send==IntPtr.Zero||_terminalVideoFailure)return;
            EnsureSubmissionMode(SubmissionMode.Raw);
            SendPlanarAudio(interleaved,channels,sampleRate,n,long.MaxValue);
        }
    }

    void INdiProgramOutputSender.SendProgramAudioInterleaved(ReadOnlySpan<float> interleaved,int channels,
        int sampleRate,long outputTimestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        // Program audio rejects partial frames: 7 samples over 2 channels throws.
        if(interleaved.Length<channels||interleaved.Length%channels!=0)
            throw new ArgumentException("Program audio must contain complete, nonempty interleaved sample frames.",
                nameof(interleaved));
        long timecode=ToProgramTimecode(outputTimestampNs,nameof(outputTimestampNs));
        using(_audioGate.EnterScope())
        {
            ThrowIfProgramSubmissionUnavailable();
            EnsureSubmissionMode(SubmissionMode.Program);
            SendPlanarAudio(interleaved,channels,sampleRate,interleaved.Length/channels,timecode);
        }
    }

    private unsafe void SendPlanarAudio(ReadOnlySpan<float> interleaved,int channels,int sampleRate,int frames,
        long timecode)
    {
        int samples=checked(frames*channels);
        if(_planar.Length<samples)_planar=new float[samples];
        // Interleaved to planar: L0 R0 L1 R1 L2 R2 becomes L0 L1 L2 R0 R1 R2, each channel
        // starting at ch × frames.
        for(int i=0;i<frames;i++)for(int ch=0;ch<channels;ch++)_planar[ch*frames+i]=interleaved[i*channels+ch];
        fixed(float* dataPointer=_planar)
        {
            // The stride is frames × 4 because each float sample takes 4 bytes.
            var audio=new NDIlib.audio_frame_v2_t{
                sample_rate=sampleRate,no_channels=channels,no_samples=frames,timecode=timecode,
                p_data=(IntPtr)dataPointer,channel_stride_in_bytes=frames*4,
                p_metadata=IntPtr.Zero,timestamp=0};
            _backend.SendAudio(_send,ref audio);
        }
    }
    private void ReleaseVideoBuffers()
    {
        for(int i=0;i<_videoBuffers.Length;i++)
        {
            if(_videoBuffers[i]!=IntPtr.Zero)_bufferAllocator.Free(_videoBuffers[i]);
            _videoBuffers[i]=IntPtr.Zero;_videoBufferBytes[i]=0;
        }
    }
    public void Dispose()
    {
        // Holding both gates, video then audio, keeps every submission out while the handle is
        // destroyed.
        using var videoScope=_videoGate.EnterScope();
        using var audioScope=_audioGate.EnterScope();
        if(_disposed)return;
        nint handle=_send;
        // Without a handle nothing native can hold the buffers, so they are freed at once.
        if(handle==IntPtr.Zero){_disposed=true;ClearProgramVideoRetention();ReleaseVideoBuffers();return;}
        // Destroy may synchronously flush async video. Retain submitted pointers in every ambiguous outcome.
        _terminalVideoFailure=true;
        ClearProgramVideoRetention();
        // If Destroy throws, _send and both buffers are kept, _disposed stays false, and the
        // quarantine set before the call remains.
        try{_backend.Destroy(handle);}catch(Exception exception)
        {SafeLog("NDI sender destroy failed; native handle and video buffers retained: "
            +$"{exception.GetType().Name}: {exception.Message}");throw;}
        _send=IntPtr.Zero;_disposed=true;ReleaseVideoBuffers();
    }
}
