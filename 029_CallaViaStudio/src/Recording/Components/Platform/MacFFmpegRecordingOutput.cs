/*
 * Records video by piping raw RGBA frames into an external FFmpeg process on macOS, optionally
 * muxing in a live avfoundation audio input. StartAsync stores size, frame rate and settings in
 * fields, and the init method then locates FFmpeg, builds the command line from those fields and
 * starts the process with stdin redirected. Callers push frames through WriteFrameAsync, which
 * writes to that stdin stream, and finish with StopAsync, which closes the stream so FFmpeg can
 * finalize the file, waits for exit and raises RecordingCompleted. IsRecording is read from the
 * process itself, so it turns false as soon as FFmpeg exits on its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CallaVia.Studio.Recording.Interfaces;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Recording.Components.Platform;

/// <summary>
/// FFmpeg视频输出实现 - 统一处理传统API和GPU加速的视频录制
/// 这个类提供视频编码功能，将原始视频帧数据编码为视频文件并保存
/// </summary>
public class MacFFmpegRecordingOutput : IFFmpegRecordingOutput
{
    /// <summary>
    /// FFmpeg进程实例，用于管理外部FFmpeg进程的生命周期
    /// </summary>
    private Process? _ffmpegProcess;

    /// <summary>
    /// FFmpeg输入流，用于向FFmpeg进程写入视频帧数据
    /// </summary>
    private Stream? _ffmpegInput;

    /// <summary>
    /// 输出视频文件的完整路径
    /// </summary>
    private string _outputPath = string.Empty;

    /// <summary>
    /// 录制器设置配置对象
    /// </summary>
    private RecorderSettings? _settings;

    /// <summary>
    /// 视频宽度（像素）
    /// </summary>
    private int _width;

    /// <summary>
    /// 视频高度（像素）
    /// </summary>
    private int _height;

    /// <summary>
    /// 视频帧率（fps）
    /// </summary>
    private int _frameRate;

    /// <summary>
    /// 获取当前是否正在录制
    /// </summary>
    public bool IsRecording => _ffmpegProcess != null && !_ffmpegProcess.HasExited;

    /// <summary>
    /// 获取输出文件路径
    /// </summary>
    public string OutputPath => _outputPath;

    /// <summary>
    /// 获取功能是否激活
    /// </summary>
    public bool IsActive => IsRecording;

    /// <summary>
    /// 获取设备类型名称
    /// </summary>
    public string Name => "macOS FFmpeg Recording";

    /// <summary>
    /// 录制完成事件，当视频文件保存完成时触发
    /// </summary>
    public event Action<string>? RecordingCompleted;

    /// <summary>
    /// 录制失败事件，当录制过程中发生错误时触发
    /// </summary>
    public event Action<Exception>? RecordingError;

    // 标记正在停止，避免重复执行停止逻辑
    private bool _stopping = false;

    /// <summary>
    /// 异步启动视频录制
    /// </summary>
    public async Task StartAsync(string outputPath, int width, int height, int frameRate, RecorderSettings settings)
    {
        // 如果已经在录制，直接返回
        if (IsRecording)
        {
            // A second StartAsync while FFmpeg is running is ignored, so the existing process
            // keeps its original settings.
            return;
        }

        _stopping = false;
        // These fields must be assigned before the init step, because BuildFFmpegArguments and
        // WriteFrameAsync read them rather than taking parameters.
        _outputPath = outputPath;
        _width = width;
        _height = height;
        _frameRate = frameRate;
        _settings = settings;

        try
        {
            await InitAndStartFFmpegAsync();
        }
        catch (Exception ex)
        {
            // Failures from locating, launching or configuring FFmpeg are reported through the
            // event and then rethrown, so both subscribers and the awaiting caller see them.
            RecordingError?.Invoke(ex);
            throw;
        }
    }

    /// <summary>
    /// 异步初始化并启动FFmpeg进程
    /// </summary>
    private async Task InitAndStartFFmpegAsync()
    {
        if (_settings == null)
        {
            throw new InvalidOperationException("Settings not initialized");
        }

        // 未指定硬件编码器时自动检测
        if (_settings.AutoHardwareAcceleration && string.IsNullOrEmpty(_settings.HardwareEncoder))
        {
            // The detected encoder is written back into the caller's settings object, so later
            // starts with the same object skip detection; when nothing is found it stays empty,
            // libx264 is used, and detection runs again next time.
            _settings.HardwareEncoder = AutoDetectHardwareEncoder();
        }

        // 查找FFmpeg可执行文件
        string? ffmpegPath = FindFFmpegPath() ?? throw new FileNotFoundException("FFmpeg not found");

        // 确保输出目录存在
        var outputDir = Path.GetDirectoryName(_outputPath);
        // GetDirectoryName gives an empty or null result for a bare file name, in which case no
        // directory is created.
        if (!string.IsNullOrEmpty(outputDir))
        {
            Directory.CreateDirectory(outputDir);
        }

        // 构建FFmpeg命令参数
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
                // RedirectStandardInput 用于向 FFmpeg 写入视频帧数据
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        // Environment changes must land on StartInfo before Start, since they only take effect
        // when the process is launched.
        ConfigureFFmpegEnvironment(_ffmpegProcess.StartInfo);

        // 设置进程事件处理
        _ffmpegProcess.ErrorDataReceived += (_, e) =>
        {
            // Each line is discarded; the handlers exist so the asynchronous readers started below
            // have somewhere to deliver output.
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
        await Task.Run(() =>
        {
            // If Start throws, the process is disposed and the field nulled so IsRecording stays
            // false and a later StartAsync can retry; the exception flows through the awaited task
            // back to StartAsync.
            try { _ffmpegProcess.Start(); } catch { _ffmpegProcess.Dispose(); _ffmpegProcess = null; throw; }
            // Draining both redirected pipes keeps FFmpeg from stalling once an unread stderr or
            // stdout buffer fills.
            _ffmpegProcess.BeginErrorReadLine();
            _ffmpegProcess.BeginOutputReadLine();
        });

        // 获取输入流
        _ffmpegInput = _ffmpegProcess.StandardInput.BaseStream;
    }

    /// <summary>
    /// 构建FFmpeg命令行参数
    /// </summary>
    public string BuildFFmpegArguments()
    {
        if (_settings == null)
        {
            throw new InvalidOperationException("Settings not initialized");
        }

        var options = new System.Text.StringBuilder();

        // 基础输入参数 - 处理原始RGBA视频流
        options.Append("-hide_banner -loglevel info ");

        // 使用原始视频输入 - 修复时间戳问题
        options.Append("-f rawvideo ");
        // Options before -i pipe:0 describe the stdin input and must match what WriteFrameAsync
        // sends exactly: for 1280x720 RGBA every frame is 1280*720*4 = 3,686,400 bytes.
        options.Append("-pixel_format rgba ");
        options.Append($"-video_size {_width}x{_height} ");
        options.Append($"-framerate {_frameRate} ");

        // 添加时间戳处理以修复录制文件过短的问题
        options.Append("-use_wallclock_as_timestamps 1 ");
        // Timestamps come from each frame's arrival time rather than a fixed frame count, and
        // genpts generates any that are missing.
        options.Append("-fflags +genpts ");

        // 使用标准输入
        options.Append("-i pipe:0 ");

        // 添加音频输入（如果需要）
        if (!string.IsNullOrEmpty(_settings.AudioDevice))
        {
            // The audio input is appended after the stdin video input, so it becomes input 1,
            // which is why the mapping below uses 1:a.
            options.Append(GetAudioInput());
        }

        // 视频编码参数
        if (!string.IsNullOrEmpty(_settings.HardwareEncoder))
        {
            options.Append($"-c:v {_settings.HardwareEncoder} ");
            // Hardware encoders get their rate options from GetHardwareEncoderSettings instead of
            // the preset and CRF used for libx264.
            options.Append(GetHardwareEncoderSettings(_settings.HardwareEncoder));
        }
        else
        {
            options.Append("-c:v libx264 ");
            options.Append($"-preset {_settings.EncodingPreset} ");
            options.Append($"-crf {_settings.VideoQuality} ");
        }

        // 音频映射和编码参数
        if (!string.IsNullOrEmpty(_settings.AudioDevice))
        {
            // Video always comes from input 0 (stdin); audio from input 1 is mapped only when an
            // audio device was added above.
            options.Append("-map 0:v -map 1:a ");
        }
        else
        {
            options.Append("-map 0:v ");
        }

        // 音频编码参数
        if (!string.IsNullOrEmpty(_settings.AudioDevice))
        {
            options.Append($"-c:a aac -b:a {_settings.AudioBitrate}k ");
            // 添加音频同步参数
            options.Append("-max_muxing_queue_size 4096 ");
        }

        // 输出格式设置
        options.Append("-pix_fmt yuv420p ");
        // yuv420p converts the RGBA input to a broadly playable pixel format, and the output rate
        // is pinned to the same frameRate as the input.
        options.Append($"-r {_frameRate} ");
        options.Append("-flush_packets 1 ");

        // 快速启动功能
        if (_settings.UseFastStart)
        {
            // faststart moves the MP4 index to the front of the file, which FFmpeg does in a final
            // pass when it ends normally.
            options.Append("-movflags +faststart ");
        }

        // 输出文件
        options.Append($"\"{EscapeArgument(_outputPath)}\"");

        return options.ToString();
    }

    /// <summary>
    /// 转义命令行参数中的引号
    /// </summary>
    private static string EscapeArgument(string? value) => (value ?? string.Empty).Replace("\"", "\\\"");

    /// <summary>
    /// 获取音频输入参数 - 针对macOS优化
    /// </summary>
    public string GetAudioInput()
    {
        if (_settings == null || string.IsNullOrEmpty(_settings.AudioDevice))
        {
            return "";
        }

        var audioOptions = new System.Text.StringBuilder();
        audioOptions.Append("-thread_queue_size 1024 ");
        audioOptions.Append("-f avfoundation ");
        // In avfoundation's "video:audio" syntax ":0" opens no video device and audio device index
        // 0, so AudioDevice only switches audio on and does not choose which device is opened.
        audioOptions.Append("-i \":0\" ");

        return audioOptions.ToString();
    }

    /// <summary>
    /// 获取硬件编码器设置
    /// </summary>
    public string GetHardwareEncoderSettings(string encoder)
    {
        if (_settings == null)
        {
            return "";
        }

        if (encoder.Contains("videotoolbox"))
        {
            // An unset bitrate falls back to 6000, and maxrate is 1.5 times the bitrate, so the
            // default gives -b:v 6000k -maxrate 9000k with a 2M buffer.
            return $"-b:v {_settings.VideoBitrate ?? 6000}k " +
                   $"-maxrate {(_settings.VideoBitrate ?? 6000) * 1.5}k -bufsize 2M " +
                   $"-profile:v high -level:v 4.2 ";
        }

        // Encoders without videotoolbox in their name get preset and CRF options instead of a
        // bitrate.
        return $"-preset fast -crf {_settings.VideoQuality} ";
    }

    /// <summary>
    /// 自动检测可用的硬件编码器
    /// </summary>
    public string? AutoDetectHardwareEncoder()
    {
        try
        {
            var ffmpegPath = FindFFmpegPath();
            if (ffmpegPath == null) return null;

            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = "-hide_banner -v error -encoders",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            ConfigureFFmpegEnvironment(startInfo);

            using var process = Process.Start(startInfo);
            if (process != null)
            {
                // All of stdout is read before waiting, so the process cannot block on a full pipe
                // while this method waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // 检查macOS硬件编码器优先级
                if (output.Contains("h264_videotoolbox")) return "h264_videotoolbox";
                // h264 is checked first and wins when both are listed; hevc is chosen only when
                // h264_videotoolbox is absent.
                if (output.Contains("hevc_videotoolbox")) return "hevc_videotoolbox";
            }
        }
        catch (Exception)
        {
            // 忽略错误
        }

        // Any failure, including a launch error, yields null, which leaves the software encoder
        // path in effect.
        return null;
    }

    /// <summary>
    /// 查找FFmpeg可执行文件路径
    /// </summary>
    private string? FindFFmpegPath()
    {
        string fileName = "ffmpeg";

        // 1. 优先检查应用程序目录下的 FFmpeg 文件夹
        var bundledPath = Path.Combine(FFmpegOptions.BinDirPath, fileName);
        // A copy in the bundled FFmpeg directory takes priority over every system installation.
        if (File.Exists(bundledPath))
        {
            return bundledPath;
        }

        // 2. 检查常用安装路径
        string[] commonPaths = new[]
        {
            "/usr/local/bin/ffmpeg",
            "/opt/homebrew/bin/ffmpeg",
            "/usr/bin/ffmpeg",
        };

        // The first existing path in list order wins.
        foreach (var path in commonPaths)
        {
            if (File.Exists(path))
            {
                return path;
            }
        }

        // The bare name leaves lookup to the launcher's search path, so a missing binary surfaces
        // as an exception from Start rather than as null here.
        return fileName;
    }

    private void ConfigureFFmpegEnvironment(ProcessStartInfo startInfo)
    {
        CallaVia.Studio.Shared.FFmpegOptions.ConfigureEnvironment(startInfo);
    }

    /// <summary>
    /// 异步写入视频帧数据到FFmpeg进程
    /// </summary>
    public async Task WriteFrameAsync(byte[] frameData)
    {
        // Frames that arrive before start, after stop or after FFmpeg has exited are dropped
        // silently.
        if (_ffmpegInput == null || (_ffmpegProcess?.HasExited ?? true))
        {
            return;
        }

        try
        {
            // 确保数据大小正确
            int expectedSize = _width * _height * 4; // RGBA

            // Exactly width*height*4 bytes are written from the start of the array whatever its
            // length: 1920x1080 gives 8,294,400 bytes. Extra bytes are ignored, and a shorter
            // array makes WriteAsync throw ArgumentException, which reaches the last catch and
            // RecordingError.
            await _ffmpegInput.WriteAsync(frameData, 0, expectedSize);
        }
        catch (IOException ex) when (ex.InnerException is System.Net.Sockets.SocketException se &&
                                     se.SocketErrorCode == System.Net.Sockets.SocketError.OperationAborted)
        {
            // 录制被中断(当录制停止时对方端的接收态直接关闭，在这里对该异常不用显示红报错)
        }
        catch (ObjectDisposedException)
        {
            // 录制已停止，忽略
        }
        catch (IOException)
        {
            // 管道已关闭，忽略（通常发生在停止录制时）
        }
        catch (Exception ex)
        {
            // Only errors not matched above are reported; pipe closures while stopping are
            // swallowed.
            RecordingError?.Invoke(ex);
        }
    }

    /// <summary>
    /// 停止视频录制
    /// </summary>
    public async Task StopAsync()
    {
        // The flag stops concurrent or repeated calls from running the shutdown twice while the
        // first is still awaiting.
        if (_stopping || !IsRecording)
        {
            return;
        }

        _stopping = true;

        try
        {
            // 先强制关闭输入流（无论进程是否还在运行，都必须关闭，否则可能会丢失缓冲区数据）
            if (_ffmpegInput != null)
            {
                // Closing stdin gives FFmpeg end of input, letting it flush the encoder and write
                // the file trailer; errors from an already broken pipe are ignored.
                try { _ffmpegInput.Close(); _ffmpegInput.Dispose(); } catch { }
                _ffmpegInput = null;
            }

            // 等待FFmpeg进程结束
            if (_ffmpegProcess != null && !_ffmpegProcess.HasExited)
            {
                // 给进程更多时间来处理缓冲区中剩余的数据
                // 增加超时时间到5秒，确保所有数据都被处理
                // 这里的 WaitForExit 如果不带参数或一直等，可能会卡死 UI，建议使用带超时的
                bool exited = await Task.Run(() => _ffmpegProcess.WaitForExit(5000));
                // After 5 s without exit the process is killed and given up to 2 s more; both
                // waits run on a pool thread so the caller's thread is not held.
                if (!exited)
                {
                    // 尝试杀掉进程
                    _ffmpegProcess.Kill();
                    await Task.Run(() => _ffmpegProcess.WaitForExit(2000)); // 给 2秒 清理
                }
            }

            // 清理资源
            try { _ffmpegProcess?.Dispose(); } catch { }
            _ffmpegProcess = null;

            // 通知录制完成
            if (!string.IsNullOrEmpty(_outputPath))
            {
                // The event fires even when FFmpeg had to be killed, and it checks only that a
                // path was set, not that the file exists.
                RecordingCompleted?.Invoke(_outputPath);
            }
        }
        catch (Exception ex)
        {
            // Failures anywhere in the stop sequence are reported rather than thrown, so StopAsync
            // itself does not fail.
            RecordingError?.Invoke(ex);
        }
        finally
        {
            // Cleared in every case so a later recording can be stopped.
            _stopping = false;
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // 同步等待停止完成
        StopAsync().GetAwaiter().GetResult();
        // Dispose blocks until stopping finishes, which can take about 7 s (5 s wait plus 2 s
        // after a kill).
        GC.SuppressFinalize(this);
    }
}
