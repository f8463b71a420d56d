/*
 * Imports a 3D model for a scene element's native model properties and applies it as an undoable
 * scene change. ImportModelAsync allows one import at a time, tracked by the _import cancellation
 * source and a generation counter. After the import delegate finishes, it rechecks that the panel,
 * properties, storage and element are unchanged, then passes the relative path to
 * ApplyImportedModel. A resource that was imported but not applied is released.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Material.Icons;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class NativeModel3DPropertiesPanel : UserControl
{
    private static readonly int[] TextureQualityValues = { 0, 1, 4096, 2048, 1024, 512 };

    internal async Task ImportModelAsync(
        PresentationDocumentSession document,
        Domain.Elements.SceneElement element,
        Func<ProjectStorageContext, CancellationToken, Task<NativeModel3DImportedResource?>> import,
        NativeModel3DProceduralDefinition? definition)
    {
        var scene = document.Project.CurrentScene;
        // Does nothing unless the element has native model properties, a scene is current, the
        // panel still shows those properties, and no other import is running.
        if (element.Properties is not NativeModel3DProperties properties || scene is null || !ReferenceEquals(DataContext, properties) || _import is not null) return;
        // These snapshots are compared after the await to detect edits made while the import ran.
        var originalSource = properties.SourcePath;
        var originalDefinition = properties.ProceduralDefinition;

        var storage = document.StorageContext;
        // Linking to the storage lifetime cancels the import when the storage closes. The source
        // is disposed when the method ends.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(storage.LifetimeToken);
        _import = cancellation;
        // Any later increment of _generation marks this import stale, so its status text and
        // errors are not shown.
        var generation = ++_generation;
        NativeModel3DImportedResource? imported = null;
        var applied = false;
        // Separates a delegate that returned null from one that threw, for the status handling in
        // finally.
        var importReturned = false;
        SetImportBusy(true);
        try
        {
            ImportStatus.Text = LocalizationManager.Instance.Get("NativeModel3DImporting");
            ImportStatus.IsVisible = true;
            imported = await import(storage, cancellation.Token);
            importReturned = true;
            // Cancellation after the delegate returns leaves imported set, so finally still
            // releases the resource.
            cancellation.Token.ThrowIfCancellationRequested();
            // Drops the result if it is stale, or if the element is neither in the scene nor
            // pinned.
            if (imported is null || generation != _generation || !ReferenceEquals(DataContext, properties) ||
                properties.SourcePath != originalSource || properties.ProceduralDefinition != originalDefinition ||
                !ReferenceEquals(document.StorageContext, storage) || storage.IsClosed ||
                (!scene.Elements.Contains(element) && !document.Project.PinnedElements.Contains(element)))
            {
                if (generation == _generation) ImportStatus.IsVisible = false;
                return;
            }

            properties.ResourceBasePath = storage.ResourceBasePath;
            // Stores a portable relative path. For example, base "C:\p\res" and resource
            // "C:\p\res\models\a.glb" give "models/a.glb".
            var relative = Path.GetRelativePath(storage.ResourceBasePath, imported.Resource.Path).Replace('\\', '/');
            // The undo description depends on whether a file was picked or a procedural definition
            // was built.
            var description = LocalizationManager.Instance.Get(definition is null ? "Model3DSelectFileTitle" : "NativeModel3DBuild");
            ApplyImportedModel(document.UndoServices.OperationScopes, scene, element, relative, description, out applied, definition);
            App.Services?.GetService<FrameSourceService>()?.RetryNativeModel3DSource(element);
            ImportStatus.Text = imported.Diagnostics.Count == 0 ? string.Empty : string.Join(Environment.NewLine, imported.Diagnostics);
            ImportStatus.IsVisible = imported.Diagnostics.Count != 0;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(NativeModel3DPropertiesPanel), ex);
            if (generation == _generation) ShowImportError(ex);
        }
        finally
        {
            try
            {
                // Releases the imported resource unless it was applied. A release failure is only
                // logged, so the busy state is still cleared.
                if (!applied && imported is not null) await storage.ResourceManager.ReleaseResourceAsync(imported.Resource.Id);
            }
            catch (Exception ex) { DiagnosticsLogger.Error(nameof(NativeModel3DPropertiesPanel), ex); }
            // Only the import that owns _import resets the busy state.
            if (ReferenceEquals(_import, cancellation))
            {
                _import = null;
                SetImportBusy(false);
                // Hides the status after a null result or cancellation. Error text stays visible.
                if ((importReturned && imported is null) || cancellation.IsCancellationRequested) ImportStatus.IsVisible = false;
            }
        }
    }

    private void ShowImportError(Exception error)
    {
        ImportStatus.Text = error.Message; ImportStatus.IsVisible = true;
        App.Services?.GetService<Services.Notifications.INotificationService>()?.ShowError(LocalizationManager.Instance.Get("NativeModel3DErrorTitle"), error.Message);
    }

    internal void ApplyImportedModel(ISceneOperationScopes scopes, Domain.Project.Scene scene, Domain.Elements.SceneElement element, string relativePath, string description, out bool retained, NativeModel3DProceduralDefinition? definition)
    {
        // Saves the previous marker so nested calls restore it.
        var saved = _applyingModel;
        var properties = element.GetProperties<NativeModel3DProperties>();
        _applyingModel = definition is null ? null : (properties, relativePath, definition);
        try { NativeModel3DResourceApplication.Apply(scopes, scene, element, relativePath, description, out retained, definition); }
        finally
        {
            _applyingModel = saved;
            // Records the loaded source and definition only if the panel still observes these
            // properties and Apply stored exactly these values.
            if (definition is not null && _observedProperties == properties && properties.SourcePath == relativePath && properties.ProceduralDefinition == definition)
            {
                _loadedSource = relativePath;
                _loadedDefinition = definition;
            }
        }
    }
}
