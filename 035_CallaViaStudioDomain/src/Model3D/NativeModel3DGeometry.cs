/*
 * Builds triangle meshes in memory and turns each one into a single-mesh binary glTF (GLB) byte
 * array. Primitives come from BuildCube or from BuildGrid, which samples a parametric function
 * over a (rows+1) by (columns+1) vertex grid; cylinders and cones then get flat caps. Surfaces
 * compile a formula and sample it over an x/y grid. They map each height to a position and a point
 * on a two-color gradient, and they skip cells that touch non-finite values. Every path ends in
 * WriteGlb, which takes a Mesh whose arrays are parallel per vertex and writes a JSON chunk
 * followed by one binary chunk.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text.Json;

namespace CallaVia.Studio.Domain.Model3D;

/// <summary>
/// Creates deterministic, closed meshes and GLB assets without native DCC
/// geometry libraries, worker processes, or third-party geometry packages.
/// </summary>
public static class NativeModel3DGeometry
{
    /// <summary>
    /// Creates a closed primitive mesh with normals and uniform vertex color.
    /// </summary>
    public static byte[] CreatePrimitiveGlb(
        NativeModel3DPrimitiveShape shape,
        ColorRgba color,
        double metalness = 0.1,
        double roughness = 0.6,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // NaN and infinities fail the IsFinite test before the range pattern is checked, and a bad
        // value in either factor throws the same exception.
        if (!double.IsFinite(metalness) || metalness is < 0 or > 1 ||
            !double.IsFinite(roughness) || roughness is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(metalness), "Material factors must be finite values between 0 and 1.");
        }

        // Each builder returns a mesh centered on the origin, within ±0.9 on every axis, with
        // triangles wound to face outward; unknown enum values throw.
        var mesh = shape switch
        {
            NativeModel3DPrimitiveShape.Cube => BuildCube(color),
            NativeModel3DPrimitiveShape.Sphere => BuildSphere(color, cancellationToken),
            NativeModel3DPrimitiveShape.Cylinder => BuildCylinder(color, cone: false, cancellationToken),
            NativeModel3DPrimitiveShape.Cone => BuildCylinder(color, cone: true, cancellationToken),
            NativeModel3DPrimitiveShape.Torus => BuildTorus(color, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(shape)),
        };

        cancellationToken.ThrowIfCancellationRequested();
        // Any alpha below 255 switches the material to blended alpha, while an opaque color keeps
        // OPAQUE mode.
        return WriteGlb(mesh, transparent: color.A is not 255, metalness, roughness);
    }

    /// <summary>
    /// Samples an implicit surface into an indexed, colored triangle mesh.
    /// </summary>
    public static byte[] CreateSurfaceGlb(
        NativeModel3DSurfaceSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        ValidateRange(settings.XMin, settings.XMax, "x");
        ValidateRange(settings.YMin, settings.YMax, "y");
        // Segments only supply the default for rows and columns: 8 segments give 9 sample points
        // per axis and 128 give 129, matching the explicit-count limits below.
        if (settings.Segments is < 8 or > 128)
        {
            throw new ArgumentOutOfRangeException(nameof(settings), "Surface segments must be between 8 and 128.");
        }

        var formula = NativeModel3DSurfaceFormula.Compile(settings.Expression);
        // With no override, Segments 32 yields a 33 by 33 grid of 1089 vertices and at most
        // 32·32·6 = 6144 indices.
        var rows = settings.Rows ?? settings.Segments + 1;
        var columns = settings.Columns ?? settings.Segments + 1;
        if (rows is < 2 or > 129 || columns is < 2 or > 129)
        {
            throw new ArgumentOutOfRangeException(nameof(settings), "Surface rows and columns must be between 2 and 129.");
        }

        // Heights are stored row-major (index = row·columns + column), the layout the vertex and
        // cell passes reuse; the extremes track finite samples only, so NaN or infinite results
        // don't affect height and color scaling.
        var values = new double[rows * columns];
        var minimumHeight = double.PositiveInfinity;
        var maximumHeight = double.NegativeInfinity;
        for (var row = 0; row < rows; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // row / (rows - 1) runs from 0 to 1 inclusive, so the first and last rows sample
            // exactly XMin and XMax; columns do the same for y.
            var x = Interpolate(settings.XMin, settings.XMax, row / (double)(rows - 1));
            for (var column = 0; column < columns; column++)
            {
                var y = Interpolate(settings.YMin, settings.YMax, column / (double)(columns - 1));
                var value = formula.Evaluate(x, y);
                values[(row * columns) + column] = value;
                if (double.IsFinite(value))
                {
                    minimumHeight = Math.Min(minimumHeight, value);
                    maximumHeight = Math.Max(maximumHeight, value);
                }
            }
        }

        // Both extremes stay infinite only when no sample was finite, so this one check covers the
        // all-invalid case.
        if (!double.IsFinite(minimumHeight))
        {
            throw new FormatException("The surface has no finite points in this range.");
        }

        var positions = new Vector3[values.Length];
        var colors = new Vector4[values.Length];
        var colorFrom = LinearColor(settings.ColorFrom);
        var colorTo = LinearColor(settings.ColorTo);
        for (var row = 0; row < rows; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var column = 0; column < columns; column++)
            {
                var index = (row * columns) + column;
                var value = values[index];
                // Non-finite samples still get a vertex so the index layout stays intact; they
                // take the mid gradient color and zero height, and the cell loop leaves them out
                // of every triangle.
                var normalized = double.IsFinite(value) ? Normalize(value, minimumHeight, maximumHeight) : 0.5f;
                // With PreserveCoordinates the vertex keeps the real x, the raw height as Y and y
                // negated as Z. Otherwise x and y map to [-1, 1] and height to [-0.6, 0.6]; on a
                // 9-row grid, row 2 gives X = 2·2/8 − 1 = −0.5.
                positions[index] = settings.PreserveCoordinates
                    ? new Vector3(
                        (float)Interpolate(settings.XMin, settings.XMax, row / (double)(rows - 1)),
                        double.IsFinite(value) ? (float)value : 0f,
                        -(float)Interpolate(settings.YMin, settings.YMax, column / (double)(columns - 1)))
                    : new Vector3(
                        (2f * row / (rows - 1)) - 1f,
                        (normalized - 0.5f) * 1.2f,
                        (2f * column / (columns - 1)) - 1f);
                // Narrowing to float can turn large finite doubles into infinities, which would
                // corrupt the normals and the POSITION bounds, so such surfaces throw.
                if (!float.IsFinite(positions[index].X) || !float.IsFinite(positions[index].Y) || !float.IsFinite(positions[index].Z))
                {
                    throw new FormatException("Surface metric coordinates exceed finite float geometry.");
                }

                // The endpoints are already linear, so the gradient blends in linear light, and
                // alpha is interpolated along with RGB.
                colors[index] = Vector4.Lerp(colorFrom, colorTo, normalized);
            }
        }

        var indices = new List<uint>((rows - 1) * (columns - 1) * 6);
        for (var row = 0; row < rows - 1; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var column = 0; column < columns - 1; column++)
            {
                // a and d are neighbours in one row, and b and c are the same columns in the next
                // row; with 9 columns the first cell is a=0, d=1, b=9, c=10.
                var a = (row * columns) + column;
                var b = a + columns;
                var c = b + 1;
                var d = a + 1;
                // A cell is emitted only when all four corners are finite, so undefined regions
                // become holes rather than spikes to zero.
                if (!double.IsFinite(values[a]) || !double.IsFinite(values[b]) ||
                    !double.IsFinite(values[c]) || !double.IsFinite(values[d]))
                {
                    continue;
                }

                // Both orders face +Y on a flat surface. In grid mode b−a is +X and d−a is +Z. In
                // metric mode d−a is −Z because y is negated, so the corner order flips to keep
                // the same facing.
                var f = settings.PreserveCoordinates
                    ? new[] { a, b, d, b, c, d }
                    : new[] { a, d, b, b, d, c };
                indices.AddRange(f.Select(index => (uint)index));
            }
        }

        if (indices.Count == 0)
        {
            throw new FormatException("The surface has no finite cells in this range.");
        }

        // Metric coordinates can be very large, so their normals are computed in double precision;
        // the normalized layout stays within ±1.
        var mesh = new Mesh(
            positions,
            settings.PreserveCoordinates ? CalculateMetricNormals(positions, indices) : CalculateNormals(positions, indices),
            colors,
            [.. indices]);
        cancellationToken.ThrowIfCancellationRequested();
        // The surface blends if either gradient endpoint is translucent, and it uses a fixed
        // low-metal, rough material.
        return WriteGlb(
            mesh,
            settings.ColorFrom.A is not 255 || settings.ColorTo.A is not 255,
            metalness: 0.05,
            roughness: 0.75);
    }

    private static void ValidateRange(double minimum, double maximum, string axis)
    {
        // Rejecting reversed or empty ranges guarantees that sample coordinates strictly increase
        // along rows and columns.
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || maximum <= minimum)
        {
            throw new ArgumentException($"The {axis} range must be finite and increasing.");
        }
    }

    /// <summary>
    /// Weighting each endpoint returns exactly minimum at fraction 0 and maximum at 1, and it never
    /// forms maximum − minimum, which overflows for ranges like −1e308 to 1e308.
    /// </summary>
    private static double Interpolate(double minimum, double maximum, double fraction) =>
        (minimum * (1.0 - fraction)) + (maximum * fraction);

    private static float Normalize(double value, double minimum, double maximum)
    {
        // A constant surface has no span, so every vertex gets the middle color and flat height.
        if (minimum == maximum)
        {
            return 0.5f;
        }

        var span = maximum - minimum;
        // When max − min overflows to infinity, every term is first divided by the larger
        // magnitude: min −1e308 and max 1e308 give (value/1e308 + 1) / 2. In the finite case, min
        // 2 and max 6 map value 3 to 0.25.
        var normalized = double.IsFinite(span)
            ? (value - minimum) / span
            : ((value / Math.Max(Math.Abs(minimum), Math.Abs(maximum))) -
               (minimum / Math.Max(Math.Abs(minimum), Math.Abs(maximum)))) /
              ((maximum / Math.Max(Math.Abs(minimum), Math.Abs(maximum))) -
               (minimum / Math.Max(Math.Abs(minimum), Math.Abs(maximum))));
        return (float)Math.Clamp(normalized, 0.0, 1.0);
    }

    /// <summary>
    /// RGB goes through the sRGB decoding curve, while alpha is only scaled to [0, 1].
    /// </summary>
    private static Vector4 LinearColor(ColorRgba color) => new(
        ToLinear(color.R),
        ToLinear(color.G),
        ToLinear(color.B),
        color.A / 255f);

    /// <summary>
    /// This is the sRGB-to-linear transfer: values up to 0.04045 use the linear segment and the
    /// rest use the 2.4 power curve, so byte 128 (0.502) becomes about 0.216.
    /// </summary>
    private static float ToLinear(byte component)
    {
        var value = component / 255f;
        return value <= 0.04045f
            ? value / 12.92f
            : MathF.Pow((value + 0.055f) / 1.055f, 2.4f);
    }

    /// <summary>
    /// These are area-weighted vertex normals: each unnormalized face cross product has a length
    /// proportional to its triangle's area, so larger neighbouring triangles weigh more.
    /// </summary>
    private static Vector3[] CalculateNormals(Vector3[] positions, List<uint> indices)
    {
        var normals = new Vector3[positions.Length];
        for (var offset = 0; offset < indices.Count; offset += 3)
        {
            var a = indices[offset];
            var b = indices[offset + 1];
            var c = indices[offset + 2];
            var normal = Vector3.Cross(positions[(int)b] - positions[(int)a], positions[(int)c] - positions[(int)a]);
            normals[a] += normal;
            normals[b] += normal;
            normals[c] += normal;
        }

        for (var index = 0; index < normals.Length; index++)
        {
            // Vertices used by no triangle, such as those left by skipped non-finite cells, sum to
            // zero and get +Y instead of a NaN from normalizing.
            normals[index] = normals[index].LengthSquared() > 0
                ? Vector3.Normalize(normals[index])
                : Vector3.UnitY;
        }

        return normals;
    }

    /// <summary>
    /// This uses the same area-weighted scheme as CalculateNormals, but differences, cross products
    /// and sums are done in double, so coordinates near float's range don't overflow before the
    /// final division by the length.
    /// </summary>
    private static Vector3[] CalculateMetricNormals(Vector3[] positions, List<uint> indices)
    {
        var sums = new double[positions.Length * 3];
        for (var offset = 0; offset < indices.Count; offset += 3)
        {
            var a = indices[offset];
            var b = indices[offset + 1];
            var c = indices[offset + 2];
            var ax = (double)positions[(int)b].X - positions[(int)a].X;
            var ay = (double)positions[(int)b].Y - positions[(int)a].Y;
            var az = (double)positions[(int)b].Z - positions[(int)a].Z;
            var bx = (double)positions[(int)c].X - positions[(int)a].X;
            var by = (double)positions[(int)c].Y - positions[(int)a].Y;
            var bz = (double)positions[(int)c].Z - positions[(int)a].Z;
            var nx = (ay * bz) - (az * by);
            var ny = (az * bx) - (ax * bz);
            var nz = (ax * by) - (ay * bx);
            void Add(uint vertex)
            {
                // The checked context turns an overflowing vertex·3 into an OverflowException
                // instead of a wrapped offset.
                var offset = checked((int)vertex * 3);
                sums[offset] += nx;
                sums[offset + 1] += ny;
                sums[offset + 2] += nz;
            }

            Add(a);
            Add(b);
            Add(c);
        }

        var normals = new Vector3[positions.Length];
        for (var vertex = 0; vertex < normals.Length; vertex++)
        {
            var offset = vertex * 3;
            var x = sums[offset];
            var y = sums[offset + 1];
            var z = sums[offset + 2];
            var length = Math.Sqrt((x * x) + (y * y) + (z * z));
            normals[vertex] = length > 0
                ? new Vector3((float)(x / length), (float)(y / length), (float)(z / length))
                : Vector3.UnitY;
        }

        return normals;
    }

    /// <summary>
    /// Positions[0] seeds the bounds, so the mesh must have at least one vertex. The buffer sizes
    /// assume that Normals and Colors match Positions in length, and the indices are read three at
    /// a time as triangles.
    /// </summary>
    private static byte[] WriteGlb(
        Mesh mesh,
        bool transparent,
        double metalness = .05,
        double roughness = .75)
    {
        var vertexCount = mesh.Positions.Length;
        // These are the byte sizes of the four buffer views: positions and normals take 12 bytes
        // per vertex, colors 16 and indices 4 each. The cube's 24 vertices and 36 indices give 288
        // + 288 + 384 + 144 = 1104; every size is a multiple of 4, so the binary chunk needs no
        // padding.
        var bufferViewLengths = new[] { vertexCount * 12, vertexCount * 12, vertexCount * 16, mesh.Indices.Length * 4 };
        var binaryLength = bufferViewLengths.Sum();
        // The POSITION accessor carries component-wise min and max bounds, which are gathered
        // here.
        var minimum = mesh.Positions[0];
        var maximum = mesh.Positions[0];
        foreach (var position in mesh.Positions)
        {
            minimum = Vector3.Min(minimum, position);
            maximum = Vector3.Max(maximum, position);
        }

        using var jsonStream = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes its output before the
        // stream length is read below.
        using (var writer = new Utf8JsonWriter(jsonStream))
        {
            writer.WriteStartObject();
            writer.WriteStartObject("asset");
            writer.WriteString("version", "2.0");
            writer.WriteString("generator", "CallaVia Studio native geometry");
            writer.WriteEndObject();
            writer.WriteNumber("scene", 0);
            writer.WriteStartArray("scenes");
            writer.WriteStartObject();
            writer.WriteStartArray("nodes");
            writer.WriteNumberValue(0);
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteStartArray("nodes");
            writer.WriteStartObject();
            writer.WriteNumber("mesh", 0);
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteStartArray("meshes");
            writer.WriteStartObject();
            writer.WriteStartArray("primitives");
            writer.WriteStartObject();
            writer.WriteStartObject("attributes");
            // These numbers are accessor indices, and accessor i reads buffer view i, so this
            // order must match bufferViewLengths.
            writer.WriteNumber("POSITION", 0);
            writer.WriteNumber("NORMAL", 1);
            writer.WriteNumber("COLOR_0", 2);
            writer.WriteEndObject();
            writer.WriteNumber("indices", 3);
            writer.WriteNumber("material", 0);
            writer.WriteNumber("mode", 4);
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteStartArray("materials");
            writer.WriteStartObject();
            // Back faces are drawn too, so a surface stays visible when seen from underneath.
            writer.WriteBoolean("doubleSided", true);
            writer.WriteString("alphaMode", transparent ? "BLEND" : "OPAQUE");
            writer.WriteStartObject("pbrMetallicRoughness");
            writer.WriteNumber("metallicFactor", metalness);
            writer.WriteNumber("roughnessFactor", roughness);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteStartArray("buffers");
            writer.WriteStartObject();
            writer.WriteNumber("byteLength", binaryLength);
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteStartArray("bufferViews");
            // The views are packed back to back in the one buffer; for the cube their offsets are
            // 0, 288, 576 and 960.
            var offset = 0;
            for (var index = 0; index < bufferViewLengths.Length; index++)
            {
                writer.WriteStartObject();
                writer.WriteNumber("buffer", 0);
                writer.WriteNumber("byteOffset", offset);
                writer.WriteNumber("byteLength", bufferViewLengths[index]);
                // The last view holds element indices and the others hold vertex attributes, using
                // the glTF target codes for index and vertex buffers.
                writer.WriteNumber("target", index == 3 ? 34963 : 34962);
                writer.WriteEndObject();
                offset += bufferViewLengths[index];
            }

            writer.WriteEndArray();
            writer.WriteStartArray("accessors");
            for (var index = 0; index < bufferViewLengths.Length; index++)
            {
                writer.WriteStartObject();
                writer.WriteNumber("bufferView", index);
                // Index data is unsigned 32-bit and the rest is 32-bit float, matching the uint
                // and float writes below.
                writer.WriteNumber("componentType", index == 3 ? 5125 : 5126);
                writer.WriteNumber("count", index == 3 ? mesh.Indices.Length : vertexCount);
                writer.WriteString("type", index == 2 ? "VEC4" : index == 3 ? "SCALAR" : "VEC3");
                if (index == 0)
                {
                    WriteVector(writer, "min", minimum);
                    WriteVector(writer, "max", maximum);
                }

                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // GLB chunks must be 4-byte aligned, so 1021 bytes of JSON become (1021 + 3) & ~3 = 1024.
        var jsonLength = checked((int)jsonStream.Length + 3) & ~3;
        // The layout is a 12-byte file header, an 8-byte JSON chunk header, the padded JSON, an
        // 8-byte binary chunk header and the binary data.
        var output = new byte[12 + 8 + jsonLength + 8 + binaryLength];
        var span = output.AsSpan();
        // The file header holds the magic, container version 2 and the full length; the JSON
        // chunk's length and type tag follow.
        BinaryPrimitives.WriteUInt32LittleEndian(span, 0x46546C67);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], 2);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], output.Length);
        BinaryPrimitives.WriteInt32LittleEndian(span[12..], jsonLength);
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], 0x4E4F534A);
        // The padding bytes must be spaces so the chunk still parses as JSON; the fill runs first
        // and the copy then overwrites the leading part.
        span.Slice(20, jsonLength).Fill((byte)0x20);
        // GetBuffer can be longer than the written content, so only Length bytes are copied.
        jsonStream.GetBuffer().AsSpan(0, (int)jsonStream.Length).CopyTo(span.Slice(20, (int)jsonStream.Length));
        // The binary chunk header holds the data length and type tag, and the data starts at 28 +
        // jsonLength in buffer-view order.
        BinaryPrimitives.WriteInt32LittleEndian(span[(20 + jsonLength)..], binaryLength);
        BinaryPrimitives.WriteUInt32LittleEndian(span[(24 + jsonLength)..], 0x004E4942);

        var binaryOffset = 28 + jsonLength;
        WriteVectors(span[binaryOffset..], mesh.Positions);
        binaryOffset += bufferViewLengths[0];
        WriteVectors(span[binaryOffset..], mesh.Normals);
        binaryOffset += bufferViewLengths[1];
        foreach (var color in mesh.Colors)
        {
            BinaryPrimitives.WriteSingleLittleEndian(span[binaryOffset..], color.X);
            BinaryPrimitives.WriteSingleLittleEndian(span[(binaryOffset + 4)..], color.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span[(binaryOffset + 8)..], color.Z);
            BinaryPrimitives.WriteSingleLittleEndian(span[(binaryOffset + 12)..], color.W);
            binaryOffset += 16;
        }

        foreach (var index in mesh.Indices)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(span[binaryOffset..], index);
            binaryOffset += 4;
        }

        return output;
    }

    private static void WriteVector(Utf8JsonWriter writer, string name, Vector3 value)
    {
        writer.WriteStartArray(name);
        writer.WriteNumberValue(value.X);
        writer.WriteNumberValue(value.Y);
        writer.WriteNumberValue(value.Z);
        writer.WriteEndArray();
    }

    /// <summary>
    /// Each vector goes out as three little-endian floats at 12-byte strides, so output must have
    /// room for values.Length·12 bytes.
    /// </summary>
    private static void WriteVectors(Span<byte> output, Vector3[] values)
    {
        var offset = 0;
        foreach (var value in values)
        {
            BinaryPrimitives.WriteSingleLittleEndian(output[offset..], value.X);
            BinaryPrimitives.WriteSingleLittleEndian(output[(offset + 4)..], value.Y);
            BinaryPrimitives.WriteSingleLittleEndian(output[(offset + 8)..], value.Z);
            offset += 12;
        }
    }

    /// <summary>
    /// Each of the six faces gets its own four vertices (24 vertices, 36 indices), so every face
    /// keeps a flat normal; the cube spans −0.6 to 0.6 on each axis.
    /// </summary>
    private static Mesh BuildCube(ColorRgba color)
    {
        var positions = new List<Vector3>(24);
        var normals = new List<Vector3>(24);
        var indices = new List<uint>(36);
        Vector3[] directions =
        [
            Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ,
        ];
        foreach (var direction in directions)
        {
            var center = direction * 0.6f;
            // Y-facing faces use Z as axis, since crossing a direction with itself gives zero. For
            // +X, axis is Y and other is Z, and the first triangle's edges 1.2Y and 1.2Y + 1.2Z
            // cross to +X, facing outward.
            var axis = direction.Y is not 0 ? Vector3.UnitZ : Vector3.UnitY;
            var other = Vector3.Cross(direction, axis);
            var start = (uint)positions.Count;
            positions.Add(center - (0.6f * axis) - (0.6f * other));
            positions.Add(center + (0.6f * axis) - (0.6f * other));
            positions.Add(center + (0.6f * axis) + (0.6f * other));
            positions.Add(center - (0.6f * axis) + (0.6f * other));
            for (var vertex = 0; vertex < 4; vertex++)
            {
                normals.Add(direction);
            }

            indices.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
        }

        return UniformMesh([.. positions], [.. normals], [.. indices], color);
    }

    /// <summary>
    /// This is a radius-0.75 sphere on a 32 by 48 grid (1617 vertices), with u running from the +Y
    /// pole down. sinPhi is forced to 0 at the poles so their vertices coincide and AppendTriangle
    /// drops the collapsed triangles. At v = 1 angle 0 is reused, so the seam column matches column
    /// 0 exactly. Because rows run downward, reverse keeps the faces outward.
    /// </summary>
    private static Mesh BuildSphere(ColorRgba color, CancellationToken cancellationToken) =>
        BuildGrid(32, 48, (u, v) =>
        {
            var phi = Math.PI * u;
            var sinPhi = u == 0.0 || u == 1.0 ? 0.0 : Math.Sin(phi);
            var theta = v == 1.0 ? 0.0 : 2.0 * Math.PI * v;
            var point = new Vector3(
                (float)(sinPhi * Math.Cos(theta)),
                (float)Math.Cos(phi),
                (float)(sinPhi * Math.Sin(theta)));
            return (point * 0.75f, point);
        }, reverse: true, color, cancellationToken);

    /// <summary>
    /// This is a torus around Y with ring radius 0.65 and tube radius 0.25: u turns around the tube
    /// and v around Y. Both angles reset to 0 at 1 so the seams match exactly. The normal is
    /// already unit length, since cos²·(cos² + sin²) + sin² = 1.
    /// </summary>
    private static Mesh BuildTorus(ColorRgba color, CancellationToken cancellationToken) =>
        BuildGrid(24, 64, (u, v) =>
        {
            var major = u == 1.0 ? 0.0 : 2.0 * Math.PI * u;
            var minor = v == 1.0 ? 0.0 : 2.0 * Math.PI * v;
            var cosMajor = Math.Cos(major);
            var sinMajor = Math.Sin(major);
            var cosMinor = Math.Cos(minor);
            var sinMinor = Math.Sin(minor);
            var normal = new Vector3((float)(cosMajor * cosMinor), (float)sinMajor, (float)(cosMajor * sinMinor));
            return (new Vector3(
                (float)((0.65 + (0.25 * cosMajor)) * cosMinor),
                (float)(0.25 * sinMajor),
                (float)((0.65 + (0.25 * cosMajor)) * sinMinor)), normal);
        }, reverse: false, color, cancellationToken);

    /// <summary>
    /// The cylinder has radius 0.6 and height 1.4, the cone radius 0.7 and height 1.5. The side is
    /// a one-row grid whose two rows are the bottom and top rings. For a cone the top ring shrinks
    /// to the apex, its (b, c, d) triangles collapse and are dropped, and only the bottom cap is
    /// added.
    /// </summary>
    private static Mesh BuildCylinder(ColorRgba color, bool cone, CancellationToken cancellationToken)
    {
        var radius = cone ? 0.7f : 0.6f;
        var height = cone ? 1.5f : 1.4f;
        var side = BuildGrid(1, 48, (u, v) =>
        {
            var angle = v == 1.0 ? 0.0 : 2.0 * Math.PI * v;
            var cos = (float)Math.Cos(angle);
            var sin = (float)Math.Sin(angle);
            var currentRadius = cone ? radius * (1f - (float)u) : radius;
            // The cone's normal tilts by radius/height and is perpendicular to the slope direction
            // (−r·cos, h, −r·sin), since their dot product is −r + r = 0.
            var normal = Vector3.Normalize(new Vector3(cos, cone ? radius / height : 0f, sin));
            return (new Vector3(cos * currentRadius, ((float)u - .5f) * height, sin * currentRadius), normal);
        }, reverse: false, color, cancellationToken);

        // Only the side's geometry is reused here; UniformMesh below rebuilds the colors so they
        // also cover the cap vertices.
        var positions = side.Positions.ToList();
        var normals = side.Normals.ToList();
        var indices = side.Indices.ToList();
        AddCap(positions, normals, indices, radius, -height / 2f, false);
        if (!cone)
        {
            AddCap(positions, normals, indices, radius, height / 2f, true);
        }

        return UniformMesh([.. positions], [.. normals], [.. indices], color);
    }

    /// <summary>
    /// Adds a center vertex plus 49 rim vertices (step 48 repeats angle 0) with a flat ±Y normal,
    /// giving 48 fan triangles; the cap keeps its own rim vertices, so the edge stays sharp.
    /// </summary>
    private static void AddCap(List<Vector3> positions, List<Vector3> normals, List<uint> indices, float radius, float y, bool top)
    {
        var center = (uint)positions.Count;
        var normal = top ? Vector3.UnitY : -Vector3.UnitY;
        positions.Add(new Vector3(0, y, 0));
        normals.Add(normal);
        for (var step = 0; step <= 48; step++)
        {
            var angle = step == 48 ? 0.0 : 2.0 * Math.PI * step / 48.0;
            positions.Add(new Vector3(radius * (float)Math.Cos(angle), y, radius * (float)Math.Sin(angle)));
            normals.Add(normal);
            if (step is 0)
            {
                continue;
            }

            // The rim vertex for step s sits at center + 1 + s, so step 1 builds (center, rim 0,
            // rim 1). The bottom order faces −Y and the swapped top order faces +Y.
            var current = center + (uint)step;
            indices.AddRange(top
                ? [center, current + 1, current]
                : [center, current, current + 1]);
        }
    }

    /// <summary>
    /// Evaluates at u = row/rows and v = column/columns, both from 0 to 1 inclusive, so the last
    /// row and column repeat the seam; the callback supplies both position and normal.
    /// </summary>
    private static Mesh BuildGrid(
        int rows,
        int columns,
        Func<double, double, (Vector3 Position, Vector3 Normal)> evaluate,
        bool reverse,
        ColorRgba color,
        CancellationToken cancellationToken)
    {
        var positions = new Vector3[(rows + 1) * (columns + 1)];
        var normals = new Vector3[positions.Length];
        for (var row = 0; row <= rows; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var column = 0; column <= columns; column++)
            {
                var index = (row * (columns + 1)) + column;
                (positions[index], normals[index]) = evaluate(row / (double)rows, column / (double)columns);
            }
        }

        var indices = new List<uint>(rows * columns * 6);
        for (var row = 0; row < rows; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var column = 0; column < columns; column++)
            {
                // Without reverse a quad becomes (a, b, d) and (b, c, d); with reverse it becomes
                // (a, d, b) and (b, d, c), which flips the facing.
                var a = (uint)((row * (columns + 1)) + column);
                var b = a + (uint)columns + 1;
                var c = b + 1;
                var d = a + 1;
                AppendTriangle(positions, indices, a, reverse ? d : b, reverse ? b : d);
                AppendTriangle(positions, indices, b, reverse ? d : c, reverse ? c : d);
            }
        }

        return UniformMesh(positions, normals, [.. indices], color);
    }

    /// <summary>
    /// Triangles whose edge cross product is exactly zero are skipped, as happens where corners
    /// coincide at sphere poles and the cone apex.
    /// </summary>
    private static void AppendTriangle(Vector3[] positions, List<uint> indices, uint a, uint b, uint c)
    {
        if (Vector3.Cross(positions[(int)b] - positions[(int)a], positions[(int)c] - positions[(int)a]).LengthSquared() == 0)
        {
            return;
        }

        indices.Add(a);
        indices.Add(b);
        indices.Add(c);
    }

    private static Mesh UniformMesh(Vector3[] positions, Vector3[] normals, uint[] indices, ColorRgba color)
    {
        var colors = new Vector4[positions.Length];
        Array.Fill(colors, LinearColor(color));
        return new Mesh(positions, normals, colors, indices);
    }

    /// <summary>
    /// The per-vertex arrays are parallel and indexed by vertex, and Indices holds vertex numbers
    /// three per triangle.
    /// </summary>
    private sealed record Mesh(Vector3[] Positions, Vector3[] Normals, Vector4[] Colors, uint[] Indices);
}
