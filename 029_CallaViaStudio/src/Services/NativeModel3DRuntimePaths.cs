/*
 * Builds the paths of the native 3D model library and its shader folder under native/model3d in
 * the application base directory.
 */
using System.IO;

namespace CallaVia.Studio.Services;

internal static class NativeModel3DRuntimePaths
{
    internal static string DirectoryPath =>
        Path.Combine(AppContext.BaseDirectory, "native", "model3d");

    internal static string Library =>
        Path.Combine(DirectoryPath, "callavia-model3d-native.dll");

    internal static string Shaders => Path.Combine(DirectoryPath, "shaders");
}
