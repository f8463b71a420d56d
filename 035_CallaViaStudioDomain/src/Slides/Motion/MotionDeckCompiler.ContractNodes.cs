/*
 * Checks parsed JSON against a tree of contract nodes and exports each node as an equivalent JSON
 * Schema fragment. Object, array, choice and map contracts check their own shape through a Reader,
 * then pass child Readers to nested contracts. The Reader pairs each element with a dotted path,
 * so every thrown finding names where it failed. Validation stops at the first violation, and
 * cancellation is checked at each node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace CallaVia.Studio.Domain.Slides.Motion;

public static partial class MotionDeckCompiler
{
    private sealed partial record ObjectContract : ContractNode
    {
        private readonly bool _requireProperty = RequireProperty;

        /// <summary>
        /// Setting this in an object initializer replaces the stored flag. When it is true,
        /// Validate rejects an empty object and Export adds minProperties 1.
        /// </summary>
        public bool RequireProperty
        {
            get => _requireProperty;
            init => _requireProperty = value;
        }

        public override void Validate(Reader value, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Object rejects non-objects, duplicate names and names missing from Fields before any
            // per-field check runs, so an unknown field is reported ahead of a missing one.
            value.Object([.. Fields.Select(field => field.Name)]);
            // This runs after Object, so {} still passes the shape check and fails only here.
            if (RequireProperty && !value.Value.EnumerateObject().Any())
                throw Invalid("FIELD_REQUIRED", value.Path, "At least one property is required", "nonempty object", "empty object");
            foreach (var field in Fields)
            {
                // A missing required field throws FIELD_REQUIRED. A missing optional field gives
                // null and is skipped. The cast gives both arms the type Reader?.
                var optional = field.Required ? (Reader?)value.Required(field.Name) : value.Optional(field.Name);
                if (optional is { } child) field.Schema.Validate(child, cancellationToken);
            }
        }

        public override JsonObject Export()
        {
            var properties = new JsonObject();
            var required = new JsonArray();
            foreach (var field in Fields)
            {
                // JsonObject.Add throws if two fields share a name, so field names must be unique.
                properties.Add(field.Name, field.Schema.Export());
                if (field.Required) required.Add(field.Name);
            }
            // additionalProperties false mirrors the UNKNOWN_FIELD check in Reader.Object.
            var result = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = required,
                ["additionalProperties"] = false,
            };
            if (RequireProperty) result["minProperties"] = 1;
            return result;
        }
    }

    private sealed record ArrayContract(ContractNode Item, int Minimum, int Maximum) : ContractNode
    {
        public override void Validate(Reader value, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Array checks the kind and the length bounds before any item is validated. With
            // Minimum 1, Maximum 8 and 10 items, it fails COMPLEXITY_LIMIT without visiting an
            // item.
            foreach (var item in value.Array(Minimum, Maximum)) Item.Validate(item, cancellationToken);
        }

        public override JsonObject Export() => new()
        {
            ["type"] = "array",
            ["items"] = Item.Export(),
            ["minItems"] = Minimum,
            ["maxItems"] = Maximum,
        };
    }

    private sealed record ChoiceContract(string Discriminator, Dictionary<string, ContractNode> Branches) : ContractNode
    {
        public override void Validate(Reader value, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (value.Value.ValueKind != JsonValueKind.Object)
                throw Invalid("TYPE_MISMATCH", value.Path, "Object required", "object", value.Value.ValueKind.ToString());
            // The discriminator must be a string of at most 64 characters that equals a branch
            // key. The chosen branch then validates the whole object, so that branch must list the
            // discriminator among its own fields, or Object rejects it as unknown.
            var kind = value.Required(Discriminator).OneOf([.. Branches.Keys]);
            Branches[kind].Validate(value, cancellationToken);
        }

        public override JsonObject Export() => new()
        {
            ["oneOf"] = new JsonArray(Branches.Values.Select(branch => (JsonNode?)branch.Export()).ToArray()),
        };
    }

    private sealed record MapContract(ContractNode Item, int Maximum) : ContractNode
    {
        public override void Validate(Reader value, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (value.Value.ValueKind != JsonValueKind.Object)
                throw Invalid("TYPE_MISMATCH", value.Path, "Object required", "object", value.Value.ValueKind.ToString());
            var fields = value.Value.EnumerateObject().ToArray();
            // The count is checked before names or values. With Maximum 4 and five properties, the
            // finding reports 0..4 against 5.
            if (fields.Length > Maximum) throw Invalid("COMPLEXITY_LIMIT", value.Path, "Too many named slots", $"0..{Maximum}", fields.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Passing exactly the present names means this call can only fail on duplicate names.
            value.Object([.. fields.Select(field => field.Name)]);
            foreach (var field in fields)
            {
                // The key is wrapped as a JSON string so that Id applies its length and character
                // rules to it. The path ends at the key.
                new Reader(JsonSerializer.SerializeToElement(field.Name), value.Path + "." + field.Name).Id();
                // Required finds the value by name, which is unambiguous because duplicates were
                // rejected above.
                Item.Validate(value.Required(field.Name), cancellationToken);
            }
        }

        public override JsonObject Export() => new()
        {
            ["type"] = "object",
            ["additionalProperties"] = Item.Export(),
            ["propertyNames"] = Identifier().Export(),
            ["maxProperties"] = Maximum,
        };
    }

    /// <summary>
    /// Carries a MotionFinding as the exception's payload, so a catcher can read the structured
    /// finding.
    /// </summary>
    private sealed class SpecException(MotionFinding finding) : Exception
    {
        public MotionFinding Finding { get; } = finding;
    }

    /// <summary>
    /// A readonly record struct copies cheaply. Path grows with each Required, Optional or Items
    /// step, giving messages like root.slides[2].title.
    /// </summary>
    private readonly record struct Reader(JsonElement Value, string Path)
    {
        /// <summary>
        /// Unlike Text and Number, String and Double check neither the kind nor any limits.
        /// </summary>
        public string String() => Value.GetString()!;

        public double Double() => Value.GetDouble();

        public Reader[] Items()
        {
            // Path is copied to a local because a lambda in a struct instance member cannot
            // capture this.
            var path = Path;
            return [.. Value.EnumerateArray().Select((item, index) => new Reader(item, $"{path}[{index}]"))];
        }

        public Reader Object(params string[] fields)
        {
            if (Value.ValueKind != JsonValueKind.Object) throw Invalid("TYPE_MISMATCH", Path, "Object required", "object", Value.ValueKind.ToString());
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in Value.EnumerateObject())
            {
                // EnumerateObject yields repeated names, so the ordinal set is what detects
                // duplicates.
                if (!seen.Add(property.Name)) throw Invalid("DUPLICATE_FIELD", Path + "." + property.Name, "Duplicate field", "one value per field", property.Name);
                if (!fields.Contains(property.Name, StringComparer.Ordinal)) throw Invalid("UNKNOWN_FIELD", Path + "." + property.Name, "Unsupported field", string.Join(", ", fields), property.Name);
            }
            return this;
        }

        public Reader Required(string name) => Optional(name) is { } value ? value : throw Invalid("FIELD_REQUIRED", Path + "." + name, "Required field is absent", name, "missing");

        /// <summary>
        /// TryGetProperty requires an object element. Callers check the kind first, as Object and
        /// ChoiceContract do.
        /// </summary>
        public Reader? Optional(string name) => Value.TryGetProperty(name, out var value) ? new Reader(value, Path + "." + name) : null;

        public Reader[] Array(int minimum, int maximum)
        {
            if (Value.ValueKind != JsonValueKind.Array) throw Invalid("TYPE_MISMATCH", Path, "Array required", "array", Value.ValueKind.ToString());
            var length = Value.GetArrayLength();
            if (length < minimum || length > maximum) throw Invalid("COMPLEXITY_LIMIT", Path, "Array is outside its complexity budget", $"{minimum}..{maximum} items", length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var result = new Reader[length];
            var index = 0;
            // The target slot index is evaluated before index++ runs, so the first item goes to
            // result[0] with path [0], and the counter then becomes 1.
            foreach (var item in Value.EnumerateArray()) result[index] = new Reader(item, $"{Path}[{index++}]");
            return result;
        }

        public string Text(int maximum, bool allowBlank = false)
        {
            if (Value.ValueKind != JsonValueKind.String) throw Invalid("TYPE_MISMATCH", Path, "String required", "string", Value.ValueKind.ToString());
            var text = Value.GetString()!;
            // Length counts Unicode scalar values, not UTF-16 units. "a😀" counts 2 although its
            // Length is 3.
            var characters = text.EnumerateRunes().Count();
            // An empty or whitespace-only string fails unless allowBlank is set. The length limit
            // applies either way.
            if ((!allowBlank && string.IsNullOrWhiteSpace(text)) || characters > maximum)
                throw Invalid("TEXT_LENGTH", Path, "Invalid text length", $"0..{maximum} Unicode characters" + (allowBlank ? "" : ", nonblank"), characters.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return text;
        }

        public string Id()
        {
            var text = Text(IdentifierLength);
            // Text has already enforced a nonblank value within IdentifierLength, so this only
            // filters characters, and any non-ASCII letter is rejected.
            if (text.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_' && character != '-'))
                throw Invalid("INVALID_ID", Path, "Invalid stable identifier", "ASCII letters, digits, underscore or hyphen", text);
            return text;
        }

        public string OneOf(params string[] values)
        {
            // Allowed values are compared ordinally, so the case must match exactly.
            var result = Text(64);
            if (!values.Contains(result, StringComparer.Ordinal)) throw Invalid("UNSUPPORTED_VALUE", Path, "Unsupported value", string.Join(" | ", values), result);
            return result;
        }

        public double Number(double minimum, double maximum)
        {
            // NaN and infinities fail the finite test. The finding reports the value kind rather
            // than the number itself.
            if (Value.ValueKind != JsonValueKind.Number || !Value.TryGetDouble(out var result) || !double.IsFinite(result) || result < minimum || result > maximum)
                throw Invalid("NUMBER_RANGE", Path, "Finite number required within range", FormattableString.Invariant($"{minimum}..{maximum}"), Value.ValueKind.ToString());
            return result;
        }

        public int Integer(int minimum, int maximum)
        {
            var result = Number(minimum, maximum);
            // With range 0..10, 2.5 fails INTEGER_REQUIRED while 3.0 returns 3. The range check
            // above keeps the cast within int.
            if (result != Math.Truncate(result)) throw Invalid("INTEGER_REQUIRED", Path, "Integer required", "integer", result.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return (int)result;
        }

        public bool Boolean() => Value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? Value.GetBoolean()
            : throw Invalid("TYPE_MISMATCH", Path, "Boolean required", "boolean", Value.ValueKind.ToString());

        public ColorRgba Color()
        {
            var text = Text(9);
            // The length test uses UTF-16 length after a 9-character cap. For "#FF8000", packed is
            // 0xFF8000.
            if ((text.Length != 7 && text.Length != 9) || text[0] != '#' || !uint.TryParse(text.AsSpan(1), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out var packed))
                throw Invalid("INVALID_COLOR", Path, "Explicit sRGB color required", "#RRGGBB or #RRGGBBAA", text);
            // The six-digit form unpacks 0xFF8000 to R 255, G 128, B 0 with alpha 255. The
            // eight-digit form takes alpha from the low byte, so #11223344 gives alpha 0x44.
            return text.Length == 7
                ? new ColorRgba((byte)((packed >> 16) & 0xff), (byte)((packed >> 8) & 0xff), (byte)(packed & 0xff), 255)
                : new ColorRgba((byte)((packed >> 24) & 0xff), (byte)((packed >> 16) & 0xff), (byte)((packed >> 8) & 0xff), (byte)(packed & 0xff));
        }
    }
}
