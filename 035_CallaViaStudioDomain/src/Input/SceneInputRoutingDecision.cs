/*
 * Accept or reject verdict, with None as the reason when accepted.
 */
namespace CallaVia.Studio.Domain.Input;

public readonly record struct SceneInputRoutingDecision(
    bool IsAccepted,
    SceneInputRejectionReason RejectionReason);
