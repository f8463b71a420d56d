/*
 * Reads and writes camera control values for a device named by its path, asynchronously and with
 * cancellation.
 */
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraControlsService
{
    bool IsSupported { get; }
    Task<ImmutableArray<CameraControlDescriptor>> ReadControlsAsync(
        string devicePath, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a descriptor array of the same type as ReadControlsAsync, so one call can both write
    /// a value and hand back control state.
    /// </summary>
    Task<ImmutableArray<CameraControlDescriptor>> SetValueAsync(
        string devicePath, uint controlId, int value, CancellationToken cancellationToken);
}
