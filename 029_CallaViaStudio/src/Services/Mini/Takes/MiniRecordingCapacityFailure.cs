/*
 * Lists recording capacity failures. None is first, so an unset value reads as None.
 */
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Services.Mini.Runtime;
using CallaVia.Studio.Services.Mini.Scenarios;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services.Mini.Takes;

internal enum MiniRecordingCapacityFailure
{
    None,
    UnboundedArtifact,
    ArithmeticOverflow,
    VolumeUnavailable,
    InsufficientSpace,
}
