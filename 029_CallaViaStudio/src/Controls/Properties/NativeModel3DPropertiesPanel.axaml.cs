/*
 * Mirrors one NativeModel3DProperties object into this panel's controls: the procedural build
 * editor, the imported-material list and the material editor. Observe moves the single
 * PropertyChanged subscription whenever the DataContext changes or the control is attached to or
 * detached from the visual tree. Change notifications are sent to the UI thread and then reload
 * only the parts they name. While _applyingModel holds the observed object, LoadSource leaves the
 * editor fields untouched. ImportModelAsync opens a file picker and sends .zip files through an
 * archive import that asks the user which model to use.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.Properties;

public partial class NativeModel3DPropertiesPanel : UserControl
{
    private CancellationTokenSource? _import;
    private int _generation;
    /// <summary>
    /// Set while the panel applies its own build; LoadSource compares its Properties by reference
    /// and then keeps the editor text.
    /// </summary>
    private (NativeModel3DProperties Properties, string Source, NativeModel3DProceduralDefinition Definition)? _applyingModel;
    private NativeModel3DProperties? _observedProperties;
    /// <summary>
    /// Together with _loadedDefinition, this records what the editor last loaded, so LoadSource can
    /// skip notifications that change neither value.
    /// </summary>
    private string? _loadedSource;
    private NativeModel3DProceduralDefinition? _loadedDefinition;
    private bool _syncingMaterials;
    /// <summary>
    /// Cleared whenever the observed object or the selected material changes, so a pending scalar
    /// edit never carries over to another target.
    /// </summary>
    private (TextBox Input, NativeModel3DProperties Properties, string SourcePath, int MaterialIndex)? _materialScalarEdit;

    public NativeModel3DPropertiesPanel()
    {
        InitializeComponent();
        PrimitiveShape.ItemsSource = Enum.GetValues<NativeModel3DPrimitiveShape>();
        DataContextChanged += (_, _) => Observe(DataContext as NativeModel3DProperties);
        // Unsubscribing on detach stops the properties object's event from holding the panel;
        // re-attaching subscribes again through Observe.
        DetachedFromVisualTree += (_, _) => Observe(null);
        AttachedToVisualTree += (_, _) => Observe(DataContext as NativeModel3DProperties);
    }

    /// <summary>
    /// Follows one properties object: its imported materials fill the material list, and a source
    /// or procedural definition that this panel did not apply itself reloads the build editor.
    /// </summary>
    private void Observe(NativeModel3DProperties? properties)
    {
        // Returning early for the same object keeps the handler from being added twice.
        if (ReferenceEquals(_observedProperties, properties))
            return;
        if (_observedProperties is not null)
            _observedProperties.PropertyChanged -= OnObservedPropertyChanged;
        _materialScalarEdit = null;
        _observedProperties = properties;
        if (properties is not null)
            properties.PropertyChanged += OnObservedPropertyChanged;
        LoadSource();
        UpdateImportedMaterials();
    }

    private void OnObservedPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Notifications can arrive on any thread, so they are reposted to the UI thread before any
        // control is touched.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnObservedPropertyChanged(sender, e));
            return;
        }
        // Drops reposted events that come from an object observed earlier and since replaced.
        if (!ReferenceEquals(sender, _observedProperties))
            return;
        // A null or empty property name means every property changed, so each branch runs.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(NativeModel3DProperties.SourcePath))
            LoadSource();
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(NativeModel3DProperties.MaterialOverrides))
            UpdateMaterialEditor();
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(NativeModel3DProperties.ImportedSettings))
            UpdateImportedMaterials();
    }

    private void LoadSource()
    {
        var properties = _observedProperties;
        // Returns when nothing is observed, or when both the source and the definition equal what
        // was last loaded.
        if (properties is null || (properties.SourcePath == _loadedSource && properties.ProceduralDefinition == _loadedDefinition))
            return;
        // The loaded values are recorded before the _applyingModel check, so later notifications
        // carrying the same values are skipped as well.
        _loadedSource = properties.SourcePath;
        _loadedDefinition = properties.ProceduralDefinition;
        // The panel's own build keeps what the user typed in the editor.
        if (_applyingModel is { } applying && ReferenceEquals(applying.Properties, properties))
            return;
        var definition = properties.ProceduralDefinition ?? new NativeModel3DProceduralDefinition();
        // Index 1 selects the surface editor and 0 selects the primitive editor.
        ProceduralEditor.SelectedIndex = definition.IsSurface ? 1 : 0;
        // The index equals the enum value only while the values run 0, 1, 2… in order, because
        // ItemsSource comes from Enum.GetValues.
        PrimitiveShape.SelectedIndex = (int)definition.Shape;
        PrimitiveColor.Color = ToUiColor(definition.Color);
        var surface = definition.Surface;
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        SurfaceFormula.Text = surface.Expression;
        SurfaceSegments.Text = surface.Segments.ToString(invariant);
        // The grid is shown as on only when both Rows and Columns are set.
        SurfaceGridToggle.IsChecked = surface.Rows is not null && surface.Columns is not null;
        SurfaceRows.Text = surface.Rows?.ToString(invariant) ?? string.Empty;
        SurfaceColumns.Text = surface.Columns?.ToString(invariant) ?? string.Empty;
        // The "R" format with the invariant culture writes text that parses back to the same
        // double under any UI locale.
        SurfaceXMin.Text = surface.XMin.ToString("R", invariant);
        SurfaceXMax.Text = surface.XMax.ToString("R", invariant);
        SurfaceYMin.Text = surface.YMin.ToString("R", invariant);
        SurfaceYMax.Text = surface.YMax.ToString("R", invariant);
        SurfaceColorFrom.Color = ToUiColor(surface.ColorFrom);
        SurfaceColorTo.Color = ToUiColor(surface.ColorTo);
    }

    /// <summary>The imported materials of the loaded file; the previous choice stays selected by index.</summary>
    private void UpdateImportedMaterials()
    {
        // The selection is kept by Index, not by object. For example, if Index 3 was selected and
        // the new list also has Index 3, that entry is chosen again. Otherwise the first material
        // is chosen, and an empty list leaves nothing selected and hides the section.
        var selectedIndex = (ImportedMaterial.SelectedItem as NativeModel3DImportedMaterial)?.Index;
        var materials = _observedProperties?.ImportedSettings?.Materials ?? [];
        ImportedMaterial.ItemsSource = materials;
        ImportedMaterial.SelectedItem = materials.FirstOrDefault(material => material.Index == selectedIndex)
            ?? materials.FirstOrDefault();
        MaterialSection.IsVisible = materials.Length > 0;
        UpdateImportedMaterialDetails();
        UpdateMaterialEditor();
    }

    private void OnImportedMaterialChanged(object? sender, SelectionChangedEventArgs e)
    {
        _materialScalarEdit = null;
        UpdateImportedMaterialDetails();
        UpdateMaterialEditor();
    }

    /// <summary>The selected imported material's override, or a fresh one made from the import.</summary>
    private NativeModel3DMaterialOverride? CurrentMaterial() =>
        _observedProperties is { } properties && ImportedMaterial.SelectedItem is NativeModel3DImportedMaterial imported
            ? properties.MaterialOverrides.FirstOrDefault(material => material.Index == imported.Index)
                ?? NativeModel3DMaterialOverride.FromImported(imported)
            : null;

    private void SetImportBusy(bool busy)
    {
        // Both buttons are disabled together, so neither an import nor a build can start while one
        // is running.
        ChooseModelButton.IsEnabled = !busy;
        BuildModelButton.IsEnabled = !busy;
    }

    private static async Task<NativeModel3DImportedResource?> ImportModelAsync(TopLevel owner, ProjectStorageContext storage, CancellationToken token)
    {
        var files=await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple=false,
            Title=LocalizationManager.Instance.Get("Model3DSelectFileTitle"),
            FileTypeFilter=new[]{new FilePickerFileType(LocalizationManager.Instance.Get("Model3DFileType")){Patterns=new[]{"*.vlmodel3d","*.zip","*.glb","*.gltf","*.obj","*.stl","*.ply","*.fbx","*.dae","*.3ds"}},FilePickerFileTypes.All}
        });
        // The picker does not take the token, so cancellation is checked after it closes.
        token.ThrowIfCancellationRequested();
        var path=files.FirstOrDefault()?.TryGetLocalPath();
        // Returns null when no file is picked or the file has no local path.
        if(string.IsNullOrWhiteSpace(path))return null;
        // The extension check ignores case. For archives, the callback shows the model chooser on
        // the UI thread and needs a Window owner; if there is none, it throws
        // InvalidOperationException.
        return path.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)
            ? await NativeModel3DResourceImporter.ImportArchiveAsync(path,storage,async(models,cancellation)=>await Dispatcher.UIThread.InvokeAsync(()=>NativeModel3DArchiveDialog.ChooseAsync(owner as Window??throw new InvalidOperationException("Model selection requires a window owner."),models,cancellation)),token)
            : await NativeModel3DResourceImporter.ImportAsync(path,storage,token);
    }
}
