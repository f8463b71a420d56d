/*
 * Reports outcomes of WASAPI endpoint enumeration; the enum's default value is NotEnumerated.
 */
using CallaVia.Studio.Shared.Abstractions.Application;

namespace CallaVia.Studio.Audio.Windows;

public enum WasapiEndpointEnumerationStatus
{
    NotEnumerated,
    Available,
    NoActiveEndpoints,
    Degraded,
    Unavailable
}
