/*
 * Pairs a string-keyed property dictionary with bounds passed to the base record.
 */
using System.Collections.Generic;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal sealed record JpresSvgShapeResult(
    Dictionary<string, object> Properties,
    ElementBounds Bounds) : JpresSvgResult(Bounds);
