/*
 * Supplies camera shader payloads by numeric ID. Each ID's bytes are loaded once and cached, and
 * two of the IDs can also be decoded into strict UTF-8 source text. The native module file name is
 * chosen by OS and process architecture and loaded from the application's base directory.
 * CopyPayload and DecodeSource check status, pointer, length and text content, and report a bad
 * payload as InvalidDataException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CallaVia.Studio.Camera.Shaders;

internal static partial class NativeCameraShaderVault
{
    /// <summary>
    /// GetBytes accepts all three IDs, but GetSource accepts only the last two, so passing
    /// CameraCanonPsId to GetSource throws.
    /// </summary>
    internal const int CameraCanonPsId = 1;
    internal const int CameraPointId = 2;
    internal const int CameraSpatialId = 3;
    /// <summary>
    /// Inclusive upper bound of 1,048,576 bytes, which ValidateLength enforces on native payloads
    /// and on decoded sources alike.
    /// </summary>
    internal const int MaximumPayloadBytes = 1024 * 1024;

    /// <summary>
    /// Each Lazy runs its factory once, on the first read of Value, and every later caller gets
    /// that result; in the default Lazy mode, concurrent first reads wait for that single run.
    /// </summary>
    private static readonly Lazy<IntPtr> Module = new(LoadModule);
    private static readonly Lazy<byte[]> CanonBytes = new(() => LoadBytes(CameraCanonPsId));
    private static readonly Lazy<byte[]> PointBytes = new(() => LoadBytes(CameraPointId));
    private static readonly Lazy<byte[]> SpatialBytes = new(() => LoadBytes(CameraSpatialId));
    /// <summary>
    /// The source strings decode the cached arrays returned by GetBytes instead of loading again,
    /// so one load serves both the bytes and the text.
    /// </summary>
    private static readonly Lazy<string> PointSource = new(() => DecodeSource(GetBytes(CameraPointId)));
    private static readonly Lazy<string> SpatialSource = new(() => DecodeSource(GetBytes(CameraSpatialId)));
    /// <summary>
    /// Throws on malformed UTF-8 instead of substituting replacement characters, and DecodeSource
    /// rewraps that failure as InvalidDataException.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static ReadOnlySpan<byte> GetBytes(int shaderId)
    {
        return shaderId switch
        {
            CameraCanonPsId => CanonBytes.Value,
            CameraPointId => PointBytes.Value,
            CameraSpatialId => SpatialBytes.Value,
            _ => throw new ArgumentOutOfRangeException(nameof(shaderId), shaderId, "Unknown camera shader ID.")
        };
    }

    internal static string GetSource(int shaderId)
    {
        return shaderId switch
        {
            CameraPointId => PointSource.Value,
            CameraSpatialId => SpatialSource.Value,
            _ => throw new ArgumentOutOfRangeException(nameof(shaderId), shaderId, "Shader is not a portable SkSL source.")
        };
    }

    internal static string GetModuleFileName(OSPlatform platform, Architecture architecture)
    {
        // Only x64 and Arm64 pass this check. For example, OSX with X64 passes here but reaches
        // the final throw, because only Arm64 is mapped for macOS.
        if (architecture is not (Architecture.X64 or Architecture.Arm64))
            throw new PlatformNotSupportedException($"Camera shader vault does not support {architecture}.");
        if (platform == OSPlatform.Windows) return "CallaVia.Studio.Core.Native.dll";
        if (platform == OSPlatform.Linux) return "CallaVia.Studio.Core.Native.so";
        if (platform == OSPlatform.OSX && architecture == Architecture.Arm64) return "CallaVia.Studio.Core.Native.dylib";
        throw new PlatformNotSupportedException($"Camera shader vault does not support {platform}/{architecture}.");
    }

    private static nint LoadModule()
    {
        OSPlatform platform = OperatingSystem.IsWindows() ? OSPlatform.Windows
            : OperatingSystem.IsLinux() ? OSPlatform.Linux
            : OperatingSystem.IsMacOS() ? OSPlatform.OSX
            : throw new PlatformNotSupportedException("Camera shader vault requires Windows, Linux or macOS.");
        string moduleName = GetModuleFileName(platform, RuntimeInformation.ProcessArchitecture);
        // The path is absolute under the application's base directory, so the module file has to
        // sit beside the app rather than be found on the system search path.
        return NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, moduleName));
    }

    internal static unsafe byte[] CopyPayload(int result, IntPtr data, int length)
    {
        // The checks run in order: a nonzero status fails first, then the length, then the
        // pointer, so a failed export is reported by its status whatever its other outputs hold.
        if (result != 0) throw new InvalidDataException($"Native camera shader export failed with status {result}.");
        ValidateLength(length);
        if (data == IntPtr.Zero) throw new InvalidDataException("Native camera shader export returned a null payload.");
        // Copies the native bytes into a managed array, so the returned array does not depend on
        // the native buffer afterward.
        return new ReadOnlySpan<byte>((void*)data, length).ToArray();
    }

    private static void ValidateLength(int length)
    {
        // Zero and negative lengths fail as well as oversize ones; for example, 1,048,577 is
        // rejected and 1,048,576 is accepted.
        if (length <= 0 || length > MaximumPayloadBytes)
            throw new InvalidDataException($"Camera shader payload length {length} is outside the supported range.");
    }

    internal static string DecodeSource(ReadOnlySpan<byte> bytes)
    {
        ValidateLength(bytes.Length);
        string source;
        try { source = StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException exception) { throw new InvalidDataException("Camera shader source is not valid UTF-8.", exception); }
        // Text that is whitespace only or holds an embedded NUL is rejected, even when the bytes
        // were valid UTF-8.
        if (string.IsNullOrWhiteSpace(source) || source.Contains('\0'))
            throw new InvalidDataException("Camera shader source is empty or contains a null character.");
        return source;
    }
}
