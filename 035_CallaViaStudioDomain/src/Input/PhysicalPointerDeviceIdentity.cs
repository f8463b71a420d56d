namespace CallaVia.Studio.Domain.Input;

/// <summary>Stable composite identity for simultaneously addressable physical pointer devices.</summary>
public readonly record struct PhysicalPointerDeviceIdentity(string SessionId, string PersistentId);
