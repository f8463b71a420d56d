/*
 * Lists take disposition failures. FilesystemMoveFailed is an alias of MoveFailed, not a separate
 * value.
 */
using CallaVia.Studio.Domain.Mini.Takes;

namespace CallaVia.Studio.Services.Mini.Takes;

internal enum MiniTakeDispositionFailure
{
    None,
    PublishedTakeMissing,
    ValidationFailed,
    JournalInvalid,
    MoveFailed,
    RollbackFailed,
    RegistryConflict,
    FilesystemMoveFailed = MoveFailed,
}
