/*
 * Connects one model to the scene's video binding interfaces. The constructor pushes the current
 * property values into the model and subscribes to PropertyChanged, so later edits go to the
 * matching Update method. Each binding takes an AddRef from the owner. Dispose clears the owner
 * under the publication lock, unsubscribes, raises ProvidersChanged and disposes its own
 * reference.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Windows.Model3D;

internal sealed class NativeModel3DSource
    : ISceneVideoBindingSource, IProvidersSource
{
    private readonly NativeModel3DProperties _properties;
    private readonly NativeModel3DModel _model;
    private DisposableRef? _owner;
    private readonly Lock _publication = new();

    internal NativeModel3DSource(NativeModel3DModel model, NativeModel3DProperties properties)
    {
        _model = model;
        _properties = properties;
        _owner = new(model, "");
        _properties.PropertyChanged += OnPropertiesChanged;
        UpdateCamera();
        _model.UpdateMaterialOverrides(properties.MaterialOverrides);
        _model.UpdateRenderSettings(properties.RenderSettings);
        _model.UpdateTextureQuality(properties.TextureQuality);
    }

    public MediaCapabilities Capabilities => MediaCapabilities.Video;
    public CallaVia.Studio.Audio.IAudioProvider? AudioProvider => null;
    public IFrameSource? VideoProvider
    {
        // Returns null once Dispose has cleared the owner.
        get { lock (_publication) return _owner is null ? null : _model.Provider; }
    }
    public event Action? ProvidersChanged;
    internal string? Failure => _model.Failure?.Message;
    internal Task Retirement => _model.Retirement;
    internal Task Import => _model.Import;
    /// <summary>
    /// Import.Result is read only after a successful completion, so these properties never block or
    /// throw while the import is pending or has failed.
    /// </summary>
    internal NativeModel3DImportedSettings? ImportedSettings =>
        _model.Import.IsCompletedSuccessfully ? _model.Import.Result.Settings : null;
    internal IReadOnlyList<string> Diagnostics =>
        _model.Import.IsCompletedSuccessfully ? _model.Import.Result.Diagnostics : [];
    internal event Action<Exception>? FailureChanged
    {
        add => _model.FailureChanged += value;
        remove => _model.FailureChanged -= value;
    }
    internal event Action<NativeModel3DTextureInfo?, string?>? TextureInfoChanged
    {
        add => _model.TextureInfoChanged += value;
        remove => _model.TextureInfoChanged -= value;
    }

    public SceneVideoBinding? AcquireSceneVideoBinding()
    {
        // Uses the same lock as Dispose, so no binding is handed out after the owner has been
        // cleared.
        lock (_publication)
            return _owner is null ? null :
                new(_model.Provider, _owner.AddRef());
    }

    public void Dispose()
    {
        DisposableRef? owner;
        lock (_publication) { owner = _owner; _owner = null; }
        if (owner is null) return;
        _properties.PropertyChanged -= OnPropertiesChanged;
        // Exceptions from handlers and from the owner are collected. The owner is disposed even if
        // a handler throws, and all the errors are thrown together at the end.
        List<Exception>? errors = null;
        try
        {
            foreach (Action handler in ProvidersChanged?.GetInvocationList() ?? [])
                try { handler(); }
                catch (Exception error) { (errors ??= []).Add(error); }
        }
        finally
        {
            try { owner.Dispose(); } catch (Exception error) { (errors ??= []).Add(error); }
        }
        if (errors is not null) throw new AggregateException(errors);
    }

    private void OnPropertiesChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A null or empty property name means every property changed, so all four branches run.
        if (args.PropertyName is nameof(NativeModel3DProperties.YawRadians)
            or nameof(NativeModel3DProperties.PitchRadians)
            or nameof(NativeModel3DProperties.Zoom)
            or nameof(NativeModel3DProperties.Samples) or "" or null)
            UpdateCamera();
        if (args.PropertyName is nameof(NativeModel3DProperties.MaterialOverrides) or "" or null)
            _model.UpdateMaterialOverrides(_properties.MaterialOverrides);
        if (args.PropertyName is nameof(NativeModel3DProperties.RenderSettings) or "" or null)
            _model.UpdateRenderSettings(_properties.RenderSettings);
        if (args.PropertyName is nameof(NativeModel3DProperties.TextureQuality) or "" or null)
            _model.UpdateTextureQuality(_properties.TextureQuality);
    }

    private void UpdateCamera() =>
        _model.UpdateCamera(_properties.YawRadians, _properties.PitchRadians,
            _properties.Zoom, _properties.Samples);
}
