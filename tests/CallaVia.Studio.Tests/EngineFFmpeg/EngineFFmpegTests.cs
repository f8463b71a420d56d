/*
 * Exercises the FFmpeg-backed output pieces on a machine without the FFmpeg libraries. The encoder
 * tests check that a missing library surfaces as NotSupportedException, either directly or
 * wrapped. The other tests call pure policies, an HLS upload helper against a local HttpListener,
 * and an MP4 edit-list editor working on a small file built by the Box and FullBox helpers.
 * FakeFormats answers the native codec queries, so sample-format selection runs without FFmpeg.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.FFmpeg.Components;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Engine.FFmpeg.Streaming;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Shared;
using Xunit;

namespace CallaVia.Studio.Tests.EngineFFmpeg;

public class EngineFFmpegTests
{
    /// <summary>
    /// Pointing the loader at a fresh, empty directory means no FFmpeg library can be found.
    /// </summary>
    public EngineFFmpegTests() =>
        // Binds once per process; no FFmpeg 7 libraries exist on this machine.
        FFmpegInit.Initialise(libraryDirectory: Directory.CreateTempSubdirectory().FullName);

    [Fact]
    public async Task RecordingToFileReportsMissingFfmpegAndLeavesNoFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "take.mkv");
        var encoder = new CrossPlatformVideoEncoder(path);

        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            encoder.InitializeAsync(new EncoderConfig { Width = 64, Height = 64, Fps = 30, OutputPath = path }));

        // The failure may arrive wrapped, so the base exception is the one that must be
        // NotSupportedException.
        Assert.IsType<NotSupportedException>(error.GetBaseException());
        // Disposing the encoder after the failed start reports the same missing library.
        Assert.IsType<NotSupportedException>(Record.Exception(encoder.Dispose)?.GetBaseException());
        // The output directory stays empty, so no partial container is left behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public async Task StreamingReportsMissingFfmpegAsAFailedStart()
    {
        using var encoder = new CrossPlatformStreamingEncoder(
            new StreamingSettings { RtmpUrl = "rtmp://127.0.0.1:9/live", StreamKey = "key" });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            encoder.InitializeAsync(new EncoderConfig { Width = 64, Height = 64, Fps = 30 }));

        // Streaming wraps the missing library in InvalidOperationException and keeps it as the
        // inner exception.
        Assert.IsType<NotSupportedException>(error.InnerException);
    }

    [Fact]
    public async Task HlsSegmentIsUploadedByPutAndAServerRefusalFails()
    {
        // Binding port 0 and then releasing it yields a port the listener can claim.
        int port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/live/");
        listener.Start();
        string root = $"http://127.0.0.1:{port}/live/index.m3u8";
        using var client = new HttpClient(HlsHttpUpload.CreateHandler(root));
        var segment = Path.Combine(Directory.CreateTempSubdirectory().FullName, "seg.tmp");
        File.WriteAllBytes(segment, [1, 2, 3, 4, 5]);

        // The serving task starts before Put so that a server is already waiting for the request;
        // it answers 201 and hands back what it received.
        var received = ServeOnce(listener, HttpStatusCode.Created);
        using (var file = File.OpenRead(segment))
            HlsHttpUpload.Put(client, file, $"http://127.0.0.1:{port}/live/seg1.ts", TimeSpan.FromSeconds(10), () => false);
        var (method, path, body) = await received.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("PUT", "/live/seg1.ts"), (method, path));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, body);

        // A 500 answer must surface as HttpRequestException.
        var refused = ServeOnce(listener, HttpStatusCode.InternalServerError);
        using (var file = File.OpenRead(segment))
            Assert.Throws<HttpRequestException>(() =>
                HlsHttpUpload.Put(client, file, $"http://127.0.0.1:{port}/live/seg2.ts", TimeSpan.FromSeconds(10), () => false));
        await refused.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void EncoderCandidatesFollowTheRequestedCodec()
    {
        string[] platform = ["h264_vaapi", "h264_nvenc", "libopenh264"];

        // Each platform encoder is swapped for its HEVC counterpart in the same order: h264_vaapi
        // becomes hevc_vaapi, h264_nvenc becomes hevc_nvenc, and libopenh264 becomes libkvazaar.
        Assert.Equal(["hevc_vaapi", "hevc_nvenc", "libkvazaar"],
            FfmpegEncoderCandidatePolicy.Resolve(VideoCodec.Hevc, platform));
        // Naming hevc_nvenc puts it first, and hevc_vaapi drops out of the list.
        Assert.Equal(["hevc_nvenc", "libkvazaar"],
            FfmpegEncoderCandidatePolicy.Resolve(VideoCodec.Hevc, platform, "hevc_nvenc"));
        // A preferred encoder of another family is refused, unless the caller lets the platform
        // candidates take over.
        Assert.Throws<ArgumentException>(() =>
            FfmpegEncoderCandidatePolicy.Resolve(VideoCodec.Hevc, platform, "h264_nvenc"));
        // With the mismatch allowed, the H.264 preference is dropped and the full HEVC list
        // returns.
        Assert.Equal(["hevc_vaapi", "hevc_nvenc", "libkvazaar"],
            FfmpegEncoderCandidatePolicy.Resolve(VideoCodec.Hevc, platform, "h264_nvenc",
                allowPreferredImplementationMismatch: true));
    }

    [Fact]
    public void SubtitleAndAudioChoicesFollowTheContainer()
    {
        // A SubRip source becomes mov_text in MP4 and WebVTT in WebM, Matroska carries ASS
        // unchanged, and MPEG-TS accepts none of these.
        Assert.Equal(AVCodecID.AV_CODEC_ID_MOV_TEXT, SubtitleMuxService.SubtitleCodecFor("mp4", AVCodecID.AV_CODEC_ID_SUBRIP));
        Assert.Equal(AVCodecID.AV_CODEC_ID_WEBVTT, SubtitleMuxService.SubtitleCodecFor("webm", AVCodecID.AV_CODEC_ID_SUBRIP));
        Assert.Equal(AVCodecID.AV_CODEC_ID_ASS, SubtitleMuxService.SubtitleCodecFor("matroska", AVCodecID.AV_CODEC_ID_ASS));
        Assert.Throws<NotSupportedException>(() => SubtitleMuxService.SubtitleCodecFor("mpegts", AVCodecID.AV_CODEC_ID_SUBRIP));
        // MP4 keeps AAC priming only with presentation timing; Matroska always keeps it.
        Assert.Equal(RemuxAudioTrimResult.UnsupportedMuxer, AacRemuxTrimPolicy.ClassifyStream("mp4", 1024, 0));
        Assert.Equal(RemuxAudioTrimResult.Preserved, AacRemuxTrimPolicy.ClassifyStream("mp4", 1024, 0, usePresentationTiming: true));
        Assert.Equal(RemuxAudioTrimResult.Preserved, AacRemuxTrimPolicy.ClassifyStream("matroska", 1024, 0));
    }

    [Fact]
    public unsafe void AudioEncoderTakesItsPreferredFormatOrTheFirstAdvertisedOne()
    {
        // The zeroed AVCodec only gives the policy a non-null pointer; FakeFormats never reads it.
        AVCodec* codec = (AVCodec*)System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)sizeof(AVCodec));
        var aacOnlyPlanar = new FakeFormats([(int)AVSampleFormat.AV_SAMPLE_FMT_FLTP], [44_100, 48_000]);
        var anyFormat = new FakeFormats([], []);

        // AAC gets FLTP, the only advertised format, at 48 kHz, which is an advertised rate.
        Assert.Equal(AVSampleFormat.AV_SAMPLE_FMT_FLTP,
            AudioEncoderFormatPolicy.Select(codec, RecordingAudioCodec.Aac, 48_000, aacOnlyPlanar));
        // Empty lists put no limit on the codec, so FLAC gets its preferred S32.
        Assert.Equal(AVSampleFormat.AV_SAMPLE_FMT_S32,
            AudioEncoderFormatPolicy.Select(codec, RecordingAudioCodec.Flac, 48_000, anyFormat));
        // 32 kHz is not among the advertised rates, so AAC is refused.
        Assert.Throws<NotSupportedException>(() =>
            AudioEncoderFormatPolicy.Select(codec, RecordingAudioCodec.Aac, 32_000, aacOnlyPlanar));
        System.Runtime.InteropServices.NativeMemory.Free(codec);
    }

    [Fact]
    public void Mp4AudioDelayPrependsAnEmptyEditAndLengthensTheTrack()
    {
        // A MemoryStream built over a byte array cannot grow, so the bytes are copied into a
        // resizable stream that the editor can lengthen.
        using var mp4 = Expandable(Mp4(primingMediaTime: 1024));

        // 4800 samples at 48 kHz make 100 ms, and 1024 is the AAC priming that the existing edit
        // already skips.
        Mp4AudioDelayEditor.Apply(mp4, [new Mp4AudioDelay(TrackId: 2, SampleRate: 48_000, DelaySamples: 4_800, InitialPadding: 1024)]);

        byte[] edited = mp4.ToArray();
        int elst = Find(edited, "elst");
        // Version 1 widens duration and media time to 64 bits, so after the 4-byte version and
        // flags and the 4-byte count, the entries start at +8 and +28.
        Assert.Equal(1, edited[elst]); // version 1
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32BigEndian(edited.AsSpan(elst + 4)));
        // 4800 samples at 48 kHz are 100 ticks of the 1000 Hz movie timescale, with no media.
        Assert.Equal(100, BinaryPrimitives.ReadInt64BigEndian(edited.AsSpan(elst + 8)));
        // A media time of -1 makes the first entry an empty edit.
        Assert.Equal(-1, BinaryPrimitives.ReadInt64BigEndian(edited.AsSpan(elst + 16)));
        // The second entry keeps the original 5000-tick edit, still starting at media time 1024.
        Assert.Equal(5_000, BinaryPrimitives.ReadInt64BigEndian(edited.AsSpan(elst + 28)));
        Assert.Equal(1024, BinaryPrimitives.ReadInt64BigEndian(edited.AsSpan(elst + 36)));
        // Track and movie durations grow from 5000 to 5100 ticks, which is the original 5 s plus
        // the 100 ms delay.
        Assert.Equal(5_100u, BinaryPrimitives.ReadUInt32BigEndian(edited.AsSpan(Find(edited, "tkhd") + 20)));
        Assert.Equal(5_100u, BinaryPrimitives.ReadUInt32BigEndian(edited.AsSpan(Find(edited, "mvhd") + 16)));

        // An edit list that does not skip exactly the AAC priming was not written by the muxer.
        using var foreign = Expandable(Mp4(primingMediaTime: 0));
        // A priming of 0 does not match the InitialPadding of 1024, so the editor refuses the
        // file.
        Assert.Throws<InvalidDataException>(() =>
            Mp4AudioDelayEditor.Apply(foreign, [new Mp4AudioDelay(2, 48_000, 4_800, 1024)]));
    }

    /// <summary>
    /// Answers the native codec queries from plain arrays, so format and rate selection runs
    /// without FFmpeg.
    /// </summary>
    private sealed unsafe class FakeFormats(int[] formats, int[] rates) : IAudioEncoderFormatNativeApi
    {
        public int GetSupportedSampleFormats(AVCodec* codec, void** configurations, int* configurationCount) =>
            Advertise(formats, configurations, configurationCount);

        public int GetSupportedSampleRates(AVCodec* codec, void** configurations, int* configurationCount) =>
            Advertise(rates, configurations, configurationCount);

        /// <summary>
        /// Writes the count and a pointer to the pinned array, or a null pointer with count zero
        /// for an empty list. The handle is kept alive, so the pointer stays valid while Select
        /// reads it.
        /// </summary>
        private static int Advertise(int[] values, void** configurations, int* count)
        {
            *count = values.Length;
            *configurations = values.Length == 0 ? null : (void*)System.Runtime.InteropServices.GCHandle.Alloc(values, System.Runtime.InteropServices.GCHandleType.Pinned).AddrOfPinnedObject();
            return 0;
        }
    }

    /// <summary>ftyp, mdat and a trailing moov with one audio track whose edit list skips the priming.</summary>
    private static byte[] Mp4(int primingMediaTime)
    {
        // mvhd has timescale 1000 and duration 5000, so the movie lasts 5 s; tkhd has track ID 2
        // and duration 5000; mdhd has a 48 kHz timescale and 240000 samples, also 5 s.
        byte[] mvhd = FullBox("mvhd", 100, (12, 1000u), (16, 5000u));
        byte[] tkhd = FullBox("tkhd", 84, (12, 2u), (20, 5000u));
        byte[] mdhd = FullBox("mdhd", 24, (12, 48_000u), (16, 240_000u));
        // A version-0 elst with one entry: segment duration 5000, media time primingMediaTime, and
        // rate 1.0 written as 16.16 fixed point.
        byte[] elst = FullBox("elst", 20, (4, 1u), (8, 5000u), (12, (uint)primingMediaTime), (16, 0x00010000u));
        byte[] trak = Box("trak", [.. tkhd, .. Box("edts", elst), .. Box("mdia", mdhd)]);
        return [.. Box("ftyp", "isom"u8.ToArray()), .. Box("mdat", new byte[16]), .. Box("moov", [.. mvhd, .. trak])];
    }

    private static MemoryStream Expandable(byte[] bytes)
    {
        var stream = new MemoryStream();
        stream.Write(bytes);
        return stream;
    }

    /// <summary>
    /// The first four payload bytes stay zero unless a field overwrites them, giving version 0 and
    /// no flags; each field is a big-endian 32-bit word at a payload offset.
    /// </summary>
    private static byte[] FullBox(string type, int payload, params (int Offset, uint Value)[] fields)
    {
        var body = new byte[payload];
        foreach (var (offset, value) in fields) BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(offset), value);
        return Box(type, body);
    }

    private static byte[] Box(string type, byte[] payload)
    {
        var box = new byte[payload.Length + 8];
        // The size counts the 8-byte header as well as the payload.
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        System.Text.Encoding.ASCII.GetBytes(type, box.AsSpan(4));
        payload.CopyTo(box, 8);
        return box;
    }

    /// <summary>Offset of a box's payload (after its type).</summary>
    private static int Find(byte[] data, string type) =>
        data.AsSpan().IndexOf(System.Text.Encoding.ASCII.GetBytes(type)) + 4;

    /// <summary>
    /// Port 0 lets the OS choose a free port, which is released when the listener is disposed on
    /// return.
    /// </summary>
    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    /// <summary>
    /// Accepts exactly one request, reads its whole body before replying with the given status, and
    /// returns the method, path and body.
    /// </summary>
    private static Task<(string Method, string Path, byte[] Body)> ServeOnce(HttpListener listener, HttpStatusCode status) =>
        Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            context.Response.StatusCode = (int)status;
            context.Response.Close();
            return (context.Request.HttpMethod, context.Request.Url!.AbsolutePath, body.ToArray());
        });
}
