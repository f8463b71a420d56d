using System;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Audio.Denoise;

/// <summary>
/// librnnoise P/Invoke 包装。
/// 头文件：https://github.com/xiph/rnnoise/blob/main/include/rnnoise.h
/// 采样率固定 48k 单声道；每帧 480 个样本（10 ms）。C API 实际 frame 为 float[480]。
/// </summary>
internal static partial class RnnoiseNative
{
    /// <summary>
    /// Resolved by the platform's native library probing, so the rnnoise binary must sit where the
    /// loader searches for this name.
    /// </summary>
    private const string Lib = "rnnoise";

    [LibraryImport(Lib)]
    internal static partial nint rnnoise_create(nint model);

    /// <summary>
    /// Every handle from rnnoise_create must be released here exactly once.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial void rnnoise_destroy(nint st);

    /// <summary>
    /// Each call consumes exactly one 480-sample frame at 48 kHz mono; both pointers must reach 480
    /// floats.
    /// </summary>
    [LibraryImport(Lib)]
    internal static unsafe partial float rnnoise_process_frame(
        nint st, float* outp, float* inp);
}
