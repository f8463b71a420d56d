/*
 * Value-equal key naming one pointer contact within one device session.
 */
namespace CallaVia.Studio.Domain.Input;

public readonly record struct PointerContactKey(string DeviceSessionId, long PointerId);
