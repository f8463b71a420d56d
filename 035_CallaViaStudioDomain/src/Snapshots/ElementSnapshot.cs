using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Filters;

namespace CallaVia.Studio.Domain.Snapshots;

/// <summary>
/// Approximate retained-memory helpers for snapshot history.
/// </summary>
public static class ElementMemoryEstimate
{
    // Fixed per-element snapshot overhead.
    public const long ElementOverheadBytes = 512;
    /// <summary>
    /// Per-entry constant added on top of two bytes per key character in OfPropertyData.
    /// </summary>
    private const long PropertyEntryBytes = 48;   // dictionary entry struct + key ref + boxed value ref

    /// <summary>Approximate retained byte footprint of a single element's snapshot.</summary>
    public static long Of(SceneElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Size of the type-specific payload only, eight bytes per double point and two per UTF-16
        // char; for example, 1,000 stroke points add 8,000 bytes to the 512 overhead.
        long strokePointsBytes = element.Properties switch
        {
            StrokeProperties stroke => stroke.Points.Length * 8L,
            TextProperties text     => (text.Text?.Length ?? 0) * 2L,
            GeometricProperties geo => geo.VectorPath?.EstimatedRetainedBytes ?? 0,
            _                       => 0
        };

        var clipBytes = element.Clips.IsEmpty ? 0L : element.Clips.EstimatedRetainedBytes;

        return ElementOverheadBytes + strokePointsBytes + clipBytes;
    }

    /// <summary>Sum of <see cref="Of(SceneElement)"/> across a collection.</summary>
    public static long Of(IEnumerable<SceneElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        long total = 0;
        foreach (var e in elements) total += Of(e);
        return total;
    }

    /// <summary>Approximate retained byte cost of an exported properties dictionary (string keys + boxed values).</summary>
    internal static long OfPropertyData(IReadOnlyDictionary<string, object> data)
    {
        long bytes = 0;
        foreach (var kvp in data)
        {
            // A key "Color" holding the string "#FF0000" costs 48 + 10 + 14 = 72 bytes.
            bytes += PropertyEntryBytes + kvp.Key.Length * 2L;
            bytes += kvp.Value switch
            {
                string s           => s.Length * 2L,
                Array  arr         => arr.Length * 8L,
                System.Collections.ICollection col => col.Count * PropertyEntryBytes,
                _                  => 0
            };
        }
        return bytes;
    }
}

/// <summary>
/// Captured per-element state. Carries a copy of the type-specific properties
/// so that element-specific data (e.g. stroke points) can be restored without
/// depending on the scene's live <see cref="IElementProperties"/> instance.
/// </summary>
public sealed class ElementSnapshot : IElementSnapshot
{
    // Stroke snapshots rent their point buffer from ArrayPool<double>.Shared
    // so repeated captures of long strokes avoid heap churn; the buffer is
    // returned on Dispose.

    private static readonly IReadOnlyList<FilterConfig> s_noFilters = Array.Empty<FilterConfig>();

    public string ElementId { get; }

    private readonly Rect2D _bounds;
    private readonly float _opacity;
    private readonly float _rotation;
    private readonly Point2D _pivot;
    private readonly ElementClipChain _clips;
    private readonly bool _isVisible;
    private readonly int _zIndex;
    private readonly int _layerHint;
    private readonly bool _isLocked;
    private readonly string? _groupId;
    private readonly string? _groupName;
    private readonly string _name;
    private readonly bool _isIncludedInCapture;
    private readonly bool _showInteractiveControls;
    private readonly float _audioVolume;
    private readonly bool _audioMuted;
    private readonly AudioSourceRouting _audioRouting;
    private readonly float _audioSyncOffsetSeconds;
    private readonly ElementType _type;

    /// <summary>Snapshot of the effect/transition filter stack. <c>Array.Empty</c> shared when none.</summary>
    private readonly IReadOnlyList<FilterConfig> _filters;

    /// <summary>Snapshot of the per-element audio filter chain. <c>Array.Empty</c> shared when none.</summary>
    private readonly IReadOnlyList<FilterConfig> _audioFilters;

    /// <summary>Exported property data; stroke points are held separately
    /// in the rented buffer.</summary>
    private readonly Dictionary<string, object> _propertiesData;

