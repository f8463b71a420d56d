/*
 * Document workspace contracts: the close decision, switching the active document, save path and
 * close prompts, resource ids and document states.
 */
namespace CallaVia.Studio.ViewModels;

public enum CloseDocumentDecision { Cancel, Save, Discard }

public interface IActiveDocumentRouter {
    /// <summary>
    /// Either session may be null. When the switch fails, the exception is returned through error.
    /// </summary>
    bool TrySwitch(PresentationDocumentSession? previous, PresentationDocumentSession? next, out Exception? error);
}

public interface IPresentationWorkspaceInteraction {
    Task<string?> ChooseSavePathAsync(PresentationDocumentSession document, CancellationToken cancellationToken);
    Task<CloseDocumentDecision> ConfirmCloseAsync(PresentationDocumentSession document, CancellationToken cancellationToken);
}

public interface IResourceAware {
    string ResourceId { get; set; }
}

/// <summary>
/// Open is another name for Ready.
/// </summary>
public enum PresentationDocumentState { Ready, Loading, Saving, Error, Closed, Open = Ready }

internal enum RecordingStopOrigin { Studio, TouchMenu }
