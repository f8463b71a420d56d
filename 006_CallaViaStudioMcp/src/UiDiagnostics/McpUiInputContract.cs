/*
 * Fixes the pointer-argument and wheel-delta bounds, along with the description of bounded native
 * UI input for click, drag, wheel, key and text requests.
 */
namespace CallaVia.Studio.Mcp.UiDiagnostics;

public static class McpUiInputContract
{
    /// <summary>
    /// Matches the 256-character pointer JSON limit stated in Description, which writes the number
    /// as literal text rather than reading this constant.
    /// </summary>
    public const int MaximumPointerArgumentCharacters = 256;
    /// <summary>
    /// Description writes this bound by hand as [-32,32], and the drag steps range [1,32] uses the
    /// same 32, so change the text along with the constant.
    /// </summary>
    public const int MaximumWheelDelta = 32;
    /// <summary>
    /// Joining string literals with + keeps this a compile-time constant. Interpolating the integer
    /// constants above into it would no longer compile as a const, so the numbers stay as literal
    /// text.
    /// </summary>
    public const string Description =
        "Request bounded native UI input: Click, Drag, Wheel, KeyDown, KeyUp or Text. " +
        "Click accepts the existing null/left/right/middle button argument or strict JSON with button and modifiers, " +
        "for example {\"button\":\"left\",\"modifiers\":\"Ctrl\"}; keyboard modifiers apply to both raw press and release without holding keyboard keys. " +
        "Drag requires strict JSON with numeric fromX,fromY,toX,toY target-local fractions in [0,1] and integer steps in [1,32], distinct endpoints; optional finish is release (default), escape or captureLoss. Drag is one atomic gesture, maximum 38 raw events including cleanup. Cancel finishes require a live related capture owner, send no button-up and retire the dedicated pointer after capture-release acknowledgement. Escape sends native Escape down/up only to that already-focused capture owner without requesting focus; an unhandled cancellation fails. " +
        "Wheel requires numeric x,y target-local fractions in [0,1], deltaX,deltaY in [-32,32] with a nonzero vector in Avalonia wheel units, and optional modifiers string None or a combination Ctrl+Shift+Alt+Meta. Pointer JSON is at most 256 characters, with no duplicate/unknown fields. " +
        "Wheel sends one native raw event and up to 2 cleanup events, without requesting keyboard focus; application callbacks may change focus. Pointer input validates current scene/geometry/hit-test with no duration or sleeps. " +
        "Requires an exact current node/control session and unique operationId. Dispatch is inside Avalonia, without OS input or foreground activation. Accepted dispatch is not asynchronous work completion. Read ui_get_operation after uncertainty; do not replay or retarget stale IDs.";
}
