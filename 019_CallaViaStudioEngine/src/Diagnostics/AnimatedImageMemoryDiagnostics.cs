namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>Animated-image memory snapshot: providers, slot bytes, retired
/// slots and their bytes, and active leases. Values can go down as well as
/// up, since retired slots drain after deferred disposal.</summary>
public readonly record struct AnimatedImageMemoryDiagnostics(
    int Providers,
    long SlotBytes,
    int RetiredSlots,
    long RetiredSlotBytes,
    int ActiveLeases)
{
    /// <summary>Sum two snapshots.</summary>
    internal AnimatedImageMemoryDiagnostics Add(in AnimatedImageMemoryDiagnostics other) =>
        new(Providers + other.Providers,
            SlotBytes + other.SlotBytes,
            RetiredSlots + other.RetiredSlots,
            RetiredSlotBytes + other.RetiredSlotBytes,
            ActiveLeases + other.ActiveLeases);
}
