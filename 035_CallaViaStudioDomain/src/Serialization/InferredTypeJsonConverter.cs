using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Конвертер для значений типа object с выводом типа во время чтения.
///
/// .NET 10 STJ не может записывать значения типа `object` без статической
/// информации о фактическом runtime type. Этот конвертер при чтении строит
/// дерево из bool, double, string, Dictionary&lt;string, object?&gt; и
/// List&lt;object?&gt;, а при записи сериализует значение по его runtime type.
/// </summary>
public sealed class InferredTypeJsonConverter : JsonConverter<object?>
{
    /// <summary>
    /// Reading starts at depth 0; each nested object or array adds one level.
    /// </summary>
    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return ReadValue(ref reader, 0);
    }

    /// <summary>Глубина вложенности JSON, выше которой конвертер считает данные
    /// повреждёнными. Без этого порога .vlproj с `[[[[...]]]]` переполняет stack.</summary>
    private const int MaxDepth = 64;

    private static object? ReadValue(ref Utf8JsonReader reader, int depth)
    {
        // Depth is checked before recursing, so input nested past 64 levels fails as a
        // JsonException instead of a stack overflow.
        if (depth > MaxDepth)
            throw new JsonException("InferredTypeJsonConverter: вложенность > " + MaxDepth + " — вероятно повреждённый .vlproj");
        switch (reader.TokenType)
        {
            case JsonTokenType.True: return true;
            case JsonTokenType.False: return false;
            // A null token gives a JsonElement, not C# null, so the null checks in the object and
            // array branches do not drop JSON nulls.
            case JsonTokenType.Null: return JsonNull; // canonical JSON null sentinel (see JsonNull)
            case JsonTokenType.Number:
                // Whole numbers within ±(2^53 − 1) and all fractional numbers come back as double;
                // larger whole numbers keep their exact digits as a JsonElement.
                if (reader.TryGetInt64(out long lv))
                    // 2^53 — максимум, что double сохраняет точно без мантиссы.
                    // Числа вне диапазона сохраняем как JsonElement (clone), иначе
                    // они теряют точность при round-trip.
                    if (lv > 9007199254740991L || lv < -9007199254740991L)
                        return JsonDocument.ParseValue(ref reader).RootElement.Clone();
                return reader.GetDouble();
            case JsonTokenType.String: return reader.GetString();
            case JsonTokenType.StartObject:
                {
                    var dict = new Dictionary<string, object?>();
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                    {
                        // Inside an object the reader is on a PropertyName token here; the next
                        // Read moves it to the value.
                        string key = reader.GetString()!;
                        reader.Read();
                        object? value = ReadValue(ref reader, depth + 1);
                        if (value != null)
                            dict[key] = value;
                    }
                    return dict;
                }
            case JsonTokenType.StartArray:
                {
                    var list = new List<object?>();
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        object? value = ReadValue(ref reader, depth + 1);
                        if (value != null)
                            list.Add(value);
                    }
                    return list;
                }
            default:
                throw new JsonException($"InferredTypeJsonConverter: неожиданный токен {reader.TokenType}");
        }
    }

    /// <summary>
    /// Writing uses the runtime type, so a double goes out as a number and a dictionary as an
    /// object.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
    {
        if (value == null) { writer.WriteNullValue(); return; }
        // Сериализуем по фактическому runtime-типу значения.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }

    /// JsonElement with a JSON-null value, returned for every JSON null token.
    private static readonly JsonElement JsonNull = CreateJsonNull();

    private static JsonElement CreateJsonNull()
    {
        using JsonDocument document = JsonDocument.Parse("null");
        // Cloned so the element stays valid after the document is disposed.
        return document.RootElement.Clone();
    }

    [Conditional("DEBUG_VERBOSE")]
    private static void WriteVerbose(string message) => Debug.WriteLine($"[InferredTypeJsonConverter] {message}");
}
