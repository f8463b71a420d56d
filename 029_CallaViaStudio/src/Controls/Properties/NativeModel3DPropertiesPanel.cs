/*
 * Edits per-material overrides of a 3D model in a properties panel, and builds or imports the
 * model resource itself. UpdateMaterialEditor copies the current override into the controls, using
 * the imported material's value wherever the override leaves a field unset. While it does so,
 * _syncingMaterials stops the change handlers from writing those values back. Spinners, check
 * boxes and the alpha-mode list write a new override record at once through `with` copies passed
 * to SetMaterialOverride. Free-text scalar boxes take a snapshot on focus and commit only on Enter
 * or focus loss, after validation. ReadDefinition turns the procedural editor into a definition,
 * and the build and choose handlers both go through a shared import path tied to the selected
 * scene element.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Model3D;
using Avalonia.Platform.Storage;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Services;
using NativeModel3DMaterialTextures = CallaVia.Studio.Domain.Model3D.NativeModel3DTextureChannels;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;

namespace CallaVia.Studio.Controls.Properties;

public partial class NativeModel3DPropertiesPanel
{
    /// <summary>
    /// Hides the editor when there is no current material. Otherwise each optional field shows the
    /// override value, or the imported value when the override is null, so the controls show the
    /// effective value. Sections and texture rows appear only when the imported material reports
    /// those settings or texture bits, and shading sections stay hidden for unlit materials.
    /// </summary>
    private void UpdateMaterialEditor()
    {
        if (MaterialEditor is null)
        {
            return;
        }
        NativeModel3DMaterialOverride? material = CurrentMaterial();
        MaterialEditor.IsVisible = material is not null;
        if (material is null)
        {
            return;
        }
        // Set before any control changes so the value-changed handlers, which check it, ignore
        // these writes. The finally block resets it even if an assignment throws.
        _syncingMaterials = true;
        try
        {
            MaterialRed.Value = (decimal)material.Red;
            MaterialGreen.Value = (decimal)material.Green;
            MaterialBlue.Value = (decimal)material.Blue;
            MaterialOpacity.Value = (decimal)material.Opacity;
            MaterialCutoff.Value = (decimal)material.AlphaCutoff;
            // Assumes ImportedMaterial has a NativeModel3DImportedMaterial selected whenever
            // CurrentMaterial returns a value; otherwise this cast throws.
            NativeModel3DImportedMaterial imported = (NativeModel3DImportedMaterial)ImportedMaterial.SelectedItem!;
            MaterialMetallic.Value = (decimal?)(material.Metallic ?? imported.Metallic);
            MaterialRoughness.Value = (decimal?)(material.Roughness ?? imported.Roughness);
            MaterialShadingEditor.IsVisible = imported.HasShadingSettings && !imported.Unlit;
            MaterialUnlitHint.IsVisible = imported.HasShadingSettings && imported.Unlit;
            MaterialReflectionEditor.IsVisible = imported.HasReflectionSettings && !imported.Unlit;
            MaterialClearcoatEditor.IsVisible = imported.HasClearcoatSettings && !imported.Unlit;
            MaterialClearcoat.Value = (decimal?)(material.Clearcoat ?? imported.Clearcoat);
            MaterialClearcoatRoughness.Value = (decimal?)(material.ClearcoatRoughness ?? imported.ClearcoatRoughness);
            // The "R" format with the invariant culture gives text that float.TryParse in
            // CommitMaterialScalar reads back to the same float, for example 0.1f shows as "0.1"
            // under any UI locale.
            MaterialClearcoatNormalScale.Text = (material.ClearcoatNormalScale ?? imported.ClearcoatNormalScale)
                .ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            // Bitwise test on the imported texture flags: the row shows only if the model supplies
            // a clearcoat normal texture.
            MaterialClearcoatNormalRow.IsVisible = (imported.Textures & NativeModel3DMaterialTextures.ClearcoatNormal) != 0;
            MaterialClearcoatMapsHint.IsVisible = (imported.Textures & (NativeModel3DMaterialTextures.Clearcoat | NativeModel3DMaterialTextures.ClearcoatRoughness | NativeModel3DMaterialTextures.ClearcoatNormal)) != 0;
            // Clears any error left from a rejected commit, since the box now shows the stored,
            // valid value.
            DataValidationErrors.ClearErrors(MaterialClearcoatNormalScale);
            MaterialIor.Text = (material.Ior ?? imported.Ior).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            MaterialSpecularWeight.Value = (decimal?)(material.SpecularWeight ?? imported.SpecularWeight);
            MaterialSpecularRed.Text = (material.SpecularRed ?? imported.SpecularRed).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            MaterialSpecularGreen.Text = (material.SpecularGreen ?? imported.SpecularGreen).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            MaterialSpecularBlue.Text = (material.SpecularBlue ?? imported.SpecularBlue).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            MaterialSpecularMapsHint.IsVisible = (imported.Textures & (NativeModel3DMaterialTextures.SpecularWeight | NativeModel3DMaterialTextures.SpecularColor)) != 0;
            DataValidationErrors.ClearErrors(MaterialIor);
            DataValidationErrors.ClearErrors(MaterialSpecularRed);
            DataValidationErrors.ClearErrors(MaterialSpecularGreen);
            DataValidationErrors.ClearErrors(MaterialSpecularBlue);
            MaterialNormalRow.IsVisible = (imported.Textures & NativeModel3DMaterialTextures.Normal) != 0;
            MaterialOcclusionRow.IsVisible = (imported.Textures & NativeModel3DMaterialTextures.Occlusion) != 0;
            MaterialEmissiveRed.Value = (decimal?)(material.EmissiveRed ?? imported.EmissiveRed);
            MaterialEmissiveGreen.Value = (decimal?)(material.EmissiveGreen ?? imported.EmissiveGreen);
            MaterialEmissiveBlue.Value = (decimal?)(material.EmissiveBlue ?? imported.EmissiveBlue);
            MaterialOcclusionStrength.Value = (decimal?)(
                material.OcclusionStrength ?? imported.OcclusionStrength);
            MaterialEmissiveIntensity.Text = (material.EmissiveIntensity ?? imported.EmissiveIntensity)
                .ToString("R", CultureInfo.InvariantCulture);
            MaterialNormalScale.Text = (material.NormalScale ?? imported.NormalScale)
                .ToString("R", CultureInfo.InvariantCulture);
            DataValidationErrors.ClearErrors(MaterialEmissiveIntensity);
            DataValidationErrors.ClearErrors(MaterialNormalScale);
            MaterialVisible.IsChecked = material.Visible;
            MaterialDoubleSided.IsChecked = material.DoubleSided;
            // The combo index equals the enum's integer value; OnMaterialAlphaModeChanged casts it
            // back the same way.
            MaterialAlphaMode.SelectedIndex = (int)material.AlphaMode;
            // Opacity is editable only for non-opaque modes, and the cutoff row appears only for
            // Mask.
            MaterialOpacity.IsEnabled = material.AlphaMode != NativeModel3DAlphaMode.Opaque;
            MaterialCutoffRow.IsVisible = material.AlphaMode == NativeModel3DAlphaMode.Mask;
            // Enabled only when MaterialOverrides already holds an entry with this material's
            // index, so there is something to reset.
            ResetMaterialButton.IsEnabled = _observedProperties.MaterialOverrides.Any(value => value.Index == material.Index);
        }
        finally
        {
            _syncingMaterials = false;
        }
    }

    /// <summary>
    /// Both check boxes share this handler: a sender other than MaterialVisible is treated as
    /// DoubleSided. An indeterminate (null) IsChecked becomes false.
    /// </summary>
    private void OnMaterialToggleChanged(object? sender, RoutedEventArgs e)
    {
        if (_syncingMaterials || CurrentMaterial() is not { } material)
        {
            return;
        }
        NativeModel3DMaterialOverride next = sender == MaterialVisible
            ? material with { Visible = MaterialVisible.IsChecked.GetValueOrDefault() }
            : material with { DoubleSided = MaterialDoubleSided.IsChecked.GetValueOrDefault() };
        _observedProperties.SetMaterialOverride(next);
    }

    /// <summary>
    /// A cleared spinner (null NewValue) is ignored rather than resetting the field. The decimal is
    /// narrowed to float, and any sender not matched below falls through to AlphaCutoff.
    /// </summary>
    private void OnMaterialNumberChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_syncingMaterials
            || e.NewValue is not { } value
            || CurrentMaterial() is not { } material)
        {
            return;
        }

        float number = (float)value;
        _observedProperties.SetMaterialOverride(sender == MaterialRed
            ? material with { Red = number }
            : sender == MaterialGreen
                ? material with { Green = number }
                : sender == MaterialBlue
                    ? material with { Blue = number }
                    : sender == MaterialOpacity
                        ? material with { Opacity = number }
                        : sender == MaterialMetallic
                            ? material with { Metallic = number }
                            : sender == MaterialRoughness
                                ? material with { Roughness = number }
                                : sender == MaterialEmissiveRed
                                    ? material with { EmissiveRed = number }
                                    : sender == MaterialEmissiveGreen
                                        ? material with { EmissiveGreen = number }
                                        : sender == MaterialEmissiveBlue
                                            ? material with { EmissiveBlue = number }
                                            : sender == MaterialOcclusionStrength
                                                ? material with { OcclusionStrength = number }
                                                : sender == MaterialSpecularWeight
                                                    ? material with { SpecularWeight = number }
            : sender == MaterialClearcoat
                ? material with { Clearcoat = number }
            : sender == MaterialClearcoatRoughness
                ? material with { ClearcoatRoughness = number }
                : material with { AlphaCutoff = number });
    }

    /// <summary>
    /// Records the box, the properties object, its source path and the material index at focus
    /// time. CommitMaterialScalar compares against this snapshot and drops the edit if the
    /// selection or model changed before commit.
    /// </summary>
    private void OnMaterialScalarGotFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox input
            && _observedProperties is { } properties
            && CurrentMaterial() is { } material)
        {
            _materialScalarEdit = (input, properties, properties.SourcePath, material.Index);
        }
    }

    /// <summary>
    /// Commits before clearing the snapshot, because CommitMaterialScalar returns early when no
    /// snapshot exists.
    /// </summary>
    private void OnMaterialScalarLostFocus(object? sender, RoutedEventArgs e)
    {
        CommitMaterialScalar(sender);
        _materialScalarEdit = null;
    }

    /// <summary>
    /// Enter commits the typed text. Escape discards it by reloading every control from the stored
    /// material. Both keys are marked handled; all other keys pass through untouched.
    /// </summary>
    private void OnMaterialScalarKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Escape))
        {
            return;
        }
        if (e.Key == Key.Enter)
        {
            CommitMaterialScalar(sender);
        }
        else
        {
            UpdateMaterialEditor();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Any mismatch with the focus snapshot, or a sync in progress, ends the commit silently with
    /// nothing written.
    /// </summary>
    private void CommitMaterialScalar(object? sender)
    {
        if (_syncingMaterials
            || _materialScalarEdit is not { } edit
            || sender != edit.Input
            || _observedProperties != edit.Properties
            || edit.Properties.SourcePath != edit.SourcePath
            || CurrentMaterial() is not { } material
            || material.Index != edit.MaterialIndex)
        {
            return;
        }

        bool normalScale = sender == MaterialNormalScale;
        bool clearcoatNormalScale = sender == MaterialClearcoatNormalScale;
        bool ior = sender == MaterialIor;
        // Text must parse with invariant (dot-decimal) format and be finite. Negatives are
        // rejected except for the two normal scales, and IOR must be 0 or at least 1. For example,
        // IOR "0.5" fails while "0" and "1.45" pass, normal scale "-1" passes, and specular "-0.2"
        // fails.
        if (!float.TryParse(edit.Input.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
            || !float.IsFinite(value)
            || ((!normalScale && !clearcoatNormalScale && value < 0)
                || (ior && value != 0 && value < 1)))
        {
            // Marks the box with a localized error and leaves the invalid text in place, without
            // changing the override.
            DataValidationErrors.SetError(
                edit.Input,
                new FormatException(LocalizationManager.Instance.Get(
                    ior ? "NativeModel3DInvalidIor" : "NativeModel3DInvalidShadingValue")));
            return;
        }
        DataValidationErrors.ClearErrors(edit.Input);

        var imported = (NativeModel3DImportedMaterial)ImportedMaterial.SelectedItem!;
        // Effective current value, using the same override-or-imported fallback as the editor. A
        // box not matched here is treated as emissive intensity, matching the write below.
        float previous = normalScale
            ? material.NormalScale ?? imported.NormalScale
            : clearcoatNormalScale
            ? material.ClearcoatNormalScale ?? imported.ClearcoatNormalScale
            : ior
            ? material.Ior ?? imported.Ior
            : sender == MaterialSpecularRed
                ? material.SpecularRed ?? imported.SpecularRed
                : sender == MaterialSpecularGreen
                    ? material.SpecularGreen ?? imported.SpecularGreen
                    : sender == MaterialSpecularBlue
                        ? material.SpecularBlue ?? imported.SpecularBlue
                        : material.EmissiveIntensity ?? imported.EmissiveIntensity;
        // An unchanged value, such as focusing and leaving without typing, writes no override, so
        // merely visiting a box never creates one.
        if (value == previous)
        {
            return;
        }

        // Writes through the snapshot's properties object, which the guard has already confirmed
        // is the current _observedProperties.
        edit.Properties.SetMaterialOverride(normalScale
            ? material with { NormalScale = value }
            : clearcoatNormalScale
            ? material with { ClearcoatNormalScale = value }
            : ior
            ? material with { Ior = value }
            : sender == MaterialSpecularRed
                ? material with { SpecularRed = value }
                : sender == MaterialSpecularGreen
                    ? material with { SpecularGreen = value }
                    : sender == MaterialSpecularBlue
                        ? material with { SpecularBlue = value }
                        : material with { EmissiveIntensity = value });
    }

    /// <summary>
    /// A negative index (nothing selected) is ignored. An index equal to the stored mode is also
    /// ignored, so re-selecting the same mode writes nothing.
    /// </summary>
    private void OnMaterialAlphaModeChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncingMaterials || CurrentMaterial() is not { } material
            || MaterialAlphaMode.SelectedIndex < 0
            || MaterialAlphaMode.SelectedIndex == (int)material.AlphaMode)
        {
            return;
        }
        _observedProperties.SetMaterialOverride(material with
        {
            AlphaMode = (NativeModel3DAlphaMode)MaterialAlphaMode.SelectedIndex
        });
    }

    /// <summary>
    /// Drops the stored override for the current material index.
    /// </summary>
    private void OnResetMaterialClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentMaterial() is { } material)
        {
            _observedProperties.ResetMaterialOverride(material.Index);
        }
    }

    /// <summary>
    /// Read-only summary of the imported material, or empty text when none is selected. The
    /// localized template receives nine arguments in order: red, green, blue, opacity, metallic,
    /// roughness, a localized side label, alpha mode and cutoff. They are formatted with the
    /// invariant culture.
    /// </summary>
    private void UpdateImportedMaterialDetails()
    {
        if (ImportedMaterial.SelectedItem is not NativeModel3DImportedMaterial material)
        {
            ImportedMaterialDetails.Text = string.Empty;
            return;
        }
        LocalizationManager localization = LocalizationManager.Instance;
        ImportedMaterialDetails.Text = string.Format(
            CultureInfo.InvariantCulture,
            localization.Get("NativeModel3DImportedMaterialDetails"),
            material.Red, material.Green, material.Blue, material.Opacity,
            material.Metallic, material.Roughness,
            localization.Get(material.DoubleSided ? "NativeModel3DDoubleSided" : "NativeModel3DFrontSide"),
            material.AlphaMode, material.AlphaCutoff);
    }

    /// <summary>
    /// ProceduralEditor index 1 selects a surface; any other index builds a primitive. Surface
    /// settings start from the loaded definition, or defaults, so for primitives they pass through
    /// unchanged. Segments must be 8 to 128 inclusive; "7" or "200" throws.
    /// </summary>
    internal NativeModel3DProceduralDefinition ReadDefinition()
    {
        int selection = ProceduralEditor.SelectedIndex;
        bool surface = selection == 1;
        NativeModel3DSurfaceSettings surfaceSettings = _loadedDefinition?.Surface ?? new();
        if (surface)
        {
            if (!int.TryParse(SurfaceSegments.Text, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int segments) || segments is < 8 or > 128)
            {
                throw new FormatException(LocalizationManager.Instance.Get("NativeModel3DInvalidSegments"));
            }
            // Rows and Columns are read only while the rectangular grid panel is visible and are
            // null otherwise. Any unreadable field throws FormatException and aborts the whole
            // read.
            surfaceSettings = surfaceSettings with
            {
                Expression = SurfaceFormula.Text ?? string.Empty,
                Segments = segments,
                Rows = SurfaceRectangularGrid.IsVisible
                    ? ReadGridCount(SurfaceRows) : null,
                Columns = SurfaceRectangularGrid.IsVisible
                    ? ReadGridCount(SurfaceColumns) : null,
                XMin = ReadNumber(SurfaceXMin),
                XMax = ReadNumber(SurfaceXMax),
                YMin = ReadNumber(SurfaceYMin),
                YMax = ReadNumber(SurfaceYMax),
                ColorFrom = FromUiColor(SurfaceColorFrom.Color),
                ColorTo = FromUiColor(SurfaceColorTo.Color)
            };
        }
        // Shape is the PrimitiveShape index cast to the enum. The primitive color and shape are
        // stored even when building a surface.
        return new NativeModel3DProceduralDefinition
        {
            IsSurface = surface, Shape = (NativeModel3DPrimitiveShape)PrimitiveShape.SelectedIndex,
            Color = FromUiColor(PrimitiveColor.Color), Surface = surfaceSettings
        };
    }

    /// <summary>
    /// Accepts 2 to 129 inclusive, so "1" or "130" throws with the grid-dimensions message.
    /// </summary>
    private static int ReadGridCount(TextBox input)
    {
        if (!int.TryParse(input.Text, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out int value) || value is < 2 or > 129)
        {
            throw new FormatException(
                LocalizationManager.Instance.Get("NativeModel3DInvalidGridDimensions"));
        }
        return value;
    }

    /// <summary>
    /// Rejects non-finite results, for example "NaN" or "Infinity", which parse successfully under
    /// the invariant culture.
    /// </summary>
    private static double ReadNumber(TextBox input)
    {
        if (!double.TryParse(input.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value))
        {
            throw new FormatException(LocalizationManager.Instance.Get("NativeModel3DInvalidNumber"));
        }
        return value;
    }

    /// <summary>
    /// Avalonia's Color constructor takes alpha first while ColorRgba takes it last, so these two
    /// helpers reorder the channels. A round trip keeps all four values.
    /// </summary>
    private static Color ToUiColor(ColorRgba color) => new(color.A, color.R, color.G, color.B);
    private static ColorRgba FromUiColor(Color color) => new(color.R, color.G, color.B, color.A);

    /// <summary>
    /// Errors from ReadDefinition or the import are caught and shown here. The same definition is
    /// passed both to the generator delegate and to ImportModelAsync.
    /// </summary>
    private async void OnBuildModelClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            NativeModel3DProceduralDefinition definition = ReadDefinition();
            await ImportModelAsync(async (storage, token) => await NativeModel3DResourceImporter.ImportGeneratedAsync(definition, storage, token), definition);
        }
        catch (Exception exception)
        {
            ShowImportError(exception);
        }
    }

    /// <summary>
    /// Returns silently when there is no top-level window or its storage provider cannot open
    /// files.
    /// </summary>
    private async void OnChooseModelClick(object? sender, RoutedEventArgs e)
    {
        TopLevel? owner = TopLevel.GetTopLevel(this);
        if (owner?.StorageProvider.CanOpen != true)
        {
            return;
        }
        await ImportModelAsync((storage, token) => ImportModelAsync(owner, storage, token));
    }

    /// <summary>
    /// Finds the selected scene element whose Properties is the very object bound as this panel's
    /// DataContext, using reference equality. If the service, active document or element is
    /// missing, the import is skipped and a completed task is returned.
    /// </summary>
    private Task ImportModelAsync(
        Func<ProjectStorageContext, CancellationToken, Task<NativeModel3DImportedResource?>> import,
        NativeModel3DProceduralDefinition? definition = null)
    {
        MainViewModel? main = App.Services?.GetService<MainViewModel>();
        PresentationDocumentSession? document = main?.Workspace.ActiveDocument;
        NativeModel3DProperties? properties = DataContext as NativeModel3DProperties;
        SceneElement? element = main?.Selection.SelectedElements
            .FirstOrDefault(item => ReferenceEquals(item.Properties, properties));
        return document is null || element is null
            ? Task.CompletedTask
            : ImportModelAsync(document, element, import, definition);
    }
}
