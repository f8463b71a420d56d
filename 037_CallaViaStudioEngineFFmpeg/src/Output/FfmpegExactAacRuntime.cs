/*
 * Reports whether the FFmpeg libraries bound by FFmpeg.AutoGen are exactly the expected builds, on
 * Linux or Windows x64 only. For each of seven libraries it takes the native address the binding
 * uses for the library's version function and checks that it equals that export in the library the
 * resolver loads. It then compares the build identity read from the loaded module against the
 * table for the current OS. Any mismatch, unsupported platform, other resolver type or listed load
 * failure gives false instead of an exception.
 */
using System;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal static class FfmpegExactAacRuntime
{
    /// <summary>
    /// Expected build identity per library on Linux, compared as exact strings with
    /// LoadedElfBuildIdentity.Read.
    /// </summary>
    private static readonly (string Name, string Identity)[] LinuxLibraries =
    [
        ("avutil", "2ee0458f08865701312171dfd2574e635d707c5a"),
        ("avcodec", "32ba3e5d7b8db51752277e9220116b62b437b897"),
        ("avformat", "20d1b238fa4da3a819e850a7f904e1ab0d2817db"),
        ("avdevice", "a1d4ba8a8d335c1d64e0357794a5a944d5250950"),
        ("avfilter", "525a1bfe0bdb14cd32cf6d6761224436646ca76f"),
        ("swresample", "75a8c4f2543ed80ac65f1ef548f39c773a0a1889"),
        ("swscale", "c83ab520b2abcb5bda879b64d20b4891b4fb79fd"),
    ];

    /// <summary>
    /// The Windows counterpart, compared with LoadedPeBuildIdentity.Read.
    /// </summary>
    private static readonly (string Name, string Identity)[] WindowsLibraries =
    [
        ("avutil", "5dc1a92023058613f5fc8baec49c259c-1"),
        ("avcodec", "d466f06d9388ecf085dcbe0bf6ec874b-1"),
        ("avformat", "23798599e5b17811e205f2727add05f1-1"),
        ("avdevice", "ec2566451156dc867d2e4fcbcb68b580-1"),
        ("avfilter", "826d516da3ee7ed4a4be660caaaa7309-1"),
        ("swresample", "9b5fabd1eb97a565249c9fc0047465ca-1"),
        ("swscale", "75e6d634d643809a1963219554d9f807-1"),
    ];

    internal static bool IsAvailable()
    {
        // The resolver must be a FunctionResolverBase because its GetOrLoadLibrary supplies the
        // library handle used for the export lookup.
        if ((!OperatingSystem.IsLinux() && !OperatingSystem.IsWindows())
            || System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture != System.Runtime.InteropServices.Architecture.X64
            || DynamicallyLoadedBindings.FunctionResolver is not FunctionResolverBase resolver)
        {
            return false;
        }

        try
        {
            foreach (var library in OperatingSystem.IsWindows() ? WindowsLibraries : LinuxLibraries)
            {
                nint bound = BoundVersionPointer(library.Name);
                nint loaded = resolver.GetOrLoadLibrary(library.Name, true);
                // The bound pointer and the export such as "avcodec_version" must be the same
                // address, which ties the binding to the library the resolver returns.
                if (bound != System.Runtime.InteropServices.NativeLibrary.GetExport(
                        loaded,
                        library.Name + "_version"))
                {
                    return false;
                }

                string? identity = OperatingSystem.IsWindows()
                    ? LoadedPeBuildIdentity.Read(bound)
                    : LoadedElfBuildIdentity.Read(bound);
                if (identity != library.Identity)
                {
                    return false;
                }
            }

            // The resolver is read again at the end, so if it was replaced during the loop the
            // checks above no longer describe the one in use and the result is false.
            return resolver == DynamicallyLoadedBindings.FunctionResolver;
        }
        catch (Exception error) when (error is DllNotFoundException
                                          or EntryPointNotFoundException
                                          or NotSupportedException)
        {
            // Only missing libraries, missing exports and NotSupportedException become false;
            // other exceptions propagate.
            return false;
        }
    }

    private static nint BoundVersionPointer(string library)
    {
        switch (library)
        {
            // Each version function is called once before its vectors delegate is read, so the
            // pointer taken below comes from the delegate the binding has already used; an unknown
            // name throws, which IsAvailable turns into false.
            case "avutil":
                ffmpeg.avutil_version();
                break;
            case "avcodec":
                ffmpeg.avcodec_version();
                break;
            case "avformat":
                ffmpeg.avformat_version();
                break;
            case "avdevice":
                ffmpeg.avdevice_version();
                break;
            case "avfilter":
                ffmpeg.avfilter_version();
                break;
            case "swresample":
                ffmpeg.swresample_version();
                break;
            case "swscale":
                ffmpeg.swscale_version();
                break;
            default:
                throw new NotSupportedException("Unknown FFmpeg library.");
        }

        return library switch
        {
            "avutil" => Marshal.GetFunctionPointerForDelegate(vectors.avutil_version),
            "avcodec" => Marshal.GetFunctionPointerForDelegate(vectors.avcodec_version),
            "avformat" => Marshal.GetFunctionPointerForDelegate(vectors.avformat_version),
            "avdevice" => Marshal.GetFunctionPointerForDelegate(vectors.avdevice_version),
            "avfilter" => Marshal.GetFunctionPointerForDelegate(vectors.avfilter_version),
            "swresample" => Marshal.GetFunctionPointerForDelegate(vectors.swresample_version),
            "swscale" => Marshal.GetFunctionPointerForDelegate(vectors.swscale_version),
            _ => throw new NotSupportedException("Unknown FFmpeg library."),
        };
    }
}
