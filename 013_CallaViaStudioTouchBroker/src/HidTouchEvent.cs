/*
 * Immutable value describing one touch contact's phase change, position and primary flag.
 */
namespace CallaVia.Studio.TouchBroker;

internal readonly record struct HidTouchEvent(
    HidTouchPhase Phase,
    uint Id,
    int X,
    int Y,
    bool IsPrimary);
