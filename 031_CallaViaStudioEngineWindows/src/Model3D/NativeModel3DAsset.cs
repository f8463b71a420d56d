/*
 * Wraps a native Model3D import as a SafeHandle whose handle is the native token, and moves such
 * imports in and out of self-contained archive bundles. An asset can come from a model path, from
 * an already extracted root, or from a bundle stream. The stream path extracts to a directory,
 * checks that the main file lies under it, imports through ImportBundle, and then disposes the
 * extraction whether or not import succeeded. Writing captures an inventory of the asset's files
 * and aliases, may drop aliases that point into an owned extraction root, and streams the archive.
 * Alias pairs are packed into one NUL-terminated UTF-8 buffer with per-entry offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Model3D;

namespace CallaVia.Studio.Engine.Windows.Model3D;

internal sealed partial class NativeModel3DAsset : SafeHandle
{
    private readonly NativeModel3DModule _module;
    /// <summary>
    /// Buffer for error text; CloseChecked passes it to NativeModel3DModule.Check together with the
    /// status.
    /// </summary>
    private readonly byte[] _releaseError = new byte[2048];
    /// <summary>
    /// A negative value means no release status is recorded; CloseChecked reads it with
    /// Volatile.Read after Dispose and treats any negative value as a release deferred by an
    /// operation pin.
    /// </summary>
    private int _releaseStatus = -1;
    /// <summary>
    /// One counter shared by every asset, read atomically through ReleaseLoggingFailures.
    /// </summary>
    private static long _releaseLoggingFailures;

    internal IReadOnlyList<string> Diagnostics { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// The handle starts at zero and is owned by this instance; the 64-bit token is reinterpreted
    /// bit for bit through an unchecked cast, so a token of 0 makes IsInvalid true.
    /// </summary>
    private NativeModel3DAsset(NativeModel3DModule module, ulong token) : base(nint.Zero, true)
    {
        _module = module;
        SetHandle(new nint(unchecked((long)token)));
    }

    public override bool IsInvalid => handle == nint.Zero;
    internal NativeModel3DModule Module => _module;
    internal bool DiagnosticsTruncated { get; private set; }
    internal NativeModel3DImportedSettings Settings { get; private set; }
    internal static long ReleaseLoggingFailures => Interlocked.Read(ref _releaseLoggingFailures);
    internal Task WriteBundleAsync(Stream destination,
        CancellationToken cancellationToken = default,
        NativeModel3DArchiveWorkspace? archiveWorkspace = null)
        => NativeModel3DBundleTransfer.WriteAsync(
            this, destination, cancellationToken, archiveWorkspace);
    internal static Task<NativeModel3DAsset> PrepareBundleAsync(
        string modulePath, Stream source, CancellationToken cancellationToken = default)
        => NativeModel3DBundleTransfer.ReadAsync(modulePath, source, cancellationToken);

    // Restores an already extracted bundle inside its resource root.
    internal static NativeModel3DAsset PrepareInRoot(
        string modulePath, string modelPath, string contentRoot)
    {
        // Rejects a model path outside contentRoot before any module is loaded; no aliases are
        // passed, unlike ReadAsync, which forwards the bundle's alias table.
        NativeModel3DBundleTransfer.ValidateRoot(contentRoot, modelPath);
        return ImportBundle(NativeModel3DModule.Load(modulePath), modelPath,
            Array.Empty<NativeModel3DResourceAlias>(), contentRoot);
    }
    internal static NativeModel3DAsset Prepare(string modulePath, string modelPath)
    {
        byte[] path = NativeModel3DModule.PathBytes(modelPath);
        return Import(NativeModel3DModule.Load(modulePath), path);
    }
    // Reuses an already loaded module instead of loading it a second time.
    internal static NativeModel3DAsset Prepare(NativeModel3DModule module, string modelPath)
    {
        ArgumentNullException.ThrowIfNull(module);
        return Import(module, NativeModel3DModule.PathBytes(modelPath));
    }
    /// <summary>
    /// Unlike plain Dispose, this surfaces the outcome of the native release: Dispose runs first, a
    /// status that is still negative throws, and a recorded status goes through
    /// NativeModel3DModule.Check with the captured error bytes.
    /// </summary>
    internal void CloseChecked()
    {
        Dispose();
        int status = Volatile.Read(ref _releaseStatus);
        if (status < 0)
        {
            throw new InvalidOperationException(
                "Native Model3D asset release is deferred by an active operation pin.");
        }
        NativeModel3DModule.Check(status, _releaseError);
    }

    /// <summary>
    /// True only for finite values in [0, 1]: 0.5 and 1 pass, while NaN, infinity, -0.01 and 1.01
    /// fail.
    /// </summary>
    private static bool Unit(float value) => float.IsFinite(value) && value is >= 0 and <= 1;
}

// A self-describing local archive with unique collision-safe entry names and a
// strict ordered alias table. Extraction writes only a new contained directory,
// then reuses the path-based native import.
internal static class NativeModel3DBundleTransfer
{
    internal static async Task WriteAsync(NativeModel3DAsset asset,
        Stream destination, CancellationToken cancellationToken,
        NativeModel3DArchiveWorkspace? archiveWorkspace = null)
    {
        ArgumentNullException.ThrowIfNull(destination);
        cancellationToken.ThrowIfCancellationRequested();
        // The inventory is captured before the first await and disposed in finally, whether the
        // write completes, throws or is canceled.
        var inventory = NativeModel3DInventory.Capture(asset);
        try
        {
            // With no workspace every alias is written; with one, PortableArchiveAliases filters
            // out aliases that point into its root.
            IReadOnlyList<NativeModel3DResourceAlias> aliases = archiveWorkspace == null
                ? inventory.Aliases
                : PortableArchiveAliases(inventory.Aliases,
                    archiveWorkspace.RootPath);
            await NativeModel3DAssetBundle.WriteAsync(
                destination, inventory.MainPath,
                inventory.Files, aliases,
                cancellationToken).ConfigureAwait(false);
        }
        finally { inventory?.Dispose(); }
    }

    // Aliases whose source lies inside the owned extraction root are left out,
    // so that root never leaks into the written archive.
    internal static IReadOnlyList<NativeModel3DResourceAlias> PortableArchiveAliases(
        IReadOnlyList<NativeModel3DResourceAlias> aliases, string ownedExtractionRoot)
    {
        // The root gets forward slashes and exactly one trailing slash, so a sibling cannot pass
        // the prefix test: root C:\work\x becomes C:/work/x/, source C:\work\x\tex.png is dropped,
        // and C:\work\xy\a.png is kept. Alias sources only have their slashes swapped and are not
        // made absolute, so a relative source is always kept.
        string rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ownedExtractionRoot))
            .Replace('\\', '/') + "/";
        // Case is ignored only on Windows.
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return aliases.Where(alias => !alias.SourcePath.Replace('\\', '/')
            .StartsWith(rootPath, comparison)).ToArray();
    }
    internal static async Task<NativeModel3DAsset> ReadAsync(
        string modulePath, Stream source, CancellationToken cancellationToken)
    {
        // The extracted bundle is disposed below on both success and failure, so the steps in
        // between record their exception instead of letting it escape.
        NativeModel3DExtractedBundle bundle = await NativeModel3DAssetBundle.ExtractAsync(
            source, cancellationToken).ConfigureAwait(false);
        NativeModel3DAsset? asset = null; Exception? first = null;
        try { ValidateRoot(bundle.RootPath, bundle.ModelPath);
            cancellationToken.ThrowIfCancellationRequested();
            asset = NativeModel3DAsset.ImportBundle(NativeModel3DModule.Load(modulePath),
                bundle.ModelPath, bundle.Aliases, bundle.RootPath);
            // A cancellation seen after a successful import still fails the call, and the imported
            // asset is then closed below.
            cancellationToken.ThrowIfCancellationRequested();
        } catch (Exception exception) { first = exception; }
        // A cleanup failure is joined with any earlier error in an AggregateException rather than
        // replacing it.
        try { bundle.Dispose(); } catch (Exception cleanup)
        { first = first == null ? cleanup : new AggregateException(first, cleanup); }
        if (first != null)
        {
            // On failure, an asset that was already imported is released through CloseChecked, and
            // any error from that joins the aggregate.
            try { asset?.CloseChecked(); } catch (Exception cleanup)
            { first = new AggregateException(first, cleanup); }
            // Rethrows the first error with its original stack trace.
            ExceptionDispatchInfo.Capture(first).Throw();
        }
        return asset!;
    }
    internal static void ValidateRoot(string rootPath, string modelPath)
    {
        // The trailing separator stops a sibling directory from passing as the root: root /data/a
        // becomes /data/a/, so /data/ab/m.glb is rejected. A model path equal to the root itself
        // also fails.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath)) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(modelPath).StartsWith(root,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("The native model main file must be inside its resource root.");
    }
}

internal sealed record NativeModel3DAliasText(byte[] Bytes, int[] SourceOffsets, int[] RelativeOffsets)
{
    /// <summary>
    /// Two passes: the first validates and sums sizes, the second encodes into an exactly sized
    /// array. Each entry is the source string, then the relative string, each followed by a NUL.
    /// One alias ("a/b", "c") gives a/b\0c\0, total 6, SourceOffsets[0] = 0 and RelativeOffsets[0]
    /// = 4. An empty list yields empty arrays.
    /// </summary>
    internal static NativeModel3DAliasText Create(
        IReadOnlyList<NativeModel3DResourceAlias> aliases)
    {
        ArgumentNullException.ThrowIfNull(aliases);
        if (aliases.Count > 4096)
            throw new InvalidDataException("Native Model3D alias count exceeds its limit.");
        // No BOM, and encoding throws on text that cannot be encoded, such as an unpaired
        // surrogate.
        var encoding = new UTF8Encoding(false, true);
        var sourceOffsets = new int[aliases.Count]; var relativeOffsets = new int[aliases.Count];
        int total = 0;
        void Add(string text)
        {
            ArgumentException.ThrowIfNullOrEmpty(text);
            int bytes = encoding.GetByteCount(text);
            // Rejects embedded NUL because NUL ends each entry. Each string is limited to 16384
            // bytes, and the total, terminators included, to 1048576 bytes. The subtraction form
            // keeps the total check from overflowing.
            if (text.Contains('\0') || bytes > 16384
                || bytes + 1 > 1048576 - total)
                throw new InvalidDataException("Native Model3D alias text exceeds its bounded contract.");
            total += bytes + 1;
        }
        foreach (var alias in aliases) { ArgumentNullException.ThrowIfNull(alias); Add(alias.SourcePath); Add(alias.RelativePath); }
        var text = new byte[total]; int offset = 0;
        for (int i = 0; i < aliases.Count; i++)
        {
            sourceOffsets[i] = offset;
            offset += encoding.GetBytes(aliases[i].SourcePath, text.AsSpan(offset)) + 1;
            relativeOffsets[i] = offset;
            offset += encoding.GetBytes(aliases[i].RelativePath, text.AsSpan(offset)) + 1;
        }
        return new NativeModel3DAliasText(text, sourceOffsets, relativeOffsets);
    }
}
