/*
 * Loads a voice style JSON file into two flat float tensors with their shapes. Load checks that
 * the file exists, parses it, and reads style_ttl and then style_dp through ReadTensor. ReadTensor
 * flattens the nested data arrays with Flatten and rejects any tensor whose value count differs
 * from the product of its dims.
 */
using System.Text.Json;

namespace CallaVia.Studio.Engine.Tts;

/// <summary>
/// A voice style file: style_ttl and style_dp tensors, each stored as nested "data" arrays with
/// their "dims".
/// </summary>
internal sealed class SupertonicVoiceStyle
{
    private SupertonicVoiceStyle(float[] ttlData, int[] ttlDims, float[] dpData, int[] dpDims)
    {
        TtlData = ttlData; TtlDims = ttlDims; DpData = dpData; DpDims = dpDims;
    }

    public float[] TtlData { get; }
    public int[] TtlDims { get; }
    public float[] DpData { get; }
    public int[] DpDims { get; }

    public static SupertonicVoiceStyle Load(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException($"Голос не найден: {path}", path);
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var (ttl, ttlDims) = ReadTensor(doc.RootElement.GetProperty("style_ttl"));
        var (dp, dpDims) = ReadTensor(doc.RootElement.GetProperty("style_dp"));
        return new SupertonicVoiceStyle(ttl, ttlDims, dp, dpDims);
    }

    /// <summary>
    /// The shape product is computed as a long so large dims cannot overflow int. For dims [1, 50,
    /// 256] the data must hold 12,800 values, and an empty dims array requires exactly one value.
    /// </summary>
    private static (float[] Data, int[] Dims) ReadTensor(JsonElement tensor)
    {
        var dims = tensor.GetProperty("dims").EnumerateArray().Select(d => d.GetInt32()).ToArray();
        var data = new List<float>();
        Flatten(tensor.GetProperty("data"), data);
        long expected = dims.Aggregate(1L, (a, d) => a * d);
        if (data.Count != expected)
            throw new InvalidDataException($"Voice style tensor holds {data.Count} values, dims [{string.Join(",", dims)}] need {expected}.");
        return (data.ToArray(), dims);
    }

    /// <summary>
    /// Recurses depth-first, so values come out in the order they appear in the nesting; any
    /// non-array element is read as one float.
    /// </summary>
    private static void Flatten(JsonElement element, List<float> into)
    {
        if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) Flatten(item, into);
        else
            into.Add(element.GetSingle());
    }
}
