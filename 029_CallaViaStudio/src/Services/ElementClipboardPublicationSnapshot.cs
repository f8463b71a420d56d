/*
 * Immutable record bundling an epoch, a generation, an operation count and two flags.
 */
namespace CallaVia.Studio.Services;

internal sealed record ElementClipboardPublicationSnapshot(
    string Epoch,
    long PublishedGeneration,
    int ActiveOperations,
    bool HasOwnedPayload,
    bool AdmissionClosed);
