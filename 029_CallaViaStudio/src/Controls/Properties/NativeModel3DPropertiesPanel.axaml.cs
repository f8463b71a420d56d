using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.Properties;

public partial class NativeModel3DPropertiesPanel : UserControl
{
    /// <summary>
    /// Shows a single-file picker and imports the pick into project storage. Returns null when
    /// nothing is picked or the pick has no local path; cancellation is checked only after the
    /// picker closes.
    /// </summary>
    private static async Task<NativeModel3DImportedResource?> ImportModelAsync(TopLevel owner, ProjectStorageContext storage, CancellationToken token)
    {
        var files=await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple=false,
            Title=LocalizationManager.Instance.Get("Model3DSelectFileTitle"),
            FileTypeFilter=new[]{new FilePickerFileType(LocalizationManager.Instance.Get("Model3DFileType")){Patterns=new[]{"*.vlmodel3d","*.zip","*.glb","*.gltf","*.obj","*.stl","*.ply","*.fbx","*.dae","*.3ds"}},FilePickerFileTypes.All}
        });
        token.ThrowIfCancellationRequested();
        // Picked items without a local file path yield null and are treated as no selection.
        var path=files.FirstOrDefault()?.TryGetLocalPath();
        if(string.IsNullOrWhiteSpace(path))return null;
        // A .zip extension, matched case-insensitively, selects archive import. The model chooser
        // is marshalled to the UI thread and throws when the owner is not a Window.
        return path.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)
            ? await NativeModel3DResourceImporter.ImportArchiveAsync(path,storage,async(models,cancellation)=>await Dispatcher.UIThread.InvokeAsync(()=>NativeModel3DArchiveDialog.ChooseAsync(owner as Window??throw new InvalidOperationException("Model selection requires a window owner."),models,cancellation)),token)
            : await NativeModel3DResourceImporter.ImportAsync(path,storage,token);
    }
}
