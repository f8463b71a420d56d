// Stand-in for the NDI SDK's C# wrapper: the native NDI runtime is not part of this build, so every call fails as a missing runtime does.
namespace NewTek;

public static class NDIlib
{
    public enum frame_type_e
    {
        frame_type_none = 0,
        frame_type_video = 1,
        frame_type_audio = 2,
        frame_type_metadata = 3,
        frame_type_error = 4,
        frame_type_status_change = 100,
        frame_type_source_change = 101
    }

    public enum FourCC_type_e
    {
        FourCC_type_UYVY = 'U' | 'Y' << 8 | 'V' << 16 | 'Y' << 24,
        FourCC_type_BGRA = 'B' | 'G' << 8 | 'R' << 16 | 'A' << 24,
        FourCC_type_BGRX = 'B' | 'G' << 8 | 'R' << 16 | 'X' << 24,
        NDIlib_FourCC_video_type_NV12 = 'N' | 'V' << 8 | '1' << 16 | '2' << 24
    }

    /// <summary>
    /// The SDK also declares interleaved and single-field formats, but only progressive exists
    /// here.
    /// </summary>
    public enum frame_format_type_e
    {
        frame_format_type_progressive = 1
    }

    public enum recv_color_format_e
    {
        recv_color_format_UYVY_BGRA = 1
    }

    /// <summary>
    /// The SDK also has metadata-only and audio-only bandwidths, which this enum lacks.
    /// </summary>
    public enum recv_bandwidth_e
    {
        recv_bandwidth_lowest = 0,
        recv_bandwidth_highest = 100
    }

    /// <summary>
    /// The SDK's source_t also holds a URL address pointer after the name, which this struct lacks.
    /// </summary>
    public struct source_t
    {
        public nint p_ndi_name;
    }

    public struct find_create_t
    {
        public bool show_local_sources;
        public nint p_groups;
        public nint p_extra_ips;
    }

    public struct send_create_t
    {
        public nint p_ndi_name;
        public nint p_groups;
        public bool clock_video;
        public bool clock_audio;
    }

    public struct recv_create_v3_t
    {
        public source_t source_to_connect_to;
        public recv_color_format_e color_format;
        public recv_bandwidth_e bandwidth;
        public bool allow_video_fields;
    }

    public struct video_frame_v2_t
    {
        public int xres;
        public int yres;
        public FourCC_type_e FourCC;
        public int frame_rate_N;
        public int frame_rate_D;
        public float picture_aspect_ratio;
        public frame_format_type_e frame_format_type;
        public long timecode;
        public nint p_data;
        public int line_stride_in_bytes;
        public nint p_metadata;
        public long timestamp;

        // The stride and the compressed data size share one slot.
        public readonly int data_size => line_stride_in_bytes;
    }

    public struct audio_frame_v2_t
    {
        public int sample_rate;
        public int no_channels;
        public int no_samples;
        public long timecode;
        public nint p_data;
        public int channel_stride_in_bytes;
        public nint p_metadata;
        public long timestamp;
    }

    /// <summary>
    /// This struct is empty here, while the SDK's metadata frame carries a length, a timecode and a
    /// data pointer.
    /// </summary>
    public struct metadata_frame_t;

    /// <summary>
    /// The SDK also counts audio and metadata frames, but only video frames are kept here, as in
    /// recv_queue_t.
    /// </summary>
    public struct recv_performance_t
    {
        public long video_frames;
    }

    public struct recv_queue_t
    {
        public int video_frames;
    }

    public static bool is_supported_CPU() => throw Missing();
    public static bool initialize() => throw Missing();
    public static void destroy() => throw Missing();

    public static nint find_create_v2(ref find_create_t settings) => throw Missing();
    public static bool find_wait_for_sources(nint instance, uint timeoutMilliseconds) => throw Missing();
    public static nint find_get_current_sources(nint instance, ref uint count) => throw Missing();
    public static void find_destroy(nint instance) => throw Missing();

    public static nint send_create(ref send_create_t settings) => throw Missing();
    public static void send_destroy(nint instance) => throw Missing();
    public static void send_send_video_async_v2(nint instance, ref video_frame_v2_t frame) => throw Missing();
    public static void send_send_audio_v2(nint instance, ref audio_frame_v2_t frame) => throw Missing();
    public static int send_get_no_connections(nint instance, uint timeoutMilliseconds) => throw Missing();

    public static nint recv_create_v3(ref recv_create_v3_t settings) => throw Missing();
    public static frame_type_e recv_capture_v2(nint instance, ref video_frame_v2_t video, ref audio_frame_v2_t audio,
        ref metadata_frame_t metadata, uint timeoutMilliseconds) => throw Missing();
    public static void recv_free_video_v2(nint instance, ref video_frame_v2_t video) => throw Missing();
    public static void recv_free_audio_v2(nint instance, ref audio_frame_v2_t audio) => throw Missing();
    public static void recv_free_metadata(nint instance, ref metadata_frame_t metadata) => throw Missing();
    public static int recv_get_no_connections(nint instance) => throw Missing();
    public static void recv_get_performance(nint instance, ref recv_performance_t total, ref recv_performance_t dropped)
        => throw Missing();
    public static void recv_get_queue(nint instance, ref recv_queue_t queue) => throw Missing();
    public static void recv_destroy(nint instance) => throw Missing();

    private static DllNotFoundException Missing()
        => new("The NDI runtime library is not available: this build carries a stand-in for the NDI SDK.");
}
