/*
 * Records raw BGRA video frames, plus optional DirectShow audio, into a file by running an FFmpeg
 * process on Windows. StartAsync stores the frame size, rate and settings, then launches FFmpeg on
 * a worker thread with a command line built from those settings. WriteFrameAsync writes each frame
 * to the process's standard input. StopAsync closes that input, waits for FFmpeg to exit and
 * reports the result through the RecordingCompleted or RecordingError event. The width, height,
 * frame rate, settings and output path stored by StartAsync are shared by every argument builder
 * and by the frame writer, so StartAsync must run before any of them.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using CallaVia.Studio.Recording.Interfaces;
using CallaVia.Studio.Recording.Platform;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Recording.Components.Platform
{
    /// <summary>
    /// Holds one FFmpeg session at a time: the process and its input stream stay set from a
    /// successful start until StopAsync clears them.
    /// </summary>
    public class WindowsFFmpegRecordingOutput : IFFmpegRecordingOutput
    {
        /// <summary>
        /// Null before start and after StopAsync; a non-null, unexited process is what IsRecording
        /// treats as an active recording.
        /// </summary>
        private Process? _ffmpegProcess;
        /// <summary>
        /// Raw byte stream under the process's redirected standard input, so frame bytes reach
        /// FFmpeg without any text encoding.
        /// </summary>
        private Stream? _ffmpegInput;
        private RecorderSettings? _settings;
        private string _outputPath = string.Empty;
        private int _width;
        private int _height;
        private int _frameRate;

        /// <summary>
        /// True only while a process exists and has not exited, so a crashed FFmpeg also reads as
        /// not recording.
        /// </summary>
        public bool IsRecording => _ffmpegProcess != null && !_ffmpegProcess.HasExited;
        public string OutputPath => _outputPath;

        public bool IsActive => IsRecording;
        public string Name => "Windows FFmpeg Recording";

        public event Action<string>? RecordingCompleted;
        public event Action<Exception>? RecordingError;

        /// <summary>
        /// A call made while a recording is running returns at once and changes nothing. Any other
        /// call overwrites the stored parameters before launching.
        /// </summary>
        public async Task StartAsync(string outputPath, int width, int height, int frameRate, RecorderSettings settings)
        {
            if (IsRecording)
                return;

            _outputPath = outputPath;
            _width = width;
            _height = height;
            _frameRate = frameRate;
            _settings = settings;

            // Process start and hardware detection can block, so they run on the thread pool. A
            // failure is raised through RecordingError and also rethrown to the caller.
            try
            {
                // 启动FFmpeg进程
                await Task.Run(() => InitAndStartFFmpeg());
            }
            catch (Exception ex)
            {
                RecordingError?.Invoke(ex);
                throw;
            }
        }

        private void InitAndStartFFmpeg()
        {
            // StartAsync always sets settings before calling here; this guards direct calls.
            if (_settings == null)
            {
                throw new InvalidOperationException("Settings not initialized");
            }

            // The detected encoder is written back into the caller's settings object, so later
            // builds and later recordings reuse it. A null result leaves it empty, which selects
            // software VP9 encoding in BuildFFmpegArguments.
            if (_settings.AutoHardwareAcceleration && string.IsNullOrEmpty(_settings.HardwareEncoder))
            {
                _settings.HardwareEncoder = AutoDetectHardwareEncoder();
            }

            var ffmpegPath = FindFFmpegPath();
            if (ffmpegPath == null)
                throw new FileNotFoundException("FFmpeg not found");

            // 确保输出目录存在
            var outputDir = Path.GetDirectoryName(_outputPath)!;
            // GetDirectoryName returns an empty string for a bare file name, in which case no
            // directory is created and the file goes to the working directory.
            if (!string.IsNullOrEmpty(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            // Built after detection so the chosen hardware encoder is part of the command line.
            var arguments = BuildFFmpegArguments();

            _ffmpegProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };

            // Applies the shared FFmpeg environment setup to this process before it starts.
            ConfigureFFmpegEnvironment(_ffmpegProcess.StartInfo);

            _ffmpegProcess.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) { } };
            _ffmpegProcess.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) { } };

            // If Start throws, the process object is disposed and the field reset so IsRecording
            // stays false and a later StartAsync can try again.
            try
            {
                _ffmpegProcess.Start();
            }
            catch
            {
                _ffmpegProcess.Dispose();
                _ffmpegProcess = null;
                throw;
            }
            // Starting the asynchronous line readers keeps the redirected output and error pipes
            // read while frames are written to standard input.
            _ffmpegProcess.BeginErrorReadLine();
            _ffmpegProcess.BeginOutputReadLine();

            _ffmpegInput = _ffmpegProcess.StandardInput.BaseStream;
        }

        /// <summary>
        /// 构建FFmpeg命令参数
        /// </summary>
        public string BuildFFmpegArguments()
        {
            // Depends on the width, height, frame rate, path and settings stored by StartAsync.
            if (_settings == null)
            {
                throw new InvalidOperationException("Settings not initialized");
            }

            var args = new StringBuilder();

            // 检查音频设备（区分麦克风和桌面音频）
            bool hasMicrophone = !string.IsNullOrEmpty(_settings.AudioDevice);
            // A microphone counts whenever a device name is set, but desktop audio and the second
            // microphone also need their enable flags.
            bool hasDesktopAudio = _settings.EnableDesktopAudio && !string.IsNullOrEmpty(_settings.DesktopAudioDevice);
            bool hasSecondMicrophone = _settings.EnableSecondMicrophone && !string.IsNullOrEmpty(_settings.SecondMicrophoneDevice);
            bool hasAudio = hasMicrophone || hasDesktopAudio || hasSecondMicrophone;
            
            // 计算音频输入数量
            int audioInputCount = (hasMicrophone ? 1 : 0) + 
                                 (hasDesktopAudio ? 1 : 0) +
                                 (hasSecondMicrophone ? 1 : 0);

            // ===== 输入参数 =====
            args.Append("-hide_banner -loglevel info ");

            // ===== 原始视频输入 =====
            args.Append("-f rawvideo ");
            // Input options must come before "-i pipe:0". Each frame on the pipe is width times
            // height times four bytes of BGRA.
            args.Append("-pixel_format bgra ");
            args.Append($"-video_size {_width}x{_height} ");
            args.Append($"-framerate {_frameRate} ");
            
            // AMF mode changes the timestamp and sync handling below; any other encoder name, or
            // none, counts as non-AMF.
            bool isAmfMode = _settings.HardwareEncoder == "h264_amf";

            if (!isAmfMode)
            {
                // Outside AMF mode, incoming frames are stamped with the wall clock so video lines
                // up with live audio captured at the same time.
                args.Append("-use_wallclock_as_timestamps 1 ");
            }
            
            args.Append("-fflags +genpts+discardcorrupt ");
            args.Append("-i pipe:0 ");

            // ===== 音频输入（如果有）=====
            if (hasAudio)
            {
                // Audio inputs follow the video pipe, so the video is input 0 and audio inputs are
                // numbered from 1 in the order GetAudioInput appends them.
                args.Append(GetAudioInput());
            }

            // ===== 视频编码配置 =====
            if (!string.IsNullOrEmpty(_settings.HardwareEncoder))
            {
                // 硬件加速编码
                args.Append($"-c:v {_settings.HardwareEncoder} ");
                
                // 添加硬件编码器特定的参数
                args.Append(GetHardwareEncoderSettings(_settings.HardwareEncoder));
                // Converts the BGRA input to 4:2:0 YUV for the hardware encoder.
                args.Append("-pix_fmt yuv420p ");
            }
            else
            {
                // 软件编码（libvpx-vp9）
                args.Append("-c:v libvpx-vp9 ");
                // CRF comes from VideoQuality and speed from the preset mapping, so a preset of
                // "fast" with quality 30 gives "-cpu-used 2 -crf 30".
                args.Append($"-cpu-used {GetVP9CpuUsed(_settings.EncodingPreset)} ");
                args.Append($"-crf {_settings.VideoQuality} ");
                args.Append("-pix_fmt yuv420p ");
                args.Append("-row-mt 1 ");
            }

            // 不要设置 -b:v，让 CRF/CQ 模式自动控制码率
            // libvpx-vp9 使用 CRF 模式
            // h264_nvenc 使用 CQ 模式

            // 输出帧率
            args.Append($"-r {_frameRate} ");

            // ===== 音频编码配置 =====
            if (hasAudio)
            {
                // Several sources are mixed into one track. Each source is resampled to 48 kHz and
                // gets its own volume before amix.
                if (audioInputCount > 1)
                {
                    // 多音频混合
                    args.Append("-filter_complex \"");
                    
                    // 构建每个音频输入的音量滤镜链
                    int inputIndex = 1;
                    // Collects the output label of each chain in the order it was built, which is
                    // the order they are fed to amix.
                    List<string> audioLabels = new List<string>();
                    
                    // inputIndex must advance in the same order as GetAudioInput (microphone,
                    // second microphone, desktop). With only a microphone and desktop audio, the
                    // chains read [1:a] and [2:a].
                    if (hasMicrophone)
                    {
                        // Volumes are written with two decimals in the invariant culture so a
                        // comma decimal separator never enters the filter string; 0.8 becomes
                        // "0.80".
                        double volume = _settings.MicrophoneVolume;
                        // 转换为立体声，然后调整音量
                        args.Append($"[{inputIndex}:a]aformat=channel_layouts=stereo,aresample=48000,volume={volume.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}[mic1];");
                        audioLabels.Add("[mic1]");
                        inputIndex++;
                    }
                    
                    if (hasSecondMicrophone)
                    {
                        double volume2 = _settings.SecondMicrophoneVolume;
                        args.Append($"[{inputIndex}:a]aformat=channel_layouts=stereo,aresample=48000,volume={volume2.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}[mic2];");
                        audioLabels.Add("[mic2]");
                        inputIndex++;
                    }
                    
                    // Desktop audio is not forced to stereo, unlike the microphone chains; it is
                    // only resampled and scaled.
                    if (hasDesktopAudio)
                    {
                        double volume = _settings.DesktopAudioVolume;
                        args.Append($"[{inputIndex}:a]aresample=48000,volume={volume.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}[desktop];");
                        audioLabels.Add("[desktop]");
                    }
                    
                    // 混合所有音频
                    args.Append(string.Join("", audioLabels));
                    // duration=longest keeps the mix running until the last source ends, and
                    // dropout_transition=2 sets how the volume is renormalized when an input ends.
                    args.Append($"amix=inputs={audioInputCount}:duration=longest:dropout_transition=2[aout]\" ");
                    
                    // Maps the video pipe and the mixed label only, so the raw audio inputs are
                    // not also written as separate tracks.
                    args.Append("-map 0:v -map \"[aout]\" ");
                }
                else
                {
                    // 单音频
                    // 应用音频音量增益（在FFmpeg中处理，避免系统级访问问题）
                    double volume;
                    // Exactly one source is present here, so the volume is picked in the same
                    // priority order used for the input list.
                    if (hasMicrophone)
                    {
                        volume = _settings.MicrophoneVolume;
                    }
                    else if (hasSecondMicrophone)
                    {
                        volume = _settings.SecondMicrophoneVolume;
                    }
                    else // hasDesktopAudio
                    {
                        volume = _settings.DesktopAudioVolume;
                    }
                    
                    // 如果音量不是100%，添加音量滤镜
                    if (Math.Abs(volume - 1.0) > 0.01)
                    {
                        // The filter is added only when the gain differs from 1.0 by more than
                        // 0.01; 1.005 adds nothing, while 0.5 adds "volume=0.50".
                        args.Append($"-af \"volume={volume.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}\" ");
                    }
                    
                    // With one audio source, it is always input 1.
                    args.Append("-map 0:v -map 1:a ");
                }
                
                // AAC音频编码
                args.Append($"-c:a aac -b:a {_settings.AudioBitrate}k ");
            }

            // ===== 音视频同步参数 =====
            if (hasAudio)
            {
                // Multi-source and AMF recordings always get constant frame rate and audio
                // resampling for sync. A single source in other modes gets them only when
                // EnableAVSync is set.
                if (audioInputCount > 1)
                {
                    // 多音频模式：强制帧率和时间戳同步
                    args.Append("-vsync cfr ");  // 恒定帧率
                    args.Append("-async 1 ");    // 音频时间戳同步
                }
                else if (isAmfMode)
                {
                    // AMF 模式：恒定帧率和音频时间戳同步
                    args.Append("-vsync cfr ");
                    args.Append("-async 1 ");
                }
                else if (_settings.EnableAVSync)
                {
                    // 单音频 + AV同步
                    args.Append("-vsync 1 -async 1 ");
                }
            }
            else if (isAmfMode)
            {
                // 无音频的 AMF 模式
                args.Append("-vsync cfr ");
            }

            // ===== 其他全局参数 =====
            // 以最短的流为准（视频或音频）
            if (hasAudio)
            {
                // Ends the output when the shorter of the video and audio streams ends.
                args.Append("-shortest ");
            }

            // 输出格式优化
            args.Append("-flush_packets 1 ");      // 每个包立即刷新

            // 快速启动（让文件可以立即播放）
            if (_settings.UseFastStart)
            {
                // Only relevant to MP4-family outputs; the flag moves the index to the front of
                // the file.
                args.Append("-movflags +faststart ");
            }

            // ===== 输出文件 =====
            args.Append($"\"{EscapeQuotedValue(_outputPath)}\"");

            // The output path is the last, quoted argument, escaped so quotes and trailing
            // backslashes in it do not break the command line.
            return args.ToString(); 
        }

        /// <summary>
        /// 获取音频输入
        /// </summary>
        public string GetAudioInput()
        {
            // Returns an empty string when settings are missing or no source qualifies, so the
            // caller appends nothing.
            if (_settings == null)
                return "";

            // These checks match the ones in BuildFFmpegArguments; if either set changes without
            // the other, the filter indices stop matching the inputs.
            bool hasMicrophone = !string.IsNullOrEmpty(_settings.AudioDevice);
            bool hasDesktopAudio = _settings.EnableDesktopAudio && !string.IsNullOrEmpty(_settings.DesktopAudioDevice);
            bool hasSecondMicrophone = _settings.EnableSecondMicrophone && !string.IsNullOrEmpty(_settings.SecondMicrophoneDevice);

            if (!hasMicrophone && !hasDesktopAudio && !hasSecondMicrophone)
                return "";

            var inputBuilder = new StringBuilder();
            
            // 蓝牙耳机延迟补偿（从设置中获取）
            double audioSyncOffset = _settings.AudioSyncOffset;
            // The same offset is applied before every audio input, delaying all audio relative to
            // video. An offset of 0.25 becomes "-itsoffset 0.250", and zero emits no option.
            string offsetParam = audioSyncOffset != 0 ? $"-itsoffset {audioSyncOffset.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} " : "";
            
            // 添加麦克风输入
            if (hasMicrophone)
            {
                // Each DirectShow input gets the same queue, real-time buffer and audio buffer
                // options, which must come before its own "-i".
                inputBuilder.Append($"{offsetParam}-thread_queue_size 1024 ");  // 增大线程队列
                inputBuilder.Append($"-rtbufsize 64M ");      // 设置实时缓冲区大小
                inputBuilder.Append($"-f dshow ");
                inputBuilder.Append($"-audio_buffer_size {100} "); // DirectShow緩衝控制
                // The device name is quoted after escaping so names with spaces stay one argument.
                inputBuilder.Append($"-i audio=\"{EscapeQuotedValue(_settings.AudioDevice)}\" ");
            }

            // 添加第二麦克风输入
            if (hasSecondMicrophone)
            {
                // Appended after the first microphone, which makes it the next input index in the
                // filter graph.
                inputBuilder.Append($"{offsetParam}-thread_queue_size 1024 ");
                inputBuilder.Append($"-rtbufsize 64M ");
                inputBuilder.Append($"-f dshow ");
                inputBuilder.Append($"-audio_buffer_size {100} "); // DirectShow緩衝控制
                inputBuilder.Append($"-i audio=\"{EscapeQuotedValue(_settings.SecondMicrophoneDevice)}\" ");
            }
            
            // 添加桌面音频输入
            if (hasDesktopAudio)
            {
                // 桌面音频（系统音频）
                inputBuilder.Append($"{offsetParam}-thread_queue_size 1024 ");
                // Desktop audio is also captured through DirectShow by device name, always as the
                // last audio input.
                inputBuilder.Append($"-rtbufsize 64M ");      // 设置实时缓冲区大小
                inputBuilder.Append($"-f dshow ");
                inputBuilder.Append($"-audio_buffer_size {100} "); // DirectShow緩衝控制
                inputBuilder.Append($"-i audio=\"{EscapeQuotedValue(_settings.DesktopAudioDevice)}\" ");
            }

            return inputBuilder.ToString();
        }

        /// <summary>
        /// 转义用于双引号参数中的值（命令行解析规则）
        /// </summary>
        private static string EscapeQuotedValue(string? value)
        {
            // Null becomes an empty string and an empty string is returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;

            var escaped = new StringBuilder();
            // Backslashes are counted rather than copied because how many are written depends on
            // what follows them.
            int backslashes = 0;
            foreach (var ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (ch == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote
                    // itself; the text a\"b is written as a\\\"b.
                    escaped.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes followed by any other character are copied as they are.
                    escaped.Append('\\', backslashes);
                }
                escaped.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled because a closing quote follows them; a path ending
            // "dir\" ends "dir\\".
            escaped.Append('\\', backslashes * 2);
            return escaped.ToString();
        }

        /// <summary>
        /// Known encoder names get their own option sets. Any other hardware encoder gets a generic
        /// fast preset with CRF taken from VideoQuality.
        /// </summary>
        public string GetHardwareEncoderSettings(string encoder)
        {
            if (_settings == null)
                return "";

            return encoder switch
            {
                "h264_nvenc" => GetNVENCSettings(),
                "h264_qsv" => GetQuickSyncSettings(),
                "h264_amf" => GetAMFSettings(),
                _ => $"-preset fast -crf {_settings.VideoQuality} "
            };
        }

        /// <summary>
        /// Uses NVENC variable bitrate with a constant-quality target. The cap defaults to 50000
        /// kbps when VideoBitrate is null, and the buffer is twice the cap, giving "-maxrate 50000k
        /// -bufsize 100000k".
        /// </summary>
        private string GetNVENCSettings()
        {
            var quality = _settings.VideoQuality;
            // VideoBitrate is read as kilobits per second because the value is written with a "k"
            // suffix.
            var bitrate = _settings.VideoBitrate ?? 50000;  // 默认50Mbps（高清录制）
            var maxBitrate = bitrate * 2;

            return "-preset p4 " +
                   "-tune hq " +
                   "-profile:v high " +
                   "-rc vbr " +
                   $"-cq {quality} " +
                   $"-b:v 0 " +  // CQ 模式下设为0
                   $"-maxrate {bitrate}k " +
                   $"-bufsize {maxBitrate}k " +
                   "-spatial_aq 1 " +
                   "-temporal_aq 1 " +
                   "-rc-lookahead 32 " +
                   "-gpu any ";
        }

        /// <summary>
        /// Quick Sync uses global_quality as its quality target, with the same cap and doubled
        /// buffer as NVENC and 40 frames of lookahead.
        /// </summary>
        private string GetQuickSyncSettings()
        {
            var quality = _settings.VideoQuality;
            var bitrate = _settings.VideoBitrate ?? 50000;  // 默认50Mbps（高清录制）
            var maxBitrate = bitrate * 2;

            return "-preset medium " +
                   "-profile:v high " +
                   $"-global_quality {quality} " +
                   $"-b:v 0 " +  // 不使用固定比特率
                   $"-maxrate {bitrate}k " +
                   $"-bufsize {maxBitrate}k " +
                   "-look_ahead 1 " +
                   "-look_ahead_depth 40 ";
        }

        /// <summary>
        /// AMF uses quality-defined VBR with both I-frame and P-frame QP set from VideoQuality,
        /// plus the same bitrate cap and doubled buffer.
        /// </summary>
        private string GetAMFSettings()
        {
            if (_settings == null) return "";
            
            var quality = _settings.VideoQuality;
            var bitrate = _settings.VideoBitrate ?? 50000;  // 默认50Mbps（高清录制）
            var maxBitrate = bitrate * 2;

            // AMF - 优化音视频同步参数
            return "-quality quality " +
                   "-profile:v high " +
                   "-rc qvbr " +
                   $"-qp_i {quality} " +        // I帧质量（关键帧）
                   $"-qp_p {quality} " +        // P帧质量
                   $"-b:v 0 " +                 // 不使用固定比特率
                   $"-maxrate {bitrate}k " +
                   $"-bufsize {maxBitrate}k " +
                   "-preanalysis true " +       // 预分析提升质量
                   "-vbaq true ";               // VBAQ (Variance Based Adaptive Quantization)
        }

        /// <summary>
        /// Maps x264-style preset names to libvpx cpu-used values, where higher is faster. The
        /// three slowest names share 0, and unknown names fall back to 1.
        /// </summary>
        private static int GetVP9CpuUsed(string preset)
        {
            return preset switch
            {
                "ultrafast" => 8,
                "superfast" => 6,
                "veryfast" => 4,
                "faster" => 3,
                "fast" => 2,
                "medium" => 1,
                "slow" => 0,
                "slower" => 0,
                "veryslow" => 0,
                _ => 1   // 默认使用medium预设值
            };
        }

        /// <summary>
        /// 自动检测系统支持的硬件编码器
        /// </summary>
        public string? AutoDetectHardwareEncoder()
        {
            // The detector result is returned as is, including null. The FFmpeg probe below runs
            // only if the detector throws.
            try
            {
                // 使用统一的硬件编码器检测器
                var detector = new WindowsHardwareEncoderDetector();
                return detector.DetectBestEncoder();
            }
            catch
            {
                // 如果检测失败，尝试简单的 FFmpeg 检测
                try
                {
                    // FindFFmpegPath always returns a name, so the probe proceeds even when FFmpeg
                    // is only expected on PATH.
                    var ffmpegPath = FindFFmpegPath();
                    if (ffmpegPath == null) return null;

                    // Lists the encoders built into this FFmpeg; only standard output is
                    // redirected and read.
                    var psi = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = "-hide_banner -v error -encoders",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    ConfigureFFmpegEnvironment(psi);

                    using var process = Process.Start(psi);
                    if (process != null)
                    {
                        // Output is read to the end before waiting so the pipe cannot fill while
                        // the process is waited on.
                        var output = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();

                        // 按优先级顺序检查
                        if (output.Contains("h264_nvenc")) return "h264_nvenc";
                        // Candidates are checked in order NVENC, Quick Sync, AMF, and the first
                        // name found in the list wins. This shows the build includes the encoder,
                        // not that the hardware supports it.
                        if (output.Contains("h264_qsv")) return "h264_qsv";
                        if (output.Contains("h264_amf")) return "h264_amf";
                    }
                }
                catch
                {
                    // 忽略所有错误
                }
            }

            // Null means no hardware encoder, so the software VP9 path is used.
            return null;
        }

        private string? FindFFmpegPath()
        {
            var fileName = "ffmpeg.exe";

            // 优先检查 FFmpeg 二进制目录下的 FFmpeg
            var localPath = Path.Combine(FFmpegOptions.BinDirPath, fileName);
            // A copy in the configured FFmpeg binary directory takes precedence.
            if (File.Exists(localPath))
            {
                // Otherwise the bare file name is returned and Windows resolves it through PATH
                // when the process starts, so a missing FFmpeg surfaces as a start failure.
                return localPath;
            }

            // 如果找不到，返回原始文件名（依赖PATH）
            return fileName;
        }

        private void ConfigureFFmpegEnvironment(ProcessStartInfo startInfo)
        {
            FFmpegOptions.ConfigureEnvironment(startInfo);
        }

        /// <summary>
        /// 写入视频帧
        /// </summary>
        public async Task WriteFrameAsync(byte[] frameData)
        {
            // Writes nothing when no session is open or FFmpeg has exited; the null-conditional
            // comparison is true for a null process as well.
            if (_ffmpegInput == null || _ffmpegProcess?.HasExited != false)
                return;

            try
            {
                // 写入原始BGRA数据
                var frameSize = _width * _height * 4;  // BGRA = 4 bytes per pixel
                // Exactly width times height times four bytes are sent, so 1920x1080 sends
                // 8,294,400 bytes. A shorter array throws, and like pipe errors that is reported
                // through RecordingError rather than rethrown.
                await _ffmpegInput.WriteAsync(frameData.AsMemory(0, frameSize)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RecordingError?.Invoke(ex);
            }
        }

        public async Task StopAsync()
        {
            // Does nothing when no process is running, including when FFmpeg already exited on its
            // own.
            if (!IsRecording)
                return;

            try
            {
                // 关闭输入流
                try
                {
                    // Closing standard input signals end of input, which lets FFmpeg flush and
                    // finalize the file before it exits.
                    _ffmpegInput?.Close();
                }
                catch
                {
                    // 忽略关闭错误
                }
                _ffmpegInput = null;

                // 等待进程退出
                if (_ffmpegProcess != null && !_ffmpegProcess.HasExited)
                {
                    try
                    {
                        // Waits up to five seconds for FFmpeg to finish writing; a timeout leads
                        // to killing the process and all its children.
                        await _ffmpegProcess.WaitForExitAsync()
                      .WaitAsync(TimeSpan.FromSeconds(5))
                      .ConfigureAwait(false);
                        }
                     catch (TimeoutException)
                     {
                         // 如果超时，强制杀死进程
                           try
                           {
                         _ffmpegProcess.Kill(entireProcessTree: true);
                             }
                             catch
                             {
                  // 忽略杀死进程时的错误
                        }
                       }
                     catch (OperationCanceledException)
                       {
                 // 进程被取消，强制杀死
                 try
                 {
                     _ffmpegProcess.Kill(entireProcessTree: true);
                        }
                          catch
                 {
                   // 忽略杀死进程时的错误
                     }
                        }
                }

                // 检查退出码
                if (_ffmpegProcess?.ExitCode == 0 && !string.IsNullOrEmpty(_outputPath))
                {
                    RecordingCompleted?.Invoke(_outputPath);
                }
                else if (_ffmpegProcess?.ExitCode != 0)
                {
                    // 非正常退出
                    var exitCodeEx = new Exception($"FFmpeg exited with code {_ffmpegProcess?.ExitCode}");
                    RecordingError?.Invoke(exitCodeEx);
                }

                // The process is released and the field cleared in the normal path, so IsRecording
                // becomes false and a new StartAsync may begin.
                _ffmpegProcess?.Dispose();
                _ffmpegProcess = null;
            }
            catch (Exception ex)
            {
                // Stop failures are reported through RecordingError instead of being thrown to the
                // caller.
                RecordingError?.Invoke(ex);
            }
        }

        public void Dispose()
        {
            // Runs StopAsync on the thread pool and blocks until it finishes, so disposing an
            // active recorder waits for FFmpeg to exit, up to the five-second limit plus kill
            // time.
            Task.Run(async () => await StopAsync().ConfigureAwait(false)).GetAwaiter().GetResult();
        }
    }
}
