namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// A standalone AI stage for one camera: it takes captured frames and serves the masks it
/// produced; disposing it releases its models.
/// </summary>
public interface IAiCameraProcessor : ICameraMaskProcessor, IAiMaskSource, IDisposable;