    /// <summary>Rented points buffer for stroke snapshots; null for non-stroke types.</summary>
    private double[]? _rentedPoints;
    /// <summary>
    /// The pool may hand back a larger array, so this length, not the buffer length, bounds every
    /// read of the points.
    /// </summary>
    private int _rentedPointsLength;
    /// <summary>
    /// Zero while live, one once disposed; changed only through Interlocked in Dispose.
    /// </summary>
    private int _disposed;

    private ElementSnapshot(SceneElement element)
    {
        ElementId = element.Id;
        _type = element.Type;
        _bounds = element.Bounds;
        _opacity = element.Opacity;
        _rotation = element.Rotation;
        _pivot = element.Pivot;
        // The clip chain is held by reference and not copied.
        _clips = element.Clips;
        _isVisible = element.IsVisible;
        _zIndex = element.ZIndex;
        _layerHint = element.LayerHint;
        _isLocked = element.IsLocked;
        _groupId = element.GroupId;
        _groupName = element.GroupName;
        _name = element.Name;
        _isIncludedInCapture = element.IsIncludedInCapture;
        _showInteractiveControls = element.ShowInteractiveControls;
        _audioVolume = element.AudioVolume;
        _audioMuted = element.AudioMuted;
        _audioRouting = element.AudioRouting;
        _audioSyncOffsetSeconds = element.AudioSyncOffsetSeconds;

        if (element.Properties is StrokeProperties stroke)
        {
            var src = stroke.Points;
            // A zero-length stroke still rents a buffer, so _rentedPoints is non-null for every
            // stroke snapshot.
            _rentedPoints = ArrayPool<double>.Shared.Rent(src.Length);
            src.CopyTo(_rentedPoints.AsSpan());
            _rentedPointsLength = src.Length;
            // Points are excluded from the exported dictionary because they live in the rented
            // buffer.
            _propertiesData = stroke.ExportPropertiesWithoutPoints();
        }
        else
        {
            _propertiesData = element.Properties.ExportProperties();
        }

        _filters      = CaptureFilters(element.Filters);
        _audioFilters = CaptureFilters(element.AudioFilters);

        // Computed after filters are captured because the estimate counts them.
        EstimatedBytes = EstimateBytes();
    }

