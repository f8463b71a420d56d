/*
 * Holds the editable state of a 3D model element: source path, camera yaw, pitch and zoom, sample
 * count, texture quality, render settings, material overrides and an optional procedural
 * definition. It round-trips that state through a string-keyed dictionary. Setters validate or
 * clamp their input, skip unchanged values, and report real edits through Notify, which raises
 * PropertyChanged and then Changed. A camera preview object can temporarily stand in for the
 * stored yaw, pitch and zoom. Changing the source or base path, setting a finite camera value, or
 * importing ends the preview, and only CommitCameraPreview copies its values into the stored
 * fields. Imported settings and texture info are bound to the resolved absolute source path: they
 * are accepted only for a matching expected path and are cleared whenever that path changes.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CallaVia.Studio.Domain.Model3D;

namespace CallaVia.Studio.Domain.Elements
{
    /// <summary>
    /// ExportProperties writes the stored camera fields rather than the getters, so the values of a
    /// pending preview never reach the exported dictionary.
    /// </summary>
    public sealed class NativeModel3DProperties : IElementProperties, INotifyPropertyChanged
    {
        /// <summary>
        /// Returned by ResourcePropertyKeys; its single entry matches the sourcePath key that
        /// ExportProperties writes and ImportProperties reads.
        /// </summary>
        private static readonly IReadOnlyList<string> ResourceKeys = Array.AsReadOnly(new[] { "sourcePath" });
        /// <summary>
        /// Shared instances whose subclass type, not their property name, marks a notification as
        /// transient. The preview args carry an empty name, which under INotifyPropertyChanged
        /// means every property may have changed.
        /// </summary>
        private static readonly PropertyChangedEventArgs PreviewChangedArgs = new CameraPreviewChangedEventArgs();
        private static readonly PropertyChangedEventArgs ImportedSettingsChangedArgs = new ImportedSettingsChangedEventArgs();
        private static readonly PropertyChangedEventArgs TextureInfoChangedArgs = new TextureInfoChangedEventArgs();
        public static bool IsCameraPreviewNotification(PropertyChangedEventArgs change) =>
            change is CameraPreviewChangedEventArgs;

        /// <summary>
        /// Matches preview, imported-settings and texture-info notifications. None of that state is
        /// written by ExportProperties, and these notifications are raised on PropertyChanged
        /// alone, without Changed.
        /// </summary>
        public static bool IsTransientNotification(PropertyChangedEventArgs change) =>
            change is CameraPreviewChangedEventArgs || change is ImportedSettingsChangedEventArgs
            || change is TextureInfoChangedEventArgs;

        public NativeModel3DImportedSettings? ImportedSettings { get; private set; }
        public NativeModel3DTextureInfo? TextureInfo { get; private set; }
        public ImmutableArray<NativeModel3DMaterialOverride> MaterialOverrides { get; private set; } = ImmutableArray<NativeModel3DMaterialOverride>.Empty;

        public void SetMaterialOverride(NativeModel3DMaterialOverride material)
        {
            ArgumentNullException.ThrowIfNull(material);
            // Validate runs before the lookup, so an invalid override throws without touching the
            // array.
            material.Validate();
            int index = FindMaterialOverride(material.Index);
            // Uses the override type's equality; an identical override already present causes no
            // notification.
            if (index >= 0 && MaterialOverrides[index] == material) return;
            // A new material index is appended and the array re-sorted by Index, while an existing
            // one is replaced in place. For example, overrides for indices 0 and 3 plus a new 2
            // become 0, 2, 3.
            var duplicate = index < 0
                ? MaterialOverrides.Add(material).Sort((left, right) => left.Index.CompareTo(right.Index))
                : MaterialOverrides.SetItem(index, material);
            MaterialOverrides = duplicate;
            Notify(nameof(MaterialOverrides));
        }

        /// <summary>
        /// An index with no override returns silently, with no notification.
        /// </summary>
        public void ResetMaterialOverride(int materialIndex)
        {
            int index = FindMaterialOverride(materialIndex);
            if (index < 0) return;
            MaterialOverrides = MaterialOverrides.RemoveAt(index);
            Notify(nameof(MaterialOverrides));
        }

        /// <summary>
        /// Scans by the override's Index, not by array position, and returns the first matching
        /// position or -1.
        /// </summary>
        private int FindMaterialOverride(int materialIndex)
        {
            for (int i = 0; i < MaterialOverrides.Length; ++i)
                if (MaterialOverrides[i].Index == materialIndex) return i;
            return -1;
        }
        /// <summary>
        /// Rejects a result with false unless expectedAbsolutePath ordinally equals the current
        /// AbsoluteSourcePath, so data computed for an earlier source cannot be stored. A match
        /// returns true even when nothing changes. Change detection is by reference, and only
        /// PropertyChanged fires.
        /// </summary>
        public bool SetImportedSettings(string expectedAbsolutePath, NativeModel3DImportedSettings? settings)
        {
            if (!string.Equals(AbsoluteSourcePath, expectedAbsolutePath, StringComparison.Ordinal))
                return false;
            if (ReferenceEquals(ImportedSettings, settings)) return true;
            ImportedSettings = settings;
            PropertyChanged?.Invoke(this, ImportedSettingsChangedArgs);
            return true;
        }
        /// <summary>
        /// Same path gate as SetImportedSettings, but change detection uses == on the info value
        /// instead of reference identity.
        /// </summary>
        public bool SetTextureInfo(
            string expectedAbsolutePath,
            NativeModel3DTextureInfo? info)
        {
            if (!string.Equals(AbsoluteSourcePath, expectedAbsolutePath, StringComparison.Ordinal))
                return false;
            if (TextureInfo == info) return true;
            TextureInfo = info;
            PropertyChanged?.Invoke(this, TextureInfoChangedArgs);
            return true;
        }
        /// <summary>
        /// Raised by Notify after PropertyChanged for content edits; path-bound and preview
        /// notifications bypass it.
        /// </summary>
        public event Action? Changed;
        public event PropertyChangedEventHandler? PropertyChanged;
        private string _sourcePath = string.Empty;
        private string _resourceBasePath = string.Empty;
        private float _zoom = 1F;
        private int _samples = 1;
        private NativeModel3DRenderSettings _renderSettings = NativeModel3DRenderSettings.Default;
        public string SourcePath
        {
            get => _sourcePath;
            // Setting only the path also clears any procedural definition, because SetSource
            // receives a null definition.
            set => SetSource(value, definition: null);
        }
        public NativeModel3DProceduralDefinition? ProceduralDefinition => _proceduralDefinition;
        public void SetSource(
            string path,
            NativeModel3DProceduralDefinition? definition)
        {
            var value = path ?? string.Empty;
            // Path and definition are compared together. The early return comes before the preview
            // is touched, so an unchanged source keeps an active preview.
            if (string.Equals(_sourcePath, value, StringComparison.Ordinal)
                && _proceduralDefinition == definition) return;
            // The preview is dropped and the old resolved path captured before any field changes,
            // so the comparison below sees the old and new absolute paths.
            bool clearedPreview = ClearCameraPreview();
            string previousAbsolutePath = AbsoluteSourcePath;
            _sourcePath = value;
            _proceduralDefinition = definition;
            // Only a change in the resolved path clears material overrides and path-bound data;
            // swapping just the procedural definition keeps them. The new path is passed to the
            // setters so their path gate accepts the reset.
            if (!string.Equals(AbsoluteSourcePath, previousAbsolutePath, StringComparison.Ordinal))
            {
                MaterialOverrides = ImmutableArray<NativeModel3DMaterialOverride>.Empty;
                SetImportedSettings(AbsoluteSourcePath, null);
                SetTextureInfo(AbsoluteSourcePath, null);
            }
            // An empty name reports all properties; the preview notification follows so listeners
            // learn the camera getters now read stored values.
            Notify(string.Empty);
            if (clearedPreview) NotifyCameraPreview();
        }

        public string ResourceBasePath
        {
            get => _resourceBasePath;
            set
            {
                // Null is stored as empty. Unlike SetSource, a change here keeps material
                // overrides and clears only imported settings and texture info.
                string normalized = value ?? string.Empty;
                if (string.Equals(_resourceBasePath, normalized, StringComparison.Ordinal)) return;
                bool clearedPreview = ClearCameraPreview();
                string previousAbsolutePath = AbsoluteSourcePath;
                _resourceBasePath = normalized;
                if (!string.Equals(AbsoluteSourcePath, previousAbsolutePath, StringComparison.Ordinal))
                {
                    SetImportedSettings(AbsoluteSourcePath, null);
                    SetTextureInfo(AbsoluteSourcePath, null);
                }
                // AbsoluteSourcePath is raised as a dependent name because it is derived from this
                // base path.
                Notify(nameof(ResourceBasePath), nameof(AbsoluteSourcePath));
                if (clearedPreview) NotifyCameraPreview();
            }
        }
        public string AbsoluteSourcePath {
            get
            {
                // Joins the two paths only when both are non-empty and the source is relative. For
                // example, base "/projects/a" with source "models/car.glb" gives
                // "/projects/a/models/car.glb" with a forward-slash separator, while a rooted
                // source or an empty base returns the source path unchanged.
                if (!string.IsNullOrEmpty(_sourcePath)
                    && !string.IsNullOrEmpty(_resourceBasePath)
                    && !Path.IsPathRooted(_sourcePath))
                    return Path.Combine(_resourceBasePath, _sourcePath);
                return _sourcePath;
            }
        }
        public float YawRadians
        {
            // Reads the preview value while a preview is active, otherwise the stored field.
            // Writing goes to the stored field and ends the preview.
            get => _cameraPreview?.YawRadians ?? _yawRadians;
            set => SetCameraValue(ref _yawRadians, value);
        }
        private float _yawRadians;
        public float PitchRadians
        {
            get => _cameraPreview?.PitchRadians ?? _pitchRadians;
            set => SetCameraValue(ref _pitchRadians, value);
        }
        private float _pitchRadians;
        public float Zoom
        {
            get => _cameraPreview?.Zoom ?? _zoom;
            // Clamped to 0.1–100, the same range ImportProperties applies; for example, 250 is
            // stored as 100.
            set => SetCameraValue(ref _zoom, value, 0.1F, 100F);
        }
        public IReadOnlyList<string> ResourcePropertyKeys => ResourceKeys;
        public int Samples
        {
            get => _samples;
            set
            {
                // Only 1, 2 or 4 are accepted; any other value throws rather than being clamped.
                if (value is not (1 or 2 or 4)) throw new ArgumentOutOfRangeException(nameof(value));
                if (_samples == value) return;
                _samples = value;
                Notify(nameof(Samples));
            }
        }
        private int _textureQuality;
        public int TextureQuality
        {
            get => _textureQuality;
            set
            {
                // Accepts only this discrete set and throws otherwise. ImportProperties enforces
                // the same set through ReadTextureQuality.
                if (value is not (0 or 1 or 512 or 1024 or 2048 or 4096)) throw new ArgumentOutOfRangeException(nameof(value));
                if (_textureQuality == value) return;
                _textureQuality = value;
                Notify(nameof(TextureQuality));
            }
        }
        /// <summary>
        /// Non-null while a preview session is active. The camera getters read through it, and
        /// OwnsCameraPreview compares against it by reference.
        /// </summary>
        private NativeModel3DCameraPreview? _cameraPreview;
        private NativeModel3DProceduralDefinition? _proceduralDefinition;
        public NativeModel3DRenderSettings RenderSettings => _renderSettings;
        public bool Shadows
        {
            get => _renderSettings.Shadows;
            // Each render property edits a local copy of the settings and passes it to
            // SetRenderSettings, which validates it and decides whether anything changed.
            set { var settings = _renderSettings; settings.Shadows = value; SetRenderSettings(settings); } }
        public float EnvironmentIntensity
        {
            get => _renderSettings.EnvironmentIntensity;
            set { var settings = _renderSettings; settings.EnvironmentIntensity = value; SetRenderSettings(settings); } }
        public float DirectLightIntensity
        {
            get => _renderSettings.DirectLightIntensity;
            set { var settings = _renderSettings; settings.DirectLightIntensity = value; SetRenderSettings(settings); } }
        public float EnvironmentRotation
        {
            get => _renderSettings.EnvironmentRotation;
            set { var settings = _renderSettings; settings.EnvironmentRotation = value; SetRenderSettings(settings); } }
        public float ExposureEv
        {
            get => _renderSettings.ExposureEv;
            set { var settings = _renderSettings; settings.ExposureEv = value; SetRenderSettings(settings); } }
        public NativeModel3DToneMapping ToneMapping
        {
            get => _renderSettings.ToneMapping;
            set { var settings = _renderSettings; settings.ToneMapping = value; SetRenderSettings(settings); } }

        public void SetRenderSettings(NativeModel3DRenderSettings settings)
        {
            // Validation runs before the equality check, so invalid settings throw even when equal
            // to the stored ones. Render changes leave any camera preview in place.
            settings.Validate();
            if (_renderSettings == settings) return;
            _renderSettings = settings;
            Notify(string.Empty);
        }

        public Dictionary<string, object> ExportProperties()
        {
            // Tone mapping is written as its int value. The procedural and materials entries are
            // added only when present or non-empty.
            var values = new Dictionary<string, object>
            {
                ["sourcePath"] = _sourcePath, ["yawRadians"] = _yawRadians, ["pitchRadians"] = _pitchRadians,
                ["zoom"] = _zoom, ["samples"] = _samples, ["textureQuality"] = _textureQuality,
                ["environmentIntensity"] = _renderSettings.EnvironmentIntensity,
                ["directLightIntensity"] = _renderSettings.DirectLightIntensity,
                ["environmentRotation"] = _renderSettings.EnvironmentRotation,
                ["exposureEv"] = _renderSettings.ExposureEv,
                ["toneMapping"] = (int)_renderSettings.ToneMapping,
                ["shadows"] = _renderSettings.Shadows
            };
            if (_proceduralDefinition is not null)
                values["procedural"] = _proceduralDefinition.Export();
            if (!MaterialOverrides.IsEmpty)
                values["materials"] = NativeModel3DMaterialOverride.Export(MaterialOverrides);
            return values;
        }

        public void ImportProperties(Dictionary<string, object> properties)
        {
            ArgumentNullException.ThrowIfNull(properties);
            // Every new value is computed into locals before any field is assigned, so a samples
            // or texture quality value that throws leaves the object untouched.
            string path = _sourcePath;
            float yaw = _yawRadians, pitch = _pitchRadians, zoom = _zoom;
            // A dictionary containing sourcePath is treated as a full snapshot: a missing samples,
            // texture quality, render settings, materials or procedural entry falls back to 1, 0,
            // Default, empty or null. Without sourcePath, missing keys keep the current values.
            // Path and camera values keep their current values when absent in either case.
            int samples = properties.ContainsKey("sourcePath") ? 1 : _samples;
            if (properties.TryGetValue("samples", out object? samplesRaw))
                samples = ReadSamples(samplesRaw);
            int textureQuality = properties.ContainsKey("sourcePath") ? 0 : _textureQuality;
            if (properties.TryGetValue("textureQuality", out object? textureQualityRaw))
                textureQuality = ReadTextureQuality(textureQualityRaw);
            var renderSettings = NativeModel3DRenderSettings.Read(
                properties,
                properties.ContainsKey("sourcePath")
                    ? NativeModel3DRenderSettings.Default : _renderSettings);
            var materials = properties.TryGetValue("materials", out object? materialsRaw)
                ? NativeModel3DMaterialOverride.Read(materialsRaw)
                : properties.ContainsKey("sourcePath")
                    ? ImmutableArray<NativeModel3DMaterialOverride>.Empty : MaterialOverrides;
            var procedural = properties.TryGetValue("procedural", out object? proceduralRaw)
                ? NativeModel3DProceduralDefinition.Read(proceduralRaw)
                : properties.ContainsKey("sourcePath") ? null : _proceduralDefinition;
            // A sourcePath that is neither a string nor a JSON string keeps the current path, but
            // its presence still selects the snapshot defaults above.
            if (properties.TryGetValue("sourcePath", out object? raw))
            {
                if (raw is string text)
                    path = text;
                else if (raw is JsonElement { ValueKind: JsonValueKind.String } json)
                    path = json.GetString() ?? string.Empty;
            }
            // Missing, non-numeric or non-finite camera values keep the current value; zoom is
            // clamped like its setter.
            if (TryReadNumber(properties, "yawRadians", out float yawValue)) yaw = yawValue;
            if (TryReadNumber(properties, "pitchRadians", out float pitchValue)) pitch = pitchValue;
            if (TryReadNumber(properties, "zoom", out float zoomValue)) zoom = Math.Clamp(zoomValue, 0.1F, 100F);

            // The preview is dropped before the comparison, so even an import that changes nothing
            // ends it and reports only the preview notification.
            bool clearedPreview = ClearCameraPreview();
            if (string.Equals(_sourcePath, path, StringComparison.Ordinal)
                && _yawRadians == yaw && _pitchRadians == pitch && _zoom == zoom
                && _samples == samples && _textureQuality == textureQuality
                && _proceduralDefinition == procedural
                && MaterialOverrides.SequenceEqual(materials)
                && _renderSettings == renderSettings)
            {
                if (clearedPreview) NotifyCameraPreview();
                return;
            }
            string previousAbsolutePath = AbsoluteSourcePath;
            _sourcePath = path; _yawRadians = yaw; _pitchRadians = pitch; _zoom = zoom; _samples = samples;
            _textureQuality = textureQuality;
            _renderSettings = renderSettings;
            _proceduralDefinition = procedural;
            MaterialOverrides = materials;
            // Path-bound data is cleared only when the resolved path moves; materials come from
            // the import either way.
            if (!string.Equals(AbsoluteSourcePath, previousAbsolutePath, StringComparison.Ordinal))
            {
                SetImportedSettings(AbsoluteSourcePath, null);
                SetTextureInfo(AbsoluteSourcePath, null);
            }
            // One all-properties notification covers every field assigned above.
            Notify(string.Empty);
        }

        private static int ReadTextureQuality(object raw)
        {
            // Accepts a JSON number that fits in Int32, any boxed integer or decimal, or a double
            // or float, but only when the value exactly equals an allowed setting. For example,
            // 1024.0 returns 1024, while 1000 or the string "1024" throws.
            if (raw is JsonElement { ValueKind: JsonValueKind.Number } json
                && json.TryGetInt32(out int quality)
                && quality is 0 or 1 or 512 or 1024 or 2048 or 4096)
                return quality;
            if (raw is byte or sbyte or short or ushort or int or uint or long or ulong or decimal)
            {
                // Converting through decimal lets one comparison cover every integer width,
                // including ulong values beyond long's range.
                decimal value = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                if (value is 0 or 1 or 512 or 1024 or 2048 or 4096) return (int)value;
            }
            else if (raw is double dbl && dbl is 0 or 1 or 512 or 1024 or 2048 or 4096) return (int)dbl;
            else if (raw is float flt && flt is 0 or 1 or 512 or 1024 or 2048 or 4096) return (int)flt;
            throw new ArgumentException("Invalid native model texture quality.", nameof(raw));
        }
        private static int ReadSamples(object raw)
        {
            // Same acceptance rules as ReadTextureQuality, restricted to 1, 2 or 4. For example, a
            // double 2.0 returns 2, and 3 throws.
            if (raw is JsonElement { ValueKind: JsonValueKind.Number } json
                && json.TryGetInt32(out int samples)
                && samples is 1 or 2 or 4)
                return samples;
            if (raw is byte or sbyte or short or ushort or int or uint or long or ulong or decimal)
            {
                decimal value = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                if (value is 1 or 2 or 4) return (int)value;
            }
            else if (raw is double dbl && dbl is 1 or 2 or 4) return (int)dbl;
            else if (raw is float flt && flt is 1 or 2 or 4) return (int)flt;
            throw new ArgumentException("Native Model3D sample count must be 1, 2 or 4.", nameof(raw));
        }
        private static bool TryReadNumber(Dictionary<string, object> properties, string key, out float number)
        {
            // Returns false with 0 for a missing key or a non-numeric value. Other numeric types
            // are converted to float with the invariant culture, and the result is rejected if it
            // is not finite. For example, a double beyond float range becomes infinity.
            number = 0F;
            if (!properties.TryGetValue(key, out object? raw)) return false;
            if (raw is JsonElement json && json.ValueKind == JsonValueKind.Number)
                return json.TryGetSingle(out number) && float.IsFinite(number);
            if (raw is (byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal) == false)
                return false;
            number = Convert.ToSingle(raw, CultureInfo.InvariantCulture);
            return float.IsFinite(number);
        }
        private void SetCameraValue(
            ref float storage,
            float value,
            float min = float.MinValue,
            float max = float.MaxValue,
            [CallerMemberName] string propertyName = "")
        {
            // Non-finite input is ignored entirely, leaving any preview active.
            if (!float.IsFinite(value))
                return;
            float normalized = Math.Clamp(value, min, max);
            // The preview ends before the comparison. If a preview was dropped, the change
            // notification names all properties, because every camera getter now reads different
            // fields. For example, Zoom = 0.05 stores 0.1.
            bool clearedPreview = ClearCameraPreview();
            if (storage == normalized)
            {
                // An unchanged value still reports that the preview ended.
                if (clearedPreview) NotifyCameraPreview();
                return;
            }
            storage = normalized;
            Notify(clearedPreview ? string.Empty : propertyName);
        }

        public NativeModel3DCameraPreview BeginCameraPreview()
        {
            // Seeds the preview from the stored fields, not from an earlier preview, so replacing
            // a session discards its uncommitted values. Only a replacement notifies, since a
            // first preview starts with the values the getters already return.
            bool replacing = _cameraPreview is not null;
            var preview = new NativeModel3DCameraPreview(this, _yawRadians, _pitchRadians, _zoom);
            _cameraPreview = preview;
            if (replacing) NotifyCameraPreview();
            return preview;
        }
        /// <summary>
        /// Reference identity decides ownership, so a replaced or cleared preview can no longer
        /// commit or cancel.
        /// </summary>
        internal bool OwnsCameraPreview(NativeModel3DCameraPreview preview) => ReferenceEquals(_cameraPreview, preview);
        internal void NotifyCameraPreview() => PropertyChanged?.Invoke(this, PreviewChangedArgs);
        internal bool CommitCameraPreview(NativeModel3DCameraPreview preview)
        {
            // A stale preview returns false. The preview is detached first, and matching values
            // return true with no notification.
            if (!OwnsCameraPreview(preview)) return false;
            _cameraPreview = null;
            if (_yawRadians == preview.YawRadians && _pitchRadians == preview.PitchRadians && _zoom == preview.Zoom) return true;
            _yawRadians = preview.YawRadians;
            _pitchRadians = preview.PitchRadians;
            _zoom = preview.Zoom;
            Notify(string.Empty);
            return true;
        }
        internal void CancelCameraPreview(NativeModel3DCameraPreview preview)
        {
            // A stale preview is ignored. Otherwise listeners learn that the camera getters fall
            // back to the stored values.
            if (!OwnsCameraPreview(preview)) return;
            ClearCameraPreview();
            NotifyCameraPreview();
        }
        /// <summary>
        /// Reports whether a preview was active, so callers can raise the preview notification
        /// after their own changes.
        /// </summary>
        private bool ClearCameraPreview()
        {
            bool cleared = _cameraPreview is not null;
            _cameraPreview = null;
            return cleared;
        }

        private void Notify(string propertyName, string? dependentName = null)
        {
            var dispatch = default(ContentNotificationDispatch);
            // A failing PropertyChanged handler is caught and handed to the dispatch, so control
            // still reaches the Changed dispatch and the final ThrowIfFailed call. If the first
            // handler throws, the dependent-name notification is skipped.
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                if (dependentName is not null)
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(dependentName));
            }
            catch (Exception ex) { dispatch.Record(ex); }
            dispatch.Invoke(Changed);
            dispatch.ThrowIfFailed();
        }

        /// <summary>
        /// An empty name plus a distinct type lets IsCameraPreviewNotification recognize preview
        /// changes.
        /// </summary>
        private sealed class CameraPreviewChangedEventArgs : PropertyChangedEventArgs
        {
            public CameraPreviewChangedEventArgs() : base(string.Empty) { }
        }

        /// <summary>
        /// Carries the real property name, so ordinary listeners still refresh it while
        /// IsTransientNotification matches it by type.
        /// </summary>
        private sealed class ImportedSettingsChangedEventArgs : PropertyChangedEventArgs
        {
            public ImportedSettingsChangedEventArgs() : base(nameof(ImportedSettings)) { }
        }

        private sealed class TextureInfoChangedEventArgs : PropertyChangedEventArgs
        {
            public TextureInfoChangedEventArgs() : base(nameof(TextureInfo)) { }
        }
    }
}
