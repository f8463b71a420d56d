/*
 * Declares a source that announces each observed physical pointer device and reports whether
 * device capture is possible, with event args passing the device identity and kind to handlers.
 */
using System.Diagnostics.CodeAnalysis;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Services.Input;

public interface IPointerDeviceObservationSource
{
    event EventHandler<PhysicalPointerDeviceObservedEventArgs>? PhysicalPointerDeviceObserved;

    /// <summary>
    /// Raised when <see cref="DeviceCaptureFailure"/> changes.
    /// </summary>
    event EventHandler? DeviceCaptureStateChanged;

    /// <summary>
    /// Why device writes are impossible right now, or null.
    /// </summary>
    string? DeviceCaptureFailure { get; }

    /// <summary>
    /// The default implementation does nothing, so implementers may leave capture activation
    /// unhandled.
    /// </summary>
    void SetDeviceCaptureActive(bool active)
    {
    }
}

public sealed class PhysicalPointerDeviceObservedEventArgs : EventArgs
{
    private bool _reserveContact;

    public PhysicalPointerDeviceObservedEventArgs(
        PhysicalPointerDeviceIdentity identity,
        ScenePointerKind pointerKind)
    {
        Identity = identity;
        PointerKind = pointerKind;
    }

    public PhysicalPointerDeviceIdentity Identity { get; }
    public ScenePointerKind PointerKind { get; }

    /// <summary>
    /// Handlers set ReserveContact to flag the device's contact; it is the args' only mutable
    /// value.
    /// </summary>
    public bool ReserveContact
    {
        get => _reserveContact;
        set => _reserveContact = value;
    }
}
