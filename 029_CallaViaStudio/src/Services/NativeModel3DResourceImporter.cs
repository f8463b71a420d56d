/*
 * Imports 3D models into project storage as mesh resources. A generated GLB is wrapped in a
 * temporary bundle file and then imported like any file. An archive is extracted into a workspace,
 * one model is picked from it, and that model is imported relative to the workspace root. All
 * paths end in ImportCoreAsync, which prepares the asset through the shared admission gate, writes
 * a bundle into a delete-on-close temporary file and registers it. Each step links the caller's
 * token to the storage lifetime, gathers failures from the work and its cleanup, and releases an
 * already registered resource before rethrowing.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Windows.Model3D;

namespace CallaVia.Studio.Services;

internal static class NativeModel3DResourceImporter
{
    /// <summary>
    /// A single gate shared by all callers of RunAdmissionAsync, including the archive extraction
    /// and asset preparation done here.
    /// </summary>
    private static readonly NativeModel3DImportAdmission Imports = new();

    /// <summary>
    /// Lets work be sent through the same static gate that the imports in this class use.
    /// </summary>
    internal static Task<T> RunAdmissionAsync<T>(
        Func<Task<T>> import,
        CancellationToken cancellationToken)
    {
        return Imports.RunAsync(import, cancellationToken);
    }

    internal static async Task<NativeModel3DImportedResource> ImportGeneratedAsync(
        NativeModel3DProceduralDefinition definition,
        ProjectStorageContext storage,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(storage);
        storage.ThrowIfClosed();
        // Linking to LifetimeToken means closing the storage also cancels generation, writing and
        // import.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            storage.LifetimeToken);
        // GLB generation runs on the thread pool and gets the linked token, so it can stop early.
        var glb = await Task.Run(
            () => definition.CreateGlb(cancellation.Token),
            cancellation.Token).ConfigureAwait(false);
        // The "N" format gives 32 hex digits without hyphens, so the name is unique and path-safe.
        // The .vlmodel3d extension makes ImportCoreAsync treat the file as a ready bundle.
        var temporary = Path.Combine(
            Path.GetTempPath(),
            $"CallaVia.Generated3D.{Guid.NewGuid():N}.vlmodel3d");
        // This is set only after CreateNew succeeds, so cleanup never deletes a file that this
        // call did not create.
        var created = false;
        NativeModel3DImportedResource? imported = null;
        Exception? failure = null;
        try
        {
            // The scope closes the FileShare.None handle before ImportAsync reopens the file for
            // reading.
            await using (var file = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                1024 * 64,
                FileOptions.Asynchronous))
            {
                created = true;
                using var model = new MemoryStream(glb, writable: false);
                // The bundle holds one entry, model.glb, which is also named as the main model.
                // The extra list is empty.
                await NativeModel3DAssetBundle.WriteAsync(
                    file,
                    "model.glb",
                    [new NativeModel3DBundleFile("model.glb", model)],
                    [],
                    cancellation.Token).ConfigureAwait(false);
            }
            imported = await ImportAsync(temporary, storage, cancellation.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        // Deletion runs on both success and failure. If both the import and the delete fail, the
        // two errors are combined.
        try
        {
            if (created) File.Delete(temporary);
        }
        catch (Exception exception)
        {
            failure = failure is null
                ? exception
                : new AggregateException(failure, exception);
        }
        if (failure is not null)
        {
            try
            {
                // A registered resource can exist here only when the import succeeded and the
                // delete failed. It is released so the failed call leaves nothing in storage.
                if (imported is not null)
                {
                    await storage.ResourceManager
                        .ReleaseResourceAsync(imported.Resource.Id)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                failure = new AggregateException(failure, exception);
            }
            // Capture keeps the original stack trace of a single exception when it is rethrown.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // When there is no failure, ImportAsync has returned, so imported is set.
        return imported!;
    }

    /// <summary>
    /// Imports a plain model or bundle file directly, with no archive root to resolve against.
    /// </summary>
    internal static Task<NativeModel3DImportedResource> ImportAsync(
        string sourcePath,
        ProjectStorageContext storage,
        CancellationToken cancellationToken)
    {
        return ImportCoreAsync(sourcePath, storage, cancellationToken, null);
    }

    internal static async Task<NativeModel3DImportedResource> ImportArchiveAsync(
        string sourcePath,
        ProjectStorageContext storage,
        Func<IReadOnlyList<string>, CancellationToken, Task<string?>> chooseModel,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(storage);
        ArgumentNullException.ThrowIfNull(chooseModel);
        storage.ThrowIfClosed();
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            storage.LifetimeToken);
        NativeModel3DArchiveWorkspace? workspace = null;
        NativeModel3DImportedResource? imported = null;
        Exception? failure = null;
        try
        {
            // Extraction runs on the thread pool inside the admission gate and reads the archive
            // sequentially.
            workspace = await RunAdmissionAsync(() => Task.Run(async () =>
            {
                await using var input = new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    1024 * 64,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                return await NativeModel3DArchive.ExtractAsync(
                    input,
                    cancellation.Token).ConfigureAwait(false);
            }, cancellation.Token), cancellation.Token).ConfigureAwait(false);
            // Cancellation is checked again, because the token may fire while the extraction
            // result is being awaited.
            cancellation.Token.ThrowIfCancellationRequested();
            // A single model is taken without asking. With zero or several models, chooseModel
            // decides. A null choice skips the import, and the method then returns null.
            var selected = workspace.Models.Count == 1
                ? workspace.Models[0]
                : await chooseModel(workspace.Models, cancellation.Token)
                    .ConfigureAwait(false);
            cancellation.Token.ThrowIfCancellationRequested();
            if (selected is not null)
            {
                // An ordinal match against the inventory stops a chooser from returning a path
                // that the extraction did not produce.
                if (!workspace.Models.Contains(selected, StringComparer.Ordinal))
                {
                    throw new InvalidDataException(
                        "The selected model does not belong to the archive inventory.");
                }
                // Inventory entries use '/' separators, which are turned into OS separators under
                // the workspace root. The workspace is passed on so preparation and bundle writing
                // can resolve files inside it.
                imported = await ImportCoreAsync(
                    Path.Combine(
                        workspace.RootPath,
                        selected.Replace('/', Path.DirectorySeparatorChar)),
                    storage,
                    cancellation.Token,
                    workspace).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        try
        {
            // The workspace is disposed only after ImportCoreAsync has finished writing the bundle
            // from its files.
            workspace?.Dispose();
        }
        catch (Exception exception)
        {
            failure = failure is null
                ? exception
                : new AggregateException(failure, exception);
        }
        if (failure is not null)
        {
            try
            {
                // A resource exists alongside a failure only when the import succeeded and the
                // workspace disposal failed. It is released before rethrowing.
                if (imported is not null)
                {
                    await storage.ResourceManager
                        .ReleaseResourceAsync(imported.Resource.Id)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                failure = new AggregateException(failure, exception);
            }
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        return imported!;
    }

    private static async Task<NativeModel3DImportedResource> ImportCoreAsync(
        string sourcePath,
        ProjectStorageContext storage,
        CancellationToken cancellationToken,
        NativeModel3DArchiveWorkspace? archiveWorkspace)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(storage);
        storage.ThrowIfClosed();
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            storage.LifetimeToken);
        var token = cancellation.Token;
        token.ThrowIfCancellationRequested();
        NativeModel3DAsset? asset = null;
        ResourceHandle? handle = null;
        Exception? failure = null;
        try
        {
            // A .vlmodel3d source is prepared for checking and then copied as it is. Any other
            // source is prepared and then written out as a new bundle.
            var isBundle = sourcePath.EndsWith(".vlmodel3d", StringComparison.OrdinalIgnoreCase);
            var bundle = Path.Combine(
                Path.GetTempPath(),
                $"CallaVia.Model3D.{Guid.NewGuid():N}.vlmodel3d");
            // DeleteOnClose removes the temporary bundle when the stream is disposed. ReadWrite
            // access is needed because the bundle is written first and then read back for
            // registration.
            var stream = new FileStream(
                bundle,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                1024 * 64,
                FileOptions.DeleteOnClose | FileOptions.Asynchronous);
            // This inner catch makes sure the stream, and so the temporary file, is disposed
            // before any error moves outward.
            object? streamFailure = null;
            try
            {
                asset = await RunAdmissionAsync(() => Task.Run(async () =>
                {
                    token.ThrowIfCancellationRequested();
                    if (isBundle)
                    {
                        await using var input = new FileStream(
                            sourcePath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read,
                            1024 * 64,
                            FileOptions.SequentialScan | FileOptions.Asynchronous);
                        // Assigning asset inside the lambda as well as returning it means that, if
                        // the copy below fails, the outer variable still holds the asset and
                        // CloseChecked still runs.
                        asset = await NativeModel3DAsset.PrepareBundleAsync(
                            NativeModel3DRuntimePaths.Library,
                            input,
                            token).ConfigureAwait(false);
                        // Preparation consumed the input, so it is rewound before the raw bytes
                        // are copied into the temporary bundle.
                        input.Position = 0;
                        await input.CopyToAsync(stream, token).ConfigureAwait(false);
                        return asset;
                    }
                    // With no workspace, the model is prepared from its own path. Archive models
                    // are prepared against the workspace root.
                    return archiveWorkspace is null
                        ? NativeModel3DAsset.Prepare(
                            NativeModel3DRuntimePaths.Library,
                            sourcePath)
                        : NativeModel3DAsset.PrepareInRoot(
                            NativeModel3DRuntimePaths.Library,
                            sourcePath,
                            archiveWorkspace.RootPath);
                }, token), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // Bundle sources were already copied inside the gate, so only other sources need a
                // bundle written here.
                if (!isBundle)
                {
                    await asset.WriteBundleAsync(
                        stream,
                        token,
                        archiveWorkspace).ConfigureAwait(false);
                }
                token.ThrowIfCancellationRequested();
                storage.ThrowIfClosed();
                // The resource is always named with a .vlmodel3d suffix. For example, chair.fbx is
                // registered as chair.vlmodel3d.
                var name = Path.GetFileNameWithoutExtension(sourcePath) + ".vlmodel3d";
                // The length is read after the bundle is fully written, so the metadata records
                // the final size.
                var metadata = ResourceMetadata.CreateNew(
                    ResourceType.Mesh3D,
                    name,
                    stream.Length,
                    string.Empty) with
                {
                    Id = string.Empty,
                    ContentHash = string.Empty,
                };
                // The stream is rewound so registration reads the bundle from its first byte.
                stream.Position = 0;
                handle = await storage.ResourceManager.RegisterResourceAsync(
                    stream,
                    name,
                    metadata,
                    token).ConfigureAwait(false);
                // Cancellation or closed storage after registration still counts as a failure, so
                // the handle is released below.
                token.ThrowIfCancellationRequested();
                storage.ThrowIfClosed();
            }
            catch (Exception exception)
            {
                streamFailure = exception;
            }
            // Disposing the stream deletes the temporary bundle before any captured error is
            // rethrown.
            await stream.DisposeAsync();
            if (streamFailure is Exception caught) ExceptionDispatchInfo.Capture(caught).Throw();
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        try
        {
            // The asset is closed in every outcome. An error from CloseChecked turns even a
            // successful import into a failure.
            asset?.CloseChecked();
        }
        catch (Exception exception)
        {
            failure = failure is null
                ? exception
                : new AggregateException(failure, exception);
        }
        if (failure is not null)
        {
            try
            {
                if (handle is not null)
                {
                    await storage.ResourceManager.ReleaseResourceAsync(handle.Id)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                failure = new AggregateException(failure, exception);
            }
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // Diagnostics are read from the asset after it has been closed. handle and asset are both
        // set whenever no failure occurred.
        return new NativeModel3DImportedResource(handle!, asset!.Diagnostics);
    }
}
