/*
 * Imports a 3D model through a native module and exposes what the import reports. ImportCore pins
 * the model path, an optional content root and a table of alias pointers into one pinned byte
 * block, calls the native import, and builds an asset with its settings and any warnings.
 * ReadResourceFiles lists the files the native asset reads, holding a reference on the handle
 * meanwhile, and ReleaseHandle frees the native asset and logs a failure. NativeModel3DInventory
 * joins the main file and those resource files into bundle entries opened for reading.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Engine.Windows.Model3D;

internal sealed unsafe partial class NativeModel3DAsset
{
    private string _mainPath = string.Empty;
    private IReadOnlyList<NativeModel3DResourceAlias> _aliases = Array.Empty<NativeModel3DResourceAlias>();

    internal string MainPath => _mainPath;
    internal IReadOnlyList<NativeModel3DResourceAlias> Aliases => _aliases;

    /// <summary>
    /// No aliases and a null root, so only the path reaches the native import.
    /// </summary>
    private static NativeModel3DAsset Import(NativeModel3DModule module, byte[] path) =>
        ImportCore(module, path, Array.Empty<NativeModel3DResourceAlias>(), null);

    /// <summary>Imports a model whose resources resolve through the alias table inside its root.</summary>
    internal static NativeModel3DAsset ImportBundle(NativeModel3DModule module, string modelPath,
        IReadOnlyList<NativeModel3DResourceAlias> aliases, string contentRoot) =>
        ImportCore(module, NativeModel3DModule.PathBytes(modelPath), aliases, NativeModel3DModule.PathBytes(contentRoot));

    private static NativeModel3DAsset ImportCore(NativeModel3DModule module, byte[] path,
        IReadOnlyList<NativeModel3DResourceAlias> aliases, byte[]? root)
    {
        ArgumentNullException.ThrowIfNull(module);
        // All alias strings share one byte array; the offsets locate each source and relative
        // string in it.
        var text = NativeModel3DAliasText.Create(aliases);
        var error = NativeModel3DModule.ErrorBuffer();
        ulong token; NativeModel3DAssetInfo info; int status;
        fixed (byte* aliasBytes = text.Bytes)
        {
            // The pointers stay valid only inside the fixed block, so the native call is made
            // inside it too.
            var table = new NativeModel3DAlias[aliases.Count];
            for (int i = 0; i < table.Length; i++)
            {
                table[i].Source = (nint)(aliasBytes + text.SourceOffsets[i]);
                table[i].Relative = (nint)(aliasBytes + text.RelativeOffsets[i]);
            }
            fixed (byte* pathBytes = path)
            fixed (byte* rootBytes = root)
            fixed (NativeModel3DAlias* first = table)
            fixed (byte* errorBytes = error)
                status = module.Import(pathBytes, first, table.Length, rootBytes, &token, &info, errorBytes, error.Length);
        }
        // Status is checked before any asset object exists, so a failed import builds none.
        NativeModel3DModule.Check(status, error);
        var asset = new NativeModel3DAsset(module, token)
        {
            _mainPath = Encoding.UTF8.GetString(path, 0, path.Length - 1),
            _aliases = aliases.ToArray(),
        };
        // Counts come from the native info; the imported material list starts empty.
        asset.Settings = new NativeModel3DImportedSettings(info.Materials, info.Meshes, info.Textures,
            info.Cameras, info.Lights, info.Animations, ImmutableArray<NativeModel3DImportedMaterial>.Empty);
        // Warnings come back in the error buffer of a successful import, one per line.
        var warnings = NativeModel3DModule.ErrorText(0, error);
        // A nonzero first byte means at least one warning; empty lines are dropped.
        if (error[0] != 0)
            asset.Diagnostics = warnings.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // No zero byte anywhere means the native side filled the whole buffer, so the text may be
        // cut off.
        asset.DiagnosticsTruncated = Array.IndexOf(error, (byte)0) < 0;
        return asset;
    }

    /// <summary>The resource files the imported model reads, besides its main file.</summary>
    internal IReadOnlyList<string> ReadResourceFiles()
    {
        var files = new List<string>();
        // One buffer is reused for every file name.
        var buffer = new byte[32768];
        bool added = false;
        // The added reference keeps the handle from being released while the loop calls native
        // code.
        DangerousAddRef(ref added);
        try
        {
            // Indexes run from 0 until the native call returns zero or a negative length.
            for (int index = 0; ; index++)
            {
                int length;
                fixed (byte* bytes = buffer)
                    length = _module.AssetFile(unchecked((ulong)handle), index, bytes, buffer.Length);
                if (length <= 0) break;
                files.Add(Encoding.UTF8.GetString(buffer, 0, length));
            }
        }
        finally
        {
            if (added) DangerousRelease();
        }
        return files;
    }

    protected override bool ReleaseHandle()
    {
        int status;
        fixed (byte* error = _releaseError)
            status = _module.AssetRelease(unchecked((ulong)handle), error, _releaseError.Length);
        // Stored with a volatile write so other threads can read the release status.
        Volatile.Write(ref _releaseStatus, status);
        if (status != 0)
        {
            // A failing logger is only counted, so release still returns its status.
            try { Engine.Diagnostics.DiagnosticsLogger.Warn(nameof(NativeModel3DAsset), NativeModel3DModule.ErrorText(status, _releaseError)); }
            catch (Exception) { Interlocked.Increment(ref _releaseLoggingFailures); }
        }
        // False tells the SafeHandle the release failed.
        return status == 0;
    }
}

/// <summary>The files of one imported model, opened for writing into a bundle.</summary>
internal sealed class NativeModel3DInventory : IDisposable
{
    private NativeModel3DInventory(string mainPath, IReadOnlyList<NativeModel3DBundleFile> files,
        IReadOnlyList<NativeModel3DResourceAlias> aliases)
    {
        MainPath = mainPath;
        Files = files;
        Aliases = aliases;
    }

    internal string MainPath { get; }
    internal IReadOnlyList<NativeModel3DBundleFile> Files { get; }
    internal IReadOnlyList<NativeModel3DResourceAlias> Aliases { get; }

    internal static NativeModel3DInventory Capture(NativeModel3DAsset asset)
    {
        // Relative bundle paths are computed against the main file's directory.
        var root = Path.GetDirectoryName(asset.MainPath) ?? string.Empty;
        var files = new List<NativeModel3DBundleFile>();
        try
        {
            // The main file comes first, and the case-insensitive Distinct drops any resource path
            // equal to it or repeated.
            foreach (var path in new[] { asset.MainPath }.Concat(asset.ReadResourceFiles()).Distinct(StringComparer.OrdinalIgnoreCase))
                files.Add(new NativeModel3DBundleFile(Path.GetRelativePath(root, path).Replace('\\', '/'), File.OpenRead(path)));
        }
        catch
        {
            // Streams opened before the failure are closed, then the exception goes on.
            foreach (var file in files) file.Content.Dispose();
            throw;
        }
        // MainPath keeps only the file name, matching its relative bundle path.
        return new NativeModel3DInventory(Path.GetFileName(asset.MainPath), files, asset.Aliases);
    }

    public void Dispose()
    {
        foreach (var file in Files) file.Content.Dispose();
    }
}
