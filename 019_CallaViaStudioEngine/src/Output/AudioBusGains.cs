/*
 * Inline fixed array of 64 float gains; the lone field sets the element type.
 */
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Engine.Output;

[InlineArray(64)]
internal struct AudioBusGains
{
    private float _first;
}
