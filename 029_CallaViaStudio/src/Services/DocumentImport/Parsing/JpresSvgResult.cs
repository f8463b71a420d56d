/*
 * Declares the abstract result record for a JPRES SVG element and its bounds.
 */
using System.Text.Json;
using SkiaSharp;
using CallaVia.Studio.Domain.Serialization;
namespace CallaVia.Studio.Services.DocumentImport.Parsing;
internal abstract record JpresSvgResult(ElementBounds Bounds);
