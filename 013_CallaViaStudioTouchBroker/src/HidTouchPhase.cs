namespace CallaVia.Studio.TouchBroker;

/// <summary>
/// Phase of one finger event produced by the frame assembler.
/// </summary>
internal enum HidTouchPhase
{
    Down,
    Move,
    Up,
    Cancelled,
}
