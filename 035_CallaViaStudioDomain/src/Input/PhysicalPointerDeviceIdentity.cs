namespace CallaVia.Studio.Domain.Input;

/// <summary>Stable composite identity for simultaneously addressable physical pointer devices.</summary>
public readonly record struct PhysicalPointerDeviceIdentity(string SessionId, string PersistentId)
{
    /// <summary>A synthetic source known by one id, used as both its session and its persistent id.</summary>
    public PhysicalPointerDeviceIdentity(string id)
        : this(id, id)
    {
    }
}
