using System.Diagnostics;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// A lock-free gauge value a filter's audio thread publishes and the UI thread reads:
/// level held above <see cref="RestDb"/>, decaying with a VU-style fall and
/// returning to rest a fixed grace period after the last block stops arriving.
/// </summary>
public sealed class FilterMeterValue
{
    /// <summary>Meter floor in dB, also the rest level.</summary>
    public const float FloorDb = -60f;

    /// <summary>VU-style fall rate: dB shed per second after the peak holds.</summary>
    public const float FallDbPerSecond = 23.529411f;

    /// <summary>
    /// Seconds of no audio flow after which the meter reads its rest level rather than
    /// holding the last peak — covers gaps between blocks and a filter being bypassed.
    /// </summary>
    public const double IdleGraceSeconds = 0.1;

    private float _heldDb;
    /// <summary>
    /// Read treats 0 as never published and shows the rest level straight away, with no grace
    /// period.
    /// </summary>
    private long _timestamp; // 0 = never published

    public FilterMeterValue(float restDb)
    {
        RestDb = restDb;
        _heldDb = restDb;
    }

    public float RestDb { get; }

    /// <summary>The last held value, ignoring idleness; for change detection.</summary>
    public float HeldDb => Volatile.Read(ref _heldDb);

    /// <summary>Stopwatch tick of the last <see cref="Publish"/>, or 0 if never; 
    /// the presenter marks it rendered to know whether fresh analysis arrived.</summary>
    public long Timestamp => Volatile.Read(ref _timestamp);

    /// <summary>The current value for rendering: held, decayed, or at rest if audio has stopped flowing.</summary>
    public float Read()
    {
        long timestamp = Timestamp;
        double idleSeconds = timestamp == 0
            ? double.PositiveInfinity
            : Stopwatch.GetElapsedTime(timestamp).TotalSeconds;
        return FallWhileIdle(HeldDb, RestDb, idleSeconds);
    }

    /// <summary>
    /// Publish a (block_db, block_duration_seconds) pair. The kept value is the max
    /// of (fallen previous value, the new block instant), so the meter decays at
    /// <see cref="FallDbPerSecond"/>, uninterrupted by processing chunk size.
    /// </summary>
    public void Publish(float blockDb, float blockSeconds)
    {
        // The fall is charged by block duration, not wall time, so the rate holds whatever the
        // chunk size.
        float fallen = Volatile.Read(ref _heldDb) - FallDbPerSecond * blockSeconds;
        float kept = MathF.Max(fallen, RestDb);
        // Neither the block value nor the kept value drops below RestDb, so the held value never
        // goes under rest.
        Volatile.Write(ref _heldDb, MathF.Max(MathF.Max(blockDb, RestDb), kept));
        Volatile.Write(ref _timestamp, Stopwatch.GetTimestamp());
    }

    public void Reset()
    {
        Volatile.Write(ref _heldDb, RestDb);
        Volatile.Write(ref _timestamp, 0L);
    }

    /// <summary>
    /// The displayed value given idleness: the held value inside the grace period, then the
    /// VU fall joining the rest level at the grace boundary (never below it). Pure, so
    /// tests can drive idleness without waiting.
    /// </summary>
    public static float FallWhileIdle(float heldDb, float restDb, double idleSeconds)
    {
        // The negated comparison sends NaN down this branch too, so an invalid idle time shows the
        // held value.
        if (!(idleSeconds > IdleGraceSeconds))
            return heldDb;
        if (double.IsPositiveInfinity(idleSeconds))
            return restDb;
        // Example: held -10 dB and 1.1 s idle, so 1.0 s past the grace, gives -10 - 23.53 = -33.5
        // dB.
        return MathF.Max(restDb, heldDb - (float)(FallDbPerSecond * (idleSeconds - IdleGraceSeconds)));
    }

    /// <summary>Linear amplitude to dBFS, floored at <see cref="FloorDb"/>.</summary>
    public static float ToDb(float linear)
    {
        // Zero, negative and NaN inputs all map to the floor, so Log10 never sees a value that is
        // not positive.
        if (!(linear > 1e-10f))
            return FloorDb;
        // Example: 0.5 linear gives about -6.02 dB, and 1e-4 gives -80, which is floored to -60.
        return MathF.Max(20f * MathF.Log10(linear), FloorDb);
    }
}
