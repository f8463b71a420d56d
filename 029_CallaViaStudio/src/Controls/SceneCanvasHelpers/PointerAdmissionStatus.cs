/*
 * Outcome of admitting a pointer: accepted, a duplicate contact, or owned by another device.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

public enum PointerAdmissionStatus
{
    Accepted,
    DuplicateContact,
    GestureOwnedByAnotherDevice
}
