/*
 * Pairs each raw pointer event announced by BeginRawEvent with the routed pointer id that
 * BindPressed receives next, and keeps the resulting ScenePointerSource per routed id until the
 * contact ends. Callers are expected to call BeginRawEvent before the matching BindPressed. The
 * returned generation lets EndRawContact tell an older contact on a reused raw id from the current
 * one. State lives in three dictionaries, holding the source per routed id, the binding per raw id
 * and the reverse key per routed id, and the end methods keep them consistent from either side.
 * Routes that find no matching pending event still get a source, but with a synthetic identity and
 * no raw binding.
 */
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Services.Input;

/// <summary>
/// Binds one physical raw contact generation to exactly one Avalonia routed
/// pointer id.
///
/// The pending raw event is discarded as soon as a route has been paired
/// with it, so a later route cannot borrow it.
/// </summary>
internal sealed class PointerSourceBindingRegistry
{
    /// <summary>
    /// Pending raw event data, held from BeginRawEvent until a BindPressed consumes it or it is
    /// discarded.
    /// </summary>
    private readonly record struct RawPointerObservation(
        long RawPointerId,
        long Generation,
        PhysicalPointerDeviceIdentity Identity,
        ScenePointerKind PointerKind,
        bool IsReservedForDeviceAssignment);

    private readonly record struct RawContactBinding(int RoutedPointerId, long Generation);

    /// <summary>
    /// Reverse key stored per routed id so EndRoutedContact can find and verify the forward entry
    /// it created.
    /// </summary>
    private readonly record struct RawContactBindingKey(long RawPointerId, long Generation);

    private readonly Dictionary<int, ScenePointerSource> _sourcesByRoutedPointer = new();
    private readonly Dictionary<long, RawContactBinding> _bindingByRawPointer = new();
    private readonly Dictionary<int, RawContactBindingKey> _rawPointerByRoutedPointer = new();
    private RawPointerObservation? _currentRawEvent;
    /// <summary>
    /// Only grows, even across ResetAll, so the first generation handed out is 1 and a generation
    /// from before a reset cannot match a later binding.
    /// </summary>
    private long _nextGeneration;

    public long BeginRawEvent(
        long rawPointerId,
        PhysicalPointerDeviceIdentity identity,
        ScenePointerKind pointerKind,
        bool isReservedForDeviceAssignment = false)
    {
        if (string.IsNullOrWhiteSpace(identity.SessionId))
            throw new ArgumentException("Physical pointer session id must not be empty.", nameof(identity));

        // A new event on the same raw id supersedes its previous contact, whatever its generation:
        // the old binding, its routed source and any pending event for that id are dropped.
        RemoveRawBinding(rawPointerId, expectedGeneration: null);
        var generation = ++_nextGeneration;
        _currentRawEvent = new RawPointerObservation
        {
            RawPointerId = rawPointerId,
            Generation = generation,
            Identity = identity,
            PointerKind = pointerKind,
            IsReservedForDeviceAssignment = isReservedForDeviceAssignment
        };
        return generation;
    }

