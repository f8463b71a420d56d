/*
 * Plain float records for a touch point and a rectangular selection.
 */
namespace CallaVia.Studio.Engine.Projection;

internal readonly record struct ProjectionTouchContact(float X, float Y);
internal readonly record struct ProjectionSelectionArea(float X, float Y, float Width, float Height);
