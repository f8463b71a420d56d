using CallaVia.Studio.Domain;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// One authored master-timeline trigger point, decoupled from any specific
/// animation entry: a single source element can own several.
///
/// <see cref="Time"/> is the trigger's absolute position on the master timeline;
/// <see cref="LocalTimeOffset"/> is optional and independent of it.
/// </summary>
public sealed record MasterTrigger(
    TimeSpan Time,
    string ElementId,
    MasterTriggerKind Kind,
    TimeSpan? LocalTimeOffset = null);