    public ScenePointerSource BindPressed(
        int routedPointerId,
        ScenePointerKind pointerKind,
        string? assignedBoardDeviceId,
        string? assignedTouchMonitorDeviceId)
    {
        // Repeated press notifications for a live routed id return the first source unchanged and
        // leave any pending raw event in place.
        if (_sourcesByRoutedPointer.TryGetValue(routedPointerId, out var existing))
            return existing;

        // Consume only the raw event whose identified pointer kind matches this
        // route, so reservation/control scans can never overwrite an active
        // routed touch.
        var matchesCurrentEvent = _currentRawEvent is { } consumedEvent
            && pointerKind != ScenePointerKind.Unknown
            && consumedEvent.PointerKind == pointerKind;
        if (_currentRawEvent.HasValue && !matchesCurrentEvent && pointerKind != ScenePointerKind.Unknown)
        {
            // A raw event that did not match this resolved-kind route must not remain
            // pending. A later route must not borrow it.
            _currentRawEvent = null;
        }

        // Never let an unresolved Avalonia mouse event own a raw-contact
        // slot. Mouse events take a sourceless path and must not
        // invalidate a concurrent registered-device generation.
        var source = pointerKind == ScenePointerKind.Unknown
            ? new RawPointerObservation
            {
                RawPointerId = 0,
                Generation = 0,
                Identity = new PhysicalPointerDeviceIdentity("avalonia:mouse"),
                PointerKind = ScenePointerKind.Unknown,
                IsReservedForDeviceAssignment = false
            }
            : _currentRawEvent ?? new RawPointerObservation
            {
                RawPointerId = routedPointerId,
                Generation = 0,
                Identity = new PhysicalPointerDeviceIdentity($"pointer-unresolved:routed:{routedPointerId}"),
                PointerKind = pointerKind,
                IsReservedForDeviceAssignment = false
            };
        var resolution = SceneInputDeviceRoleResolver.Resolve(
            pointerKind,
            source.Identity.PersistentId,
            assignedBoardDeviceId,
            assignedTouchMonitorDeviceId);
        // Role and status come from the identity's persistent id checked against the two assigned
        // device ids; the reservation flag comes from the raw event and is false for mouse and
        // fallback sources.
        var prepared = new ScenePointerSource(
            new PointerContactKey(source.Identity.SessionId, routedPointerId),
            pointerKind,
            resolution.Role,
            resolution.Status,
            source.Identity.PersistentId,
            source.IsReservedForDeviceAssignment);
        _sourcesByRoutedPointer[routedPointerId] = prepared;
        // Only a consumed raw event creates bindings, so mouse and fallback routes can be ended
        // only through EndRoutedContact or ResetAll. Example: raw 7 begun as generation 3 and
        // bound to routed 12 stores 7 → (12, 3) and 12 → (7, 3).
        if (matchesCurrentEvent)
        {
            _bindingByRawPointer[source.RawPointerId] = new RawContactBinding
            {
                RoutedPointerId = routedPointerId,
                Generation = source.Generation
            };
            _rawPointerByRoutedPointer[routedPointerId] = new RawContactBindingKey
            {
                RawPointerId = source.RawPointerId,
                Generation = source.Generation
            };
            _currentRawEvent = null;
        }
        return prepared;
    }

    public bool TryGet(int routedPointerId, out ScenePointerSource source)
        => _sourcesByRoutedPointer.TryGetValue(routedPointerId, out source);

    public void EndRoutedContact(int routedPointerId)
    {
        if (!_sourcesByRoutedPointer.Remove(routedPointerId))
            return;
        // Routes without a raw binding are finished once their source is removed.
        if (!_rawPointerByRoutedPointer.Remove(routedPointerId, out var rawPointerId))
            return;
        // The forward entry may already belong to a newer pairing of the same raw id with another
        // routed id, so it is removed only when both routed id and generation still match.
        if (_bindingByRawPointer.TryGetValue(rawPointerId.RawPointerId, out var binding)
            && binding.RoutedPointerId == routedPointerId
            && binding.Generation == rawPointerId.Generation)
            _bindingByRawPointer.Remove(rawPointerId.RawPointerId);
    }

    public void EndRawContact(long rawPointerId)
        => RemoveRawBinding(rawPointerId, expectedGeneration: null);

    /// <summary>
    /// With a generation, a newer contact on the same raw id is left alone: while raw 7 is bound at
    /// generation 3, EndRawContact(7, 2) removes nothing.
    /// </summary>
    public void EndRawContact(long rawPointerId, long expectedGeneration)
        => RemoveRawBinding(rawPointerId, expectedGeneration);

    /// <summary>
    /// Matches the pending event by raw id alone, ignoring generation, and leaves existing bindings
    /// and sources untouched.
    /// </summary>
    public void ClearCurrentRawEvent(long rawPointerId)
    {
        if (_currentRawEvent is { RawPointerId: var candidateRawPointerId }
            && candidateRawPointerId == rawPointerId)
        {
            _currentRawEvent = null;
        }
    }

    /// <summary>
    /// The generation counter is deliberately not reset here.
    /// </summary>
    public void ResetAll()
    {
        _currentRawEvent = null;
        _sourcesByRoutedPointer.Clear();
        _bindingByRawPointer.Clear();
        _rawPointerByRoutedPointer.Clear();
    }

    /// <summary>
    /// Ending a raw contact also ends its routed source. With a null expected generation, any
    /// pending event or binding for the raw id is removed regardless of generation.
    /// </summary>
    private void RemoveRawBinding(long rawPointerId, long? expectedGeneration)
    {
        if (_currentRawEvent is { } candidate
            && candidate.RawPointerId == rawPointerId
            && (expectedGeneration == null || candidate.Generation == expectedGeneration.Value))
        {
            _currentRawEvent = null;
        }

        if (!_bindingByRawPointer.TryGetValue(rawPointerId, out var binding))
            return;
        if (expectedGeneration.HasValue && binding.Generation != expectedGeneration.Value)
            return;

        _bindingByRawPointer.Remove(rawPointerId);
        _rawPointerByRoutedPointer.Remove(binding.RoutedPointerId);
        _sourcesByRoutedPointer.Remove(binding.RoutedPointerId);
    }
}
