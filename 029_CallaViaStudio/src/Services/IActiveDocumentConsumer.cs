using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>
/// Receives explicit document-session handoff events from
/// <see cref="IActiveDocumentHost"/>.
///
/// Services MUST implement this interface rather than subscribing to
/// <see cref="IActiveDocumentHost.DocumentChanged"/>. This forces receivers to
/// handle both attach and detach edges and makes consumer coverage verifiable
/// in the session-boundary contract test.
/// </summary>
public interface IActiveDocumentConsumer
{
    /// <summary>
    /// Every attach for a session is matched by a detach for the same session.
    /// </summary>
    void AttachDocument(PresentationDocumentSession document);

    void DetachDocument(PresentationDocumentSession document);
}
