/*
 * Records audio only on Windows by running FFmpeg against one to three DirectShow capture devices,
 * a microphone, an optional second microphone and optional desktop audio, and encoding straight to
 * a file. StartAsync checks which sources are enabled, then on a pool thread locates FFmpeg,
 * builds the arguments and starts the process; no data is piped in, and WriteFrameAsync ignores
 * frames. With several sources the argument builder mixes them in a filter graph whose input
 * indices must follow the order GetAudioInput emits the devices in. StopAsync asks FFmpeg to quit
 * through stdin, kills the process tree after a timeout, and raises RecordingCompleted only if the
 * output file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using CallaVia.Studio.Recording.Interfaces;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Recording.Components.Platform;

/// <summary>
/// Windows平台纯音频录制输出 - 仅录制音频，不录制视频
/// </summary>
public class WindowsAudioOnlyRecordingOutput : IFrameOutput
{
    private Process? _ffmpegProcess;
    private string _outputPath = string.Empty;
    private RecorderSettings? _settings;
    /// <summary>
    /// Set only after FFmpeg starts and cleared at the end of StopAsync; this flag, not the process
    /// state, gates both start and stop.
    /// </summary>
    private bool _isRecording;

    /// <summary>
    /// 获取是否处于活动状态
    /// </summary>
    public bool IsActive => _isRecording;

    /// <summary>
    /// 获取设备类型名称
    /// </summary>
    public string Name => "Windows Audio-Only Recording";

    /// <summary>
    /// 录制完成事件
    /// </summary>
    public event Action<string>? RecordingCompleted;

    /// <summary>
    /// 录制错误事件
    /// </summary>
    public event Action<Exception>? RecordingError;

    /// <summary>
    /// 开始录制音频
    /// </summary>
    public async Task StartAsync(string outputPath, RecorderSettings settings)
    {
        if (_isRecording)
        {
            return;
        }

        _outputPath = outputPath;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // 检查是否有任何音频设备启用
        bool hasMicrophoneAudio = !string.IsNullOrEmpty(_settings.AudioDevice);
        // These three checks are repeated in BuildFFmpegArguments and GetAudioInput and must stay
        // identical there, or the input count and filter indices stop matching the inputs.
        bool hasDesktopAudio = _settings.EnableDesktopAudio && !string.IsNullOrEmpty(_settings.DesktopAudioDevice);
        bool hasSecondMicAudio = _settings.EnableSecondMicrophone && !string.IsNullOrEmpty(_settings.SecondMicrophoneDevice);

        // 如果没有任何音频设备启用，则直接返回，不创建FFmpeg进程
        if (!hasMicrophoneAudio && !hasDesktopAudio && !hasSecondMicAudio)
        {
            // With no source enabled the call returns without error and _isRecording stays false,
            // so a later StopAsync does nothing and no event fires.
            return;
        }

        try
        {
            // 在后台线程初始化和启动FFmpeg进程
            await Task.Run(() =>
            {
                // Runs on a pool thread because directory creation and Process.Start are
                // synchronous.
                InitAndStartFFmpeg();
            });

            _isRecording = true;
        }
        catch (Exception ex)
        {
            // Start failures are reported through the event and rethrown, and _isRecording stays
            // false.
            RecordingError?.Invoke(ex);
            throw;
        }
    }

    /// <summary>
    /// 初始化并启动FFmpeg进程用于纯音频录制
    /// </summary>
    private void InitAndStartFFmpeg()
    {
        if (_settings == null)
        {
            throw new InvalidOperationException("Settings not initialized");
        }

        // 查找FFmpeg可执行文件
        string ffmpegPath = FindFFmpegPath() ?? throw new FileNotFoundException("FFmpeg not found");

        // 确保输出目录存在
        var outputDir = Path.GetDirectoryName(_outputPath);
        if (!string.IsNullOrEmpty(outputDir))
        {
            Directory.CreateDirectory(outputDir);
        }

        // 构建FFmpeg纯音频命令参数
        var arguments = BuildFFmpegArguments();

        // 创建FFmpeg进程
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
        ConfigureFFmpegEnvironment(_ffmpegProcess.StartInfo);

        // 设置进程事件处理
        _ffmpegProcess.ErrorDataReceived += (_, e) =>
        {
            // Lines are discarded; the handlers give the asynchronous readers below a target.
            if (!string.IsNullOrEmpty(e.Data))
            {
            }
        };


        _ffmpegProcess.OutputDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
            }
        };

        // 启动进程
        _ffmpegProcess.Start();
        // Draining both pipes keeps FFmpeg from blocking on a full, unread stderr buffer.
        _ffmpegProcess.BeginErrorReadLine();
        _ffmpegProcess.BeginOutputReadLine();
    }

    /// <summary>
    /// 构建FFmpeg命令行参数
    /// </summary>
    private string BuildFFmpegArguments()
    {
        if (_settings == null)
        {
            throw new InvalidOperationException("Settings not initialized");
        }

        var options = new System.Text.StringBuilder();

        // 检查是否有任何音频设备启用
        bool hasMicrophoneAudio = !string.IsNullOrEmpty(_settings.AudioDevice);
        bool hasDesktopAudio = _settings.EnableDesktopAudio && !string.IsNullOrEmpty(_settings.DesktopAudioDevice);
        bool hasSecondMicAudio = _settings.EnableSecondMicrophone && !string.IsNullOrEmpty(_settings.SecondMicrophoneDevice);

        // 计算启用的音频设备数量
        int audioDeviceCount = (hasMicrophoneAudio ? 1 : 0) + (hasDesktopAudio ? 1 : 0) + (hasSecondMicAudio ? 1 : 0);

        // 基础输入参数
        options.Append("-hide_banner -loglevel info ");

        // 音频输入（可能包含多个音频源）
        options.Append(GetAudioInput());

        // 如果有多个音频源，需要进行混音
        if (audioDeviceCount > 1)
        {
            // The whole filter graph is passed as one quoted argument, closed after the amix
            // stage.
            options.Append("-filter_complex \"");

            // 为每个音频输入设置滤镜链
            int audioInputIndex = 0;
            var audioStreams = new System.Collections.Generic.List<string>();

            // 麦克风音频处理
            if (hasMicrophoneAudio)
            {
                // Microphones are forced to stereo and resampled to 48 kHz before volume; the
                // volume uses invariant culture with two decimals, so 0.8 becomes "0.80" and a
                // comma separator cannot break the filter syntax.
                options.Append($"[{audioInputIndex}:a]aformat=channel_layouts=stereo,aresample=48000,volume={_settings.MicrophoneVolume.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}[mic1];");
                audioStreams.Add("[mic1]");
                // The index advances only for enabled sources, in the order GetAudioInput adds
                // them: mic, second mic, desktop. With mic and desktop enabled, [0:a] becomes
                // [mic1] and [1:a] becomes [desktop].
                audioInputIndex++;
            }

            // 第二麦克风音频处理
            if (hasSecondMicAudio)
            {
                options.Append($"[{audioInputIndex}:a]aformat=channel_layouts=stereo,aresample=48000,volume={_settings.SecondMicrophoneVolume.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}[mic2];");
                audioStreams.Add("[mic2]");
                audioInputIndex++;
            }

            // 桌面音频处理
            if (hasDesktopAudio)
            {
                // Desktop audio is only resampled and keeps its channel layout; it is always the
                // last input, so no increment follows.
                options.Append($"[{audioInputIndex}:a]aresample=48000,volume={_settings.DesktopAudioVolume.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}[desktop];");
                audioStreams.Add("[desktop]");
            }

            // 混音所有音频输入
            options.Append(string.Concat(audioStreams));
            // The labels are concatenated in front of amix, for example
            // "[mic1][desktop]amix=inputs=2", and duration=longest keeps the mix going until the
            // longest input ends.
            options.Append($"amix=inputs={audioDeviceCount}:duration=longest:dropout_transition=2[aout]\" ");
            options.Append("-map \"[aout]\" ");
        }
        else
        {
            // 单音频输入
            options.Append("-map 0:a ");
        }

        // 音频编码设置 - 根据选择的格式选择合适的编解码器
        switch (_settings.SeparateAudioFormat.ToLowerInvariant())
        {
            case "aac":
                options.Append("-c:a aac ");
                options.Append($"-b:a {_settings.SeparateAudioBitrate}k ");
                options.Append("-ar 48000 ");
                break;
            case "mp3":
                options.Append("-c:a libmp3lame ");
                options.Append($"-b:a {_settings.SeparateAudioBitrate}k ");
                options.Append("-ar 48000 ");
                break;
            case "wav":
                // PCM output takes no bitrate, only the sample rate.
                options.Append("-c:a pcm_s16le ");
                options.Append("-ar 48000 ");
                break;
            case "flac":
                options.Append("-c:a flac ");
                // FLAC is lossless, so it takes a compression level instead of a bitrate.
                options.Append("-compression_level 5 ");
                options.Append("-ar 48000 ");
                break;
            // The format is matched case-insensitively, and any unlisted value is encoded exactly
            // like the aac case.
            default:
                // 默认使用AAC
                options.Append("-c:a aac ");
                options.Append($"-b:a {_settings.SeparateAudioBitrate}k ");
                options.Append("-ar 48000 ");
                break;
        }

        // 输出文件
        options.Append($"\"{EscapeArgument(_outputPath)}\"");

        return options.ToString();
    }

    /// <summary>
    /// 获取音频输入参数 - 支持多设备录制
    /// </summary>
    private string GetAudioInput()
    {
        if (_settings == null)
        {
            return "";
        }

        // 检查是否有任何音频设备启用
        bool hasMicrophoneAudio = !string.IsNullOrEmpty(_settings.AudioDevice);
        bool hasDesktopAudio = _settings.EnableDesktopAudio && !string.IsNullOrEmpty(_settings.DesktopAudioDevice);
        bool hasSecondMicAudio = _settings.EnableSecondMicrophone && !string.IsNullOrEmpty(_settings.SecondMicrophoneDevice);

        // 确保至少有一个音频输入
        if (!hasMicrophoneAudio && !hasDesktopAudio && !hasSecondMicAudio)
        {
            return "";
        }

        var audioOptions = new System.Text.StringBuilder();

        // 添加麦克风音频输入
        if (hasMicrophoneAudio)
        {
            // Each enabled device becomes its own dshow input with a thread queue of 1024 packets
            // and a 64 MB real-time buffer; device names are wrapped in quotes after any embedded
            // quotes are escaped.
            audioOptions.Append($"-thread_queue_size 1024 -rtbufsize 64M -f dshow -audio_buffer_size {100} -i audio=\"{EscapeArgument(_settings.AudioDevice)}\" ");
        }

        // 添加第二麦克风音频输入
        if (hasSecondMicAudio)
        {
            audioOptions.Append($"-thread_queue_size 1024 -rtbufsize 64M -f dshow -audio_buffer_size {100} -i audio=\"{EscapeArgument(_settings.SecondMicrophoneDevice)}\" ");
        }

        // 添加桌面音频输入
        if (hasDesktopAudio)
        {
            audioOptions.Append($"-thread_queue_size 1024 -rtbufsize 64M -f dshow -audio_buffer_size {100} -i audio=\"{EscapeArgument(_settings.DesktopAudioDevice)}\" ");
        }

        return audioOptions.ToString();
    }

    /// <summary>
    /// 转义命令行参数中的引号
    /// </summary>
    private static string EscapeArgument(string? value) => (value ?? string.Empty).Replace("\"", "\\\"");

    /// <summary>
    /// 查找FFmpeg可执行文件路径
    /// </summary>
    private string? FindFFmpegPath()
    {
        // 优先检查应用程序目录下的 FFmpeg 文件夹
        string fileName = "ffmpeg.exe";
        var bundledPath = Path.Combine(FFmpegOptions.BinDirPath, fileName);
        if (File.Exists(bundledPath))
        {
            return bundledPath;
        }

        // Without a bundled copy the bare name is resolved through the system PATH when the
        // process starts.
        return fileName; // 回退到系统PATH
    }

    /// <summary>
    /// 配置FFmpeg进程环境，确保能找到必要的DLL
    /// </summary>
    private void ConfigureFFmpegEnvironment(ProcessStartInfo startInfo)
    {
        CallaVia.Studio.Shared.FFmpegOptions.ConfigureEnvironment(startInfo);
    }

    /// <summary>
    /// 写入帧数据（此实现中为空实现，因为只录制音频）
    /// </summary>
    public Task WriteFrameAsync(byte[] frameData)
    {
        // 纯音频录制，不处理视频帧
        return Task.CompletedTask;
    }

    /// <summary>
    /// 停止录制
    /// </summary>
    public async Task StopAsync()
    {
        if (!_isRecording) return;

        bool wasKilled = false;

        // Any exception in the stop sequence is swallowed by the outer catch; stopping never
        // raises RecordingError.
        try
        {
            // 1. 优雅关闭：关闭输入流并等待进程自行退出
            if (_ffmpegProcess != null && !_ffmpegProcess.HasExited)
            {
                try
                {
                    // Sending 'q' on stdin asks FFmpeg to stop, so FFmpeg is given a chance
                    // to finish the file itself.
                    _ffmpegProcess.StandardInput.Write("q");
                    // Sending q on the redirected stdin asks FFmpeg to finish the file; write
                    // errors are ignored when the process is already exiting.
                    _ffmpegProcess.StandardInput.Flush();
                    _ffmpegProcess.StandardInput.Close();
                }
                catch
                {

                }

                // 等待最多 3 秒
                try
                {
                    // WaitAsync throws TimeoutException after 3 s, which switches to the kill
                    // path.
                    await _ffmpegProcess.WaitForExitAsync()
                        .WaitAsync(TimeSpan.FromSeconds(3))
                        .ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // 超时说明进程挂了，执行强杀
                    wasKilled = true;
                    // Kill(true) ends the whole process tree, then up to 1 s more is allowed for
                    // it to exit.
                    try
                    {
                        // 强制杀掉整个进程树（包括子进程）
                        _ffmpegProcess.Kill(true);
                    }
                    catch
                    {
                    }

                    // 强杀后给系统 1 秒时间释放资源（句柄、管道）
                    try
                    {
                        await _ffmpegProcess.WaitForExitAsync()
                            .WaitAsync(TimeSpan.FromSeconds(1))
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }

            // 2. 判断是否成功
            // 如果是被 Kill 的 (wasKilled)，我们假设它成功写入了文件（在实际应用宣告失败前）
            // 同时也检查文件是否存在
            bool success = (_ffmpegProcess?.ExitCode == 0) || wasKilled;

            // The event additionally requires the output file to exist, so it fires only when
            // something was written to disk.
            if (success && !string.IsNullOrEmpty(_outputPath) && File.Exists(_outputPath))
            {
                RecordingCompleted?.Invoke(_outputPath);
            }

            // 3. 清理资源
            _ffmpegProcess?.Dispose();
            _ffmpegProcess = null;
            // Cleared last, so a later StartAsync can launch a new process.
            _isRecording = false;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // StopAsync runs on a pool thread while the caller blocks, so its continuations do not
        // depend on the caller's synchronization context; this can take about 4 s (3 s wait plus 1
        // s after a kill).
        Task.Run(async () =>
        {
            await StopAsync().ConfigureAwait(false);
        }).GetAwaiter().GetResult();
    }
}
