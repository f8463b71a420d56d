/*
 * Immutable record that groups a window's identifiers, close phase, cause and flags, compared by
 * value; the Avalonia import supplies WindowCloseReason.
 */
using Avalonia.Controls;

namespace CallaVia.Studio.Controls;

/// <summary>
/// The nullable members can be left unset as null, and WriteFailed may be omitted, in which case it
/// is false.
/// </summary>
internal sealed record ProjectionCloseBreadcrumb(
    long WindowId,
    int OutputSlot,
    int Sequence,
    ProjectionClosePhase Phase,
    ProjectionCloseCause Cause,
    WindowCloseReason? CloseReason,
    bool? IsProgrammatic,
    bool? Cancelled,
    bool GpuReleased,
    bool GpuReleaseRequested,
    bool NativeOpening,
    bool NativeOwner,
    bool WriteFailed = false);
