using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>A finite 2D path clip with an affine transform into element-local geometry space.</summary>
public sealed record ElementClip
{
    public ElementClip(VectorPathData path, ClipTransform transform)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Validation runs before anything is stored, so no clip ever holds a singular or oversized
        // transform.
        transform.Validate();
        Path = path;
        Transform = transform;
    }

    /// <summary>The path geometry to clip against.</summary>
    public VectorPathData Path { get; }

    /// <summary>The affine transform applied to <see cref="Path" /> to bring it into element-local geometry space.</summary>
    public ClipTransform Transform { get; }
}

/// <summary>An ordered, immutable chain of at most eight element clips with a canonical JSON representation.</summary>
public sealed class ElementClipChain
{
    public const int MaximumClips = 8;
    public const int MaximumJsonLength = 128 * 1024;

    public static ElementClipChain Empty { get; } = new([]);

    /// <summary>The ordered clip items in this chain.</summary>
    public ImmutableArray<ElementClip> Clips { get; }

    /// <summary>Canonical JSON representation of the clip chain, ready for persistence.</summary>
    public string CanonicalJson { get; }

    /// <summary>Estimated heap memory occupied by this chain's clip data and canonical JSON.</summary>
    public long EstimatedRetainedBytes => CanonicalJson.Length * sizeof(char) + Clips.Sum(clip => clip.Path.EstimatedRetainedBytes + 64);

    /// <summary><see langword="true" /> when the chain contains no clip items (no clipping applied).</summary>
    public bool IsEmpty => Clips.IsEmpty;

    /// <summary>Creates a clip chain from a sequence of clips, limited to at most eight clips.</summary>
    public ElementClipChain(IEnumerable<ElementClip> clips)
    {
        ArgumentNullException.ThrowIfNull(clips);
        // Taking one extra item finds an oversized chain without listing an unbounded sequence.
        Clips = [.. clips.Take(MaximumClips + 1)];
        if (Clips.Length > MaximumClips || Clips.Any(item => item is null))
        {
            throw new ArgumentException("A clip chain permits at most eight non-null clips.", nameof(clips));
        }

        // The JSON is built once here, so each chain holds its persisted form and the length check
        // runs before the chain is returned.
        CanonicalJson = Serialize();
        if (CanonicalJson.Length > MaximumJsonLength)
        {
            throw new ArgumentException("Clip geometry exceeds 128 KiB.", nameof(clips));
        }
    }

    /// <summary>
    /// Reads the canonical JSON array of {"path":…,"transform"?:[m11,m12,m21,m22,dx,dy]} items; an
    /// absent transform is the identity. Invalid input throws <see cref="ArgumentException" />.
    /// </summary>
    public static ElementClipChain Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (json.Length > MaximumJsonLength) throw new ArgumentException("Clip geometry exceeds 128 KiB.", nameof(json));
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() > MaximumClips)
                throw new ArgumentException("A clip chain is an array of at most eight clips.", nameof(json));
            List<ElementClip> clips = [];
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object || item.EnumerateObject().Any(p => p.Name is not ("path" or "transform")))
                    throw new ArgumentException("A clip holds only a path and an optional transform.", nameof(json));
                VectorPathData path = VectorPathData.Parse(item.GetProperty("path").GetRawText());
                ClipTransform transform = ClipTransform.Identity;
                if (item.TryGetProperty("transform", out JsonElement values))
                {
                    if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 6)
                        throw new ArgumentException("A clip transform has six numbers.", nameof(json));
                    transform = new(values[0].GetDouble(), values[1].GetDouble(), values[2].GetDouble(),
                        values[3].GetDouble(), values[4].GetDouble(), values[5].GetDouble());
                }
                clips.Add(new ElementClip(path, transform));
            }
            return clips.Count == 0 ? Empty : new ElementClipChain(clips);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            throw new ArgumentException("Clip chain contains invalid JSON fields or values.", nameof(json), exception);
        }
    }

    /// <summary>
    /// Tests whether <paramref name="authoredPoint" /> falls inside all clips in this chain, mapping into
    /// the normalized element-bounds coordinate space first. Returns <see langword="false" /> if the
    /// element bounds have zero or negative area.
    /// </summary>
    public bool Contains(Point2D authoredPoint, Rect2D elementBounds)
    {
        if (IsEmpty)
        {
            return true;
        }

        // The negated comparisons also reject NaN width or height, which would pass a plain "<= 0"
        // check.
        if (!(elementBounds.Width > 0) || !(elementBounds.Height > 0))
        {
            return false;
        }

        // The point is first made relative to the element bounds, with 0..1 spanning the element,
        // then mapped back into each clip's own space.
        Point2D normalized = new(
            (authoredPoint.X - elementBounds.X) / elementBounds.Width,
            (authoredPoint.Y - elementBounds.Y) / elementBounds.Height);
        foreach (ElementClip clip in Clips)
        {
            // Every clip must contain the point, so the chain acts as an intersection; the first
            // miss ends the test.
            if (!clip.Path.HitTest(clip.Transform.Unmap(normalized), new Rect2D(0, 0, 1, 1), 0, true))
            {
                return false;
            }
        }

        return true;
    }

    private string Serialize()
    {
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartArray();
            foreach (ElementClip clip in Clips)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("path");
                // The path's own canonical JSON is copied raw, so it must already be valid JSON or
                // the output breaks.
                writer.WriteRawValue(clip.Path.CanonicalJson);
                writer.WriteStartArray("transform");
                ClipTransform transform = clip.Transform;
                writer.WriteNumberValue(transform.M11);
                writer.WriteNumberValue(transform.M12);
                writer.WriteNumberValue(transform.M21);
                writer.WriteNumberValue(transform.M22);
                writer.WriteNumberValue(transform.M31);
                writer.WriteNumberValue(transform.M32);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        // The writer is disposed inside the inner block, which flushes it before the stream is
        // read.
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