    /// <summary>
    /// Capture an immutable ElementSnapshot from a live element.
    /// </summary>
    /// <param name="element">Element to capture.</param>
    /// <returns>Immutable snapshot.</returns>
    public static ElementSnapshot Capture(SceneElement element)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        return new ElementSnapshot(element);
    }

    public Rect2D Bounds => _bounds;
    public long EstimatedBytes { get; }

    /// <summary>
    /// Restore captured state into the live element. Applied via
    /// a Batch scope so subscribers see one notification for the whole restore.
    /// </summary>
    public void Restore(SceneElement target) => Restore(target, restoreMetadata: true);

    /// <summary>Restore the authored element presentation without resetting layer metadata.</summary>
    public void RestoreAuthoringPose(SceneElement target) => Restore(target, restoreMetadata: false);
    
    private void Restore(SceneElement target, bool restoreMetadata)
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(ElementSnapshot));
        if (target is null) throw new ArgumentNullException(nameof(target));

        using var batch = target.SuppressNotifications("Batch");

        // Points are applied only when both the target and the snapshot are strokes; otherwise
        // only the dictionary is imported.
        if (target.Properties is StrokeProperties stroke && _rentedPoints is not null)
        {
            // Points are set before the other properties are imported.
            stroke.SetPointsFromSnapshot(new ReadOnlySpan<double>(_rentedPoints, 0, _rentedPointsLength));
            stroke.ImportProperties(_propertiesData);
        }
        else
        {
            target.Properties.ImportProperties(_propertiesData);
        }

        target.Bounds = _bounds;
        target.Opacity = _opacity;
        target.Rotation = _rotation;
        target.Pivot = _pivot;
        target.Clips = _clips;
        target.IsVisible = _isVisible;
        // When false, only the presentation pose is reset; z-order, locking, grouping, naming,
        // capture flags, audio and both filter stacks keep their live values.
        if (restoreMetadata)
        {
            target.ZIndex = _zIndex;
            target.LayerHint = _layerHint;
            target.IsLocked = _isLocked;
            target.GroupId = _groupId;
            target.GroupName = _groupName;
            target.Name = _name;
            target.IsIncludedInCapture = _isIncludedInCapture;
            target.ShowInteractiveControls = _showInteractiveControls;
            target.AudioVolume = _audioVolume;
            target.AudioMuted = _audioMuted;
            target.AudioRouting = _audioRouting;
            target.AudioSyncOffsetSeconds = _audioSyncOffsetSeconds;
            target.ReplaceFilters(_filters);
            target.ReplaceAudioFilters(_audioFilters);
        }
    }

    /// <summary>Fresh snapshot sharing immutable references but with independent point buffers.</summary>
    public IElementSnapshot Clone()
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(ElementSnapshot));

        return new ElementSnapshot(this);
    }
    
    private ElementSnapshot(ElementSnapshot src)
    {
        ElementId = src.ElementId;
        _type = src._type;
        _bounds = src._bounds;
        _opacity = src._opacity;
        _rotation = src._rotation;
        _pivot = src._pivot;
        _clips = src._clips;
        _isVisible = src._isVisible;
        _zIndex = src._zIndex;
        _layerHint = src._layerHint;
        _isLocked = src._isLocked;
        _groupId = src._groupId;
        _groupName = src._groupName;
        _name = src._name;
        _isIncludedInCapture = src._isIncludedInCapture;
        _showInteractiveControls = src._showInteractiveControls;
        _audioVolume = src._audioVolume;
        _audioMuted = src._audioMuted;
        _audioRouting = src._audioRouting;
        _audioSyncOffsetSeconds = src._audioSyncOffsetSeconds;
        // The properties dictionary is shared with the source, not copied.
        _propertiesData = src._propertiesData;
        // Filters are cloned again so the two snapshots never share mutable filter instances.
        _filters = CaptureFilters(src._filters);
        _audioFilters = CaptureFilters(src._audioFilters);

        if (src._rentedPoints is not null)
        {
            // The clone rents its own buffer so disposing either snapshot leaves the other's
            // points intact.
            _rentedPoints = ArrayPool<double>.Shared.Rent(src._rentedPointsLength);
            src._rentedPoints.AsSpan(0, src._rentedPointsLength).CopyTo(_rentedPoints);
            _rentedPointsLength = src._rentedPointsLength;
        }

        EstimatedBytes = EstimateBytes();
    }

    private long EstimateBytes()
    {
        var propBytes = ElementMemoryEstimate.OfPropertyData(_propertiesData);
        // A snapshot with 500 points, no properties, no clips and two filters costs 512 + 4,000 +
        // 0 + 0 + 1,024 bytes, plus the clip chain's own estimate.
        return ElementMemoryEstimate.ElementOverheadBytes
               + _rentedPointsLength * 8L
               + propBytes
               + _clips.EstimatedRetainedBytes
               + (_filters.Count + _audioFilters.Count) * 512L;
    }
    

    /// <summary>
    /// Returns <c>true</c> if every observable facet of this snapshot equals
    /// the corresponding facet of <paramref name="other"/>. NaN bounds compare
    /// non-equal (consistent with float comparison rules), exposing domain
    /// corruption rather than masking it.
    /// </summary>
    public bool StateEquals(IElementSnapshot other)
    {
        if (other is not ElementSnapshot rhs) return false;
        // A disposed snapshot never compares equal, even to itself.
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref rhs._disposed) != 0) return false;

        if (_type != rhs._type) return false;
        if (_bounds.X != rhs._bounds.X) return false;
        if (_bounds.Y != rhs._bounds.Y) return false;
        if (_bounds.Width != rhs._bounds.Width) return false;
        if (_bounds.Height != rhs._bounds.Height) return false;
        if (_opacity != rhs._opacity) return false;
        if (_rotation != rhs._rotation) return false;
        if (_pivot != rhs._pivot) return false;
        // Clip chains are compared through their canonical JSON text, not by reference.
        if (!string.Equals(_clips.CanonicalJson, rhs._clips.CanonicalJson, StringComparison.Ordinal)) return false;
        if (_isVisible != rhs._isVisible) return false;
        if (_zIndex != rhs._zIndex) return false;
        if (_layerHint != rhs._layerHint) return false;
        if (_isLocked != rhs._isLocked) return false;
        if (!string.Equals(_groupId, rhs._groupId, StringComparison.Ordinal)) return false;
        if (!string.Equals(_groupName, rhs._groupName, StringComparison.Ordinal)) return false;
        if (!string.Equals(_name, rhs._name, StringComparison.Ordinal)) return false;
        if (_isIncludedInCapture != rhs._isIncludedInCapture) return false;
        if (_showInteractiveControls != rhs._showInteractiveControls) return false;
        if (_audioVolume != rhs._audioVolume) return false;
        if (_audioMuted != rhs._audioMuted) return false;
        if (!_audioRouting.ContentEquals(rhs._audioRouting)) return false;
        if (_audioSyncOffsetSeconds != rhs._audioSyncOffsetSeconds) return false;

        // Stroke points
        if (_rentedPointsLength != rhs._rentedPointsLength) return false;
        // Guards the stroke versus non-stroke case when both lengths are zero.
        if ((_rentedPoints is null) != (rhs._rentedPoints is null)) return false;
        if (_rentedPoints is not null
            && !_rentedPoints.AsSpan(0, _rentedPointsLength)
                              .SequenceEqual(rhs._rentedPoints!.AsSpan(0, rhs._rentedPointsLength)))
            return false;

        // Type-specific properties dict, deep structural compare.
        if (_propertiesData.Count != rhs._propertiesData.Count) return false;
        foreach (var kvp in _propertiesData)
        {
            if (!rhs._propertiesData.TryGetValue(kvp.Key, out var v)) return false;
            if (!ValuesEqual(kvp.Value, v)) return false;
        }

        // Filter stacks.
        if (_filters.Count != rhs._filters.Count) return false;
        for (int i = 0; i < _filters.Count; i++)
            if (!_filters[i].ContentEquals(rhs._filters[i])) return false;
        if (!FilterConfig.SequenceContentEquals(_audioFilters, rhs._audioFilters)) return false;

        return true;
    }

    /// <summary>
    /// Structural value equality for exported property data: dictionaries and
    /// sequences are compared element by element.
    /// </summary>
    internal static bool ValuesEqual(object? a, object? b)
    {
        // Covers the case where both values are null.
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;

        // Handle IReadOnlyDictionary<string, object?> for anchor and similar property bags
        if (a is IReadOnlyDictionary<string, object?> da
            && b is IReadOnlyDictionary<string, object?> db)
        {
            if (da.Count != db.Count) return false;
            foreach (var (key, va) in da)
            {
                if (!db.TryGetValue(key, out var vb) || !ValuesEqual(va, vb))
                    return false;
            }
            return true;
        }

        // Handle IEnumerable (lists, arrays, etc.) element-wise
        if (a is System.Collections.IEnumerable ea
            && b is System.Collections.IEnumerable eb
            && a is not string && b is not string)
        {
            var ienA = ea.GetEnumerator();
            var ienB = eb.GetEnumerator();
            try
            {
                while (true)
                {
                    bool moveA = ienA.MoveNext();
                    bool moveB = ienB.MoveNext();
                    if (moveA != moveB) return false;
                    if (!moveA) break; // both sequences exhausted
                    if (!ValuesEqual(ienA.Current, ienB.Current)) return false;
                }
                return true;
            }
            finally
            {
                (ienA as IDisposable)?.Dispose();
                (ienB as IDisposable)?.Dispose();
            }
        }

        // Fallback: StructuralEqualityComparer (structural types), otherwise Equals
        return System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(a, b);
    }

    /// <summary>
    /// Snapshot of a filter stack: each entry is cloned so a later edit on the
    /// live stack cannot retroactively alter this snapshot. Empty stacks share
    /// the immutable empty instance.
    /// </summary>
    private static IReadOnlyList<FilterConfig> CaptureFilters(IReadOnlyList<FilterConfig> src)
    {
        // Empty stacks share one empty array, so no per-snapshot list is allocated.
        if (src.Count == 0) return s_noFilters;
        var dst = new List<FilterConfig>(src.Count);
        foreach (var filter in src)
            dst.Add(filter.Clone());
        return dst;
    }

    /// <summary>Return rented points buffer to the shared pool. Idempotent.</summary>
    public void Dispose()
    {
        // Only the first caller returns the buffer; later calls do nothing, so it is never
        // returned to the pool twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        var buf = _rentedPoints;
        _rentedPoints = null;
        if (buf is not null) ArrayPool<double>.Shared.Return(buf);
    }
}
