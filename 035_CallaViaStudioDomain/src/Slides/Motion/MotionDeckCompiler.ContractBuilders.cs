/*
 * Builds the validation contract for a motion deck document as a tree of ContractNode objects,
 * together with the small factories that create each kind of node. CreateContract assembles the
 * root from reusable pieces: element variants keyed by type, transition variants keyed by type,
 * template and composition choices, and the deck, asset and slide arrays. Each scalar node pairs a
 * check run against an input value with a callback that exports a matching JSON Schema fragment,
 * so validation and the published schema share one definition. A field name ending in '?' marks
 * that field as optional.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Slides;

namespace CallaVia.Studio.Domain.Slides.Motion;

public static partial class MotionDeckCompiler
{
    private static ContractNode CreateContract()
    {
        // These three nodes are built once and the same instances are reused by every element
        // branch and by the deck, asset and slide objects.
        var identifier = Identifier();
        var color = ColorContract();
        var bounds = BoundsContract();
        var contents = new Dictionary<string, ContractNode>(StringComparer.Ordinal);
        // The element types are text, image and line, then the ShapeKinds keys sorted ordinally,
        // which keeps branch order stable. Because Add is used, a shape kind repeating one of the
        // three fixed names would throw ArgumentException while the contract is built.
        foreach (var type in new[] { "text", "image", "line" }.Concat(ShapeKinds.Keys.OrderBy(value => value, StringComparer.Ordinal)))
        {
            // The "path" branch only applies if ShapeKinds has a "path" key. Any other shape kind
            // gets an object with no declared fields as its content.
            var content = type switch
            {
                "text" => TextContentContract(),
                "image" => Obj(("assetId", identifier)),
                "line" => LineContentContract(),
                "path" => Obj(("path", VectorPathContract())),
                _ => Obj()
            };
            var style = ElementStyleContract(type);
            contents.Add(type, Obj(
                ("id", identifier),
                ("type", EnumValue(type)),
                ("semanticRole", TextValue(64)),
                ("bounds", bounds),
                ("content", content),
                ("style", style),
                ("group?", GroupContract()),
                ("pivot?", PivotContract()),
                ("clips?", ClipsContract()),
                ("zIndex", Num(-100000, 100000, true))));
        }

        var transitions = new Dictionary<string, ContractNode>(StringComparer.Ordinal);
        // A cut transition is pinned to durationMs 0 and takes neither direction nor easing.
        transitions["cut"] = Obj(("type", EnumValue("cut")), ("durationMs", Num(0, 0)));
        // Every other transition needs an integer duration from 1 to 2000 ms, and may optionally
        // take a direction and one of the NativeEasings names, sorted ordinally.
        foreach (var type in new[] { "slide", "fade", "zoom", "wipe", "zoom-slide", "scale" })
        {
            transitions.Add(type, Obj(
                ("type", EnumValue(type)),
                ("durationMs", Num(1, 2000, true)),
                ("direction?", EnumValue("left", "right", "up", "down")),
                ("easing?", EnumValue(NativeEasings.Keys.OrderBy(value => value, StringComparer.Ordinal).ToArray()))));
        }

        var template = Obj(
            ("themeId", identifier),
            ("layoutId", identifier),
            ("paletteId", identifier),
            ("zone", EnumValue("full", "right", "left", "right-third", "center")),
            ("slots", new MapContract(TextValue(16_384), 128)));
        // One elements array node is shared by the freeform and composed modes.
        var elements = Arr(Choice("type", contents), 0, MaximumElements);
        // The "mode" field selects the branch, so composed requires both a template and elements,
        // while the other two modes take only one of them.
        var composition = Choice("mode", new Dictionary<string, ContractNode>(StringComparer.Ordinal)
        {
            ["freeform"] = Obj(("mode", EnumValue("freeform")), ("elements", elements)),
            ["template"] = Obj(("mode", EnumValue("template")), ("template", template)),
            ["composed"] = Obj(("mode", EnumValue("composed")), ("template", template), ("elements", elements))
        });

        // A deck must hold 1 to 50 slides, each with at most 1000 tracks. The canvas ranges from
        // 16 to 7680 pixels wide and from 16 to 4320 high.
        return Obj(
            ("schemaVersion", EnumValue("2.0")),
            ("deck", Obj(
                ("id", identifier), ("title", TextValue(256)), ("locale", TextValue(64)),
                ("canvas", Obj(("width", Num(16, 7680)), ("height", Num(16, 4320)), ("fps", Num(1, 120))))
            )),
            ("assets", Arr(Obj(("id", identifier), ("assetRef", AssetReferenceContract())), 0, MaximumAssets)),
            ("slides", Arr(Obj(
                ("id", identifier), ("title", TextValue(256)), ("durationMs", Num(1, MaximumDuration)), ("background", color),
                ("composition", composition), ("contentEvidence?", SlideContentEvidenceContract()), ("presenter?", PresenterContract()),
                ("timeline", Obj(("playbackMode", EnumValue("automatic", "interactive", "lifecycle")), ("tracks", Arr(TrackContract(identifier, false), 0, 1000)))),
                ("transition", Choice("type", transitions))), 1, 50)));
    }

    /// <summary>
    /// Strips a trailing '?' and marks only names without it as required. For example, "group?"
    /// becomes field "group" with required false.
    /// </summary>
    private static ContractNode Obj(params (string Name, ContractNode Node)[] fields)
        => new ObjectContract(fields.Select(field => (field.Name.TrimEnd('?'), field.Node, !field.Name.EndsWith('?'))).ToArray(), false);

    /// <summary>
    /// Every listed style field is required unless partial is set, and the same partial flag is
    /// passed to the ObjectContract. With allowNoFill, only the "fill" field also accepts null.
    /// </summary>
    private static ContractNode StyleContract(string[] names, bool partial = false, bool allowNoFill = false) => new ObjectContract(
        names.Select(name => (name, allowNoFill && string.Equals(name, "fill", StringComparison.Ordinal) ? new NullableContract(StyleValue(name)) : StyleValue(name), !partial)).ToArray(),
        partial);

    /// <summary>
    /// Any name not listed throws InvalidOperationException, so the names given to StyleContract
    /// must all appear here.
    /// </summary>
    private static ContractNode StyleValue(string name) => name switch
    {
        "fontFamily" => TextValue(256),
        "fontSize" => Num(1, 2048),
        "fontWeight" => Num(100, 900, true),
        "fontSlant" => EnumValue("normal", "italic", "oblique"),
        "underline" or "strikethrough" or "wrap" or "clipOverflow" => Bool(),
        "horizontalAlignment" => EnumValue("left", "center", "right"),
        "verticalAlignment" => EnumValue("top", "middle", "bottom"),
        "letterSpacing" => Num(-100, 500),
        "lineSpacing" => Num(-10_000, 10_000),
        "lineHeightFactor" => new ScalarContract(value =>
        {
            // The first check accepts 0..3, and this one then rejects the gap between 0 and 0.5.
            // So 0.3 throws NUMBER_RANGE, while 0 and 0.5 both pass; the exported schema states
            // the same rule as an anyOf of 0..0 and 0.5..3.
            var height = value.Number(0, 3);
            if (height > 0 && height < 0.5) throw Invalid("NUMBER_RANGE", value.Path, "Unsupported native line height", "0 or 0.5..3", height.ToString(CultureInfo.InvariantCulture));
        }, () => new JsonObject { ["anyOf"] = new JsonArray(Num(0, 0).Export(), Num(0.5, 3).Export()) }),
        "insetX" or "insetY" => new DescribedContract(Num(0, 10_000), "Total inset in canvas pixels on this axis, divided equally between both edges before insetOffset is applied."),
        "kerningMinimumSize" => new DescribedContract(new NullableContract(Num(0, 10_000)), "Font-size threshold in canvas pixels; 0 disables kerning, null restores the native default or run inheritance."),
        "insetOffsetX" or "insetOffsetY" => new DescribedContract(Num(-5000, 5000), "Asymmetric inset offset in canvas pixels; positive values shift the inset text region right/down."),
        "autoFit" => EnumValue("none", "shrinkToFit"),
        "fill" or "color" => ColorContract(),
        "strokeWidth" => Num(0, 1024),
        "stretch" => EnumValue("uniform", "uniformToFill", "fill", "none"),
        "framing" => new DescribedContract(new NullableContract(Obj(
            ("zoom", Num(1, 20)),
            ("offsetX", Num(-30_720, 30_720)),
            ("offsetY", Num(-17_280, 17_280)))), "Native image-map framing: cover the frame, then zoom. Offsets are canvas pixels from the centered image; the renderer clamps pan to keep the frame covered. null disables framing and restores stretch behavior."),
        "lineStyle" => EnumValue("solid", "dashed", "dotted"),
        "lineRouting" => EnumValue("straight", "curved", "elbow"),
        "endEnding" or "startEnding" => EnumValue("none", "arrow", "openArrow"),
        "cornerRadius" => Num(0, 0.5),
        "opacity" => Num(0, 1),
        "rotation" => Num(-36000, 36000),
        "visible" => Bool(),
        "zIndex" => Num(-100000, 100000, true),
        _ => throw new InvalidOperationException("Unknown native style field.")
    };

    /// <summary>Without bounds an array may hold up to 16384 items, the longest text a run or paragraph list can cover.</summary>
    private static ContractNode Arr(ContractNode item, int minimum = 0, int maximum = 16384) => new ArrayContract(item, minimum, maximum);
    /// <summary>
    /// Picks the branch contract named by the value of the given discriminator field.
    /// </summary>
    private static ContractNode Choice(string field, Dictionary<string, ContractNode> branches) => new ChoiceContract(field, branches);
    /// <summary>
    /// In integer mode the bounds are cast to int, so fractional bounds truncate (0.5 becomes 0).
    /// The returned value is discarded; only the check is kept.
    /// </summary>
    private static ContractNode Num(double minimum, double maximum, bool integer = false) => new ScalarContract(value =>
    {
        _ = integer
            ? value.Integer((int)minimum, (int)maximum)
            : value.Number(minimum, maximum);
    }, () => new JsonObject { ["type"] = integer ? "integer" : "number", ["minimum"] = minimum, ["maximum"] = maximum });
    /// <summary>
    /// Unless allowEmpty is set, the exported schema requires a length of at least 1 and, through
    /// the \S pattern, at least one non-whitespace character.
    /// </summary>
    private static ContractNode TextValue(int maximum, bool allowEmpty = false) => new ScalarContract(value => value.Text(maximum, allowEmpty), () => allowEmpty
        ? new JsonObject { ["type"] = "string", ["maxLength"] = maximum }
        : new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = maximum, ["pattern"] = "\\S" });
    /// <summary>
    /// A single allowed value is exported as a const, and several as an enum.
    /// </summary>
    private static ContractNode EnumValue(params string[] values) => new ScalarContract(value => value.OneOf(values), () => values.Length == 1
        ? new JsonObject { ["type"] = "string", ["const"] = values[0] }
        : new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(values.Select(value => JsonValue.Create(value)).ToArray()) });
    /// <summary>
    /// Allows only ASCII letters, digits, '_' and '-'. The (?![\s\S]) lookahead anchors the true
    /// end of the string, where '$' could still accept a trailing newline.
    /// </summary>
    private static ContractNode Identifier() => new ScalarContract(value => value.Id(), () => new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = IdentifierLength, ["pattern"] = "^[a-zA-Z0-9_-]+(?![\\s\\S])" });
    /// <summary>
    /// Accepts '#' followed by either 6 or 8 hex digits, in either case, such as #1A2B3C or
    /// #1A2B3C80.
    /// </summary>
    private static ContractNode ColorContract() => new ScalarContract(value => value.Color(), () => new JsonObject { ["type"] = "string", ["pattern"] = "^#[0-9a-fA-F]{6}([0-9a-fA-F]{2})?(?![\\s\\S])" });
    private static ContractNode Bool() => new ScalarContract(static value => value.Boolean(), () => new JsonObject { ["type"] = "boolean" });
}
