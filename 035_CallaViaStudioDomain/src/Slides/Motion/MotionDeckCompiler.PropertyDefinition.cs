/*
 * Declares a private record that describes one animatable property by path, value kind, numeric
 * range, precision flag, axis and relative flag, together with the two private enums it uses.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Validation;

namespace CallaVia.Studio.Domain.Slides.Motion;

public static partial class MotionDeckCompiler
{
    /// <summary>
    /// With only a path given, the defaults make a number property bounded to 0..1, on no axis,
    /// absolute and not single-precision.
    /// </summary>
    private sealed record PropertyDefinition(
        string Path,
        MotionValueKind Kind = MotionValueKind.Number,
        double Minimum = 0,
        double Maximum = 1,
        bool SinglePrecision = false,
        MotionAxis Axis = MotionAxis.None,
        bool Relative = false);

    private enum MotionAxis
    {
        None,
        X,
        Y
    }

    private enum MotionValueKind
    {
        Number,
        Color,
        Boolean
    }
}
