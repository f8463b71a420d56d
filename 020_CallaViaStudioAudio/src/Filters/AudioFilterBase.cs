using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Shared plumbing for <see cref="IAudioFilter"/> implementations: enable
/// toggle with change notification and a property-changed helper.
/// </summary>
public abstract class AudioFilterBase : IAudioFilter
{
    /// <summary>
    /// Stored as an int so Interlocked can swap it; 1 means enabled, the starting state.
    /// </summary>
    private int _enabled = 1;

    /// <inheritdoc />
    public abstract string Kind { get; }

    /// <inheritdoc />
    public abstract string DisplayName { get; }

    /// <inheritdoc />
    public bool Enabled
    {
        get => Volatile.Read(ref _enabled) != 0;
        set
        {
            var newValue = value ? 1 : 0;
            // Exchange returns the previous value, so the event fires only on a real change.
            // Setting false twice raises once.
            if (Interlocked.Exchange(ref _enabled, newValue) != newValue)
            {
                PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(Enabled)));
            }
        }
    }

    /// <summary>
    /// Core transform applied to the interleaved samples.
    /// </summary>
    /// <param name="samples">Interleaved samples to modify in place.</param>
    /// <param name="sampleRate">Effect sample rate in Hz.</param>
    /// <param name="channels">Number of interleaved channels.</param>
    public abstract void Process(
        Span<float> samples,
        int sampleRate,
        int channels);

    /// <inheritdoc />
    public virtual int LatencyFrames => 0;

    /// <inheritdoc />
    public abstract void Reset();

    /// <inheritdoc />
    public virtual void Dispose()
    {
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Assigns <paramref name="field"/> and raises
    /// <see cref="PropertyChanged"/> when the value changes.
    /// </summary>
    /// <typeparam name="T">Field type.</typeparam>
    /// <param name="field">Backing field.</param>
    /// <param name="value">New value.</param>
    /// <param name="propName">Property name; supplied by the compiler.</param>
    /// <returns>True when the value changed.</returns>
    protected bool SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propName = null)
    {
        // Equal values, by the default comparer, are neither assigned nor announced.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        // Raised after assignment so handlers read the new value.
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propName));
        return true;
    }

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> without assigning a new
    /// value.
    /// </summary>
    /// <param name="propertyName">Property name; supplied by the compiler.</param>
    protected void RaisePropertyChanged(
        [CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName));
    }
}
