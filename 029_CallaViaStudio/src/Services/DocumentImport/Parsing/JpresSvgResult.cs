using System.Text.Json;
using SkiaSharp;
using CallaVia.Studio.Domain.Serialization;
using StudioSynchronization=CallaVia.Studio.Domain.Animation.Synchronization;
namespace CallaVia.Studio.Services.DocumentImport.Parsing;
/// <summary>
/// Base for translated SVG output, all of which carries element bounds.
/// </summary>
internal abstract record JpresSvgResult(ElementBounds Bounds);
