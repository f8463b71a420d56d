/*
 * Declares a source of physical pointer contacts and a tracker built on it. The tracker attaches
 * to Avalonia top levels and native window handles and binds an IPointer to a ScenePointerSource.
 * CapturePhysicalPointerContacts returns an IDisposable for the capture.
 */
using Avalonia.Input;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Services.Input;

public enum PhysicalPointerContactPhase
{
    Down,
    Move,
    Up,
    Cancel,
}

public interface IPhysicalPointerContactSource
{
    event EventHandler<PhysicalPointerContactEventArgs> PhysicalPointerContact;
    IDisposable CapturePhysicalPointerContacts(EventHandler<PhysicalPointerContactEventArgs> handler);
}

public interface IPointerSourceTracker : IPhysicalPointerContactSource
{
    void Attach(Avalonia.Controls.TopLevel topLevel);
    void Detach(Avalonia.Controls.TopLevel topLevel);
    void AttachNativeWindow(IntPtr windowHandle);
    void DetachNativeWindow(IntPtr windowHandle);
    ScenePointerSource BindPressed(IPointer pointer);
    bool TryGet(IPointer pointer, out ScenePointerSource source);
    void Complete(IPointer pointer);
    void CancelAll();
}

/// <summary>
/// Stopped is the first member, so it is the default state.
/// </summary>
internal enum TouchBrokerState { Stopped, Starting, Ready, Faulted }
