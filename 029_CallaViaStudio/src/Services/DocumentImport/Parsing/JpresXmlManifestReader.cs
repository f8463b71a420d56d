/*
 * Converts a JPRES presentation stored as XML into a JSON document shaped as a v3 manifest; the
 * XML may be the v1 PresentationModel form or the v2/v3 data-contract DTO form. Parse first
 * removes forbidden control-character references and runs a streaming budget pass. It then loads
 * the XML, picks a converter by root name and namespace, and serializes and reparses the result. A
 * ConversionState built per call indexes every Id attribute, resolves Ref chains, and keeps shared
 * node, character and reference-step counters that cap the work an expanded reference graph can
 * cause. Malformed or over-limit input ends in InvalidDataException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Reads the supported XML forms of a JPRES v1 PresentationModel and v2/v3
/// PresentationDTO package, then produces the JSON form of the v3 manifest.
/// The reader is intentionally independent of desktop UI services.
/// </summary>
internal static class JpresXmlManifestReader
{
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 characters. The same cap applies to the raw XML, to the XML
    /// reader, to text emitted during conversion and to the final JSON string.
    /// </summary>
    private const int MaximumCharacters = 64 * 1024 * 1024;
    /// <summary>
    /// Counts every node the streaming reader visits in the budget pass, including text and end-tag
    /// nodes, not only elements.
    /// </summary>
    private const int MaximumNodes = 100_000;
    /// <summary>
    /// Used both by the reader depth check and by Spend, so recursive conversion through references
    /// also stops past 64 levels.
    /// </summary>
    private const int MaximumDepth = 64;
    private const string DtoNamespace = "http://schemas.datacontract.org/2004/07/Jalinga.Educulus.Core.PresentationModelDTO";
    private const string LegacyNamespace = "http://schemas.datacontract.org/2004/07/Jalinga.Educulus.Model";
    private const string DtoTypePrefix = "Jalinga.Educulus.Core.PresentationModelDTO.";

    /// <summary>
    /// Field names whose text Scalar parses as a boolean whatever the declared type; the match is
    /// on the element's local name and is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> BooleanFields = new(StringComparer.Ordinal)
    {
        "IsChanged", "IsVisible", "IsLocked", "AllowChangeVisibility", "Scrollable", "AutoPlay",
        "Repeat", "HideOverlay", "ShowControls", "ShowName", "ShowUrl", "PerSlideTeleprompter"
    };
    /// <summary>
    /// Field names parsed as a 32-bit integer in invariant culture; "int" is included so a bare
    /// element named int is read the same way.
    /// </summary>
    private static readonly HashSet<string> IntegerFields = new(StringComparer.Ordinal)
    {
        "ZIndex", "Rows", "Columns", "borderWidth", "A", "R", "G", "B", "MetaVersion", "int"
    };
    /// <summary>
    /// Field names read as finite doubles through ReadNumber, which also accepts a comma decimal
    /// separator.
    /// </summary>
    private static readonly HashSet<string> NumberFields = new(StringComparer.Ordinal)
    {
        "AspectRatio", "Opacity", "X", "Y", "Z", "Width", "Height", "XNorm", "YNorm", "WidthNorm", "ZoomFactor",
        "ViewportX", "ViewportY", "MinX", "MinY", "MaxX", "MaxY", "_x", "_y", "_z",
        "ScA", "ScR", "ScG", "ScB", "Offset", "double", "float", "Volume"
    };
    /// <summary>
    /// Elements with these local names always become JSON arrays, even when they hold zero or one
    /// child or children with mixed names.
    /// </summary>
    private static readonly HashSet<string> CollectionFields = new(StringComparer.Ordinal)
    {
        "Slides", "Groups", "Objects", "Animations", "Actions", "AnimationActions", "Colors", "ItemNums"
    };
    /// <summary>
    /// Allowed values of a type attribute, and element names that may produce a "$type" entry. Any
    /// other declared type stops the conversion, except v1 object types when ConvertNode runs in
    /// legacy mode.
    /// </summary>
    private static readonly HashSet<string> KnownTypes = new(StringComparer.Ordinal)
    {
        "PresentationDTO", "Presentation3DTO", "SlideDTO", "Slide3DTO", "ObjectsGroupDTO", "ObjectsGroup3DTO",
        "ObjectsGroupsStructureItemDTO", "AnimationsGroupDTO", "AnimationsGroup3DTO", "AnimationActionDTO",
        "AnimationAction3DTO", "PlayAnimationActionDTO", "PlayAnimationAction3DTO", "AnimationActionBase3DTO",
        "SlideObjectDTO", "TextSlideObjectDTO", "TextSlideObject3DTO", "ImageSlideObjectDTO", "ImageSlideObject3DTO",
        "VideoSlideObjectDTO", "VideoSlideObject3DTO", "SoundSlideObjectDTO", "SoundSlideObject3DTO",
        "GifSlideObjectDTO", "GifSlideObject3DTO", "MapWidgetSlideObjectDTO", "MapWidgetSlideObject3DTO",
        "BrowserWidgetSlideObjectDTO", "BrowserWidgetSlideObject3DTO", "Surface3DSlideObjectDTO",
        "Surface3DSlideObject3DTO", "Model3DSlideObjectDTO", "ScreenCaptureSlideObjectDTO", "JalingaCallSlideObjectDTO",
        "FigureSlideObjectDTO", "FigureParamsDTO", "Point3DDTO", "ColorDTO", "Vector3D", "Point3D", "Color",
        "string", "int", "double", "float", "boolean", "bool", "anyURI"
    };
    /// <summary>
    /// Maps each supported v1 object type to the DTO type written into the output; a v1 object of
    /// any other type is rejected. The 3D surface maps straight to its v3 type.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyObjectTypes = new(StringComparer.Ordinal)
    {
        ["BrowserWidgetSlideObjectModel"] = "BrowserWidgetSlideObjectDTO",
        ["ImageSlideObjectModel"] = "ImageSlideObjectDTO",
        ["GifSlideObjectModel"] = "GifSlideObjectDTO",
        ["SoundSlideObjectModel"] = "SoundSlideObjectDTO",
        ["Surface3DSlideObjectModel"] = "Surface3DSlideObject3DTO",
        ["TextSlideObjectModel"] = "TextSlideObjectDTO",
        ["VideoSlideObjectModel"] = "VideoSlideObjectDTO",
        ["MapWidgetSlideObjectModel"] = "MapWidgetSlideObjectDTO"
    };

    /// <summary>
    /// Returns a JsonDocument that the caller owns and must dispose. XmlException is wrapped into
    /// InvalidDataException; InvalidDataException thrown by the checks passes through unchanged.
    /// </summary>
    internal static JsonDocument Parse(string xml, IImportDiagnostics log)
    {
        ArgumentNullException.ThrowIfNull(xml);
        ArgumentNullException.ThrowIfNull(log);
        // Checked before any string work, so an oversized input is rejected without scanning it.
        if (xml.Length > MaximumCharacters)
            throw new InvalidDataException("JPRES XML v1/v2 exceeds the character limit.");
        // These character references name control characters that XML 1.0 forbids, so the parser
        // would reject the whole file. They are removed instead. The match ignores case so that
        // both "&#x1C;" and "&#x1c;" are caught.
        foreach (string reference in new[] { "&#x1c;", "&#x1d;", "&#x1e;", "&#x1f;" })
        {
            // Each reference is tested first so that a warning is logged only for references that
            // are actually present.
            if (!xml.Contains(reference, StringComparison.OrdinalIgnoreCase)) continue;
            log.LogWarning("JPRES XML: удалён устаревший непечатаемый символ {Reference}.", reference);
            xml = xml.Replace(reference, string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        try
        {
            // The budget pass streams the text once before the DOM is built, so a deep or huge
            // tree fails before any tree is allocated.
            ValidateXmlBudget(xml);
            using XmlReader reader = XmlReader.Create(new StringReader(xml), ReaderSettings());
            XDocument document = XDocument.Load(reader, LoadOptions.None);
            XElement root = document.Root ?? throw new InvalidDataException("JPRES XML v1/v2 has no root element.");
            // The constructor indexes and resolves all references up front, so a missing or cyclic
            // Ref fails here before any output is built.
            ConversionState state = new(root);
            JsonObject manifest;
            // The v1 form accepts the legacy namespace itself or any namespace that begins with it
            // followed by a dot.
            if (root.Name.LocalName == "PresentationModel" &&
                (root.Name.NamespaceName == LegacyNamespace || root.Name.NamespaceName.StartsWith(LegacyNamespace + ".", StringComparison.Ordinal)))
            {
                // The v1 form needs a Version child whose text is exactly "1.0"; a missing Version
                // fails too.
                if (Child(root, "Version")?.Value != "1.0")
                    throw new InvalidDataException("JPRES XML v1 has an unsupported version.");
                manifest = state.ConvertVersionOne(root);
            }
            else if ((root.Name.LocalName == "PresentationDTO" || root.Name.LocalName == "Presentation3DTO") &&
                     root.Name.NamespaceName == DtoNamespace)
            {
                // A missing or empty Version is accepted; only values other than "2" or "3" are
                // refused.
                string? version = Child(root, "Version")?.Value;
                if (!string.IsNullOrEmpty(version) && version != "2" && version != "3")
                    throw new InvalidDataException("JPRES XML DTO has an unsupported version.");
                manifest = state.ConvertDataContract(root);
            }
            else
            {
                throw new InvalidDataException("JPRES XML v1/v2 has an unsupported root or namespace.");
            }
            // MaxDepth 128 is twice the XML depth limit, which leaves room for the extra nesting
            // that arrays and wrapper objects add.
            string json = manifest.ToJsonString(new JsonSerializerOptions { MaxDepth = 128 });
            if (json.Length > MaximumCharacters)
                throw new InvalidDataException("JPRES XML expanded JSON exceeds the character limit.");
            // Reparsing turns the mutable JsonObject into a read-only JsonDocument under the same
            // depth limit.
            return JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 128 });
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException("JPRES XML v1/v2 is invalid: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// A new settings object per call: DTDs are prohibited, no external resolver is used, entity
    /// expansion is limited to 1024 characters, and comments and processing instructions are
    /// skipped so they never reach the converters.
    /// </summary>
    private static XmlReaderSettings ReaderSettings() =>
        new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumCharacters,
            MaxCharactersFromEntities = 1024,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };

    /// <summary>
    /// Throws on the first node deeper than 64 levels, on the 100,001st node, or on a node carrying
    /// more than 128 attributes; finishing the loop means the document fits.
    /// </summary>
    private static void ValidateXmlBudget(string xml)
    {
        using XmlReader reader = XmlReader.Create(new StringReader(xml), ReaderSettings());
        int nodes = 0;
        while (reader.Read())
        {
            if (reader.Depth > MaximumDepth)
                throw new InvalidDataException("JPRES XML exceeds the depth limit.");
            if (++nodes > MaximumNodes || reader.AttributeCount > 128)
                throw new InvalidDataException("JPRES XML exceeds the node or attribute limit.");
        }
    }

    /// <summary>
    /// Matches on local name only, in any namespace. Take(2) stops after a second match, which
    /// throws instead of silently picking one; null means the field is absent.
    /// </summary>
    private static XElement? Child(XElement element, string name)
    {
        XElement[] matches = element.Elements().Where(child => child.Name.LocalName == name).Take(2).ToArray();
        if (matches.Length > 1)
            throw new InvalidDataException("JPRES XML contains duplicate field " + name + ".");
        return matches.FirstOrDefault();
    }

    /// <summary>
    /// Matches the local name in any namespace and ignoring case, so "Id", "id" and prefixed forms
    /// all count; namespace declarations are skipped. Two matching attributes throw, even when
    /// their prefixes differ.
    /// </summary>
    private static string? Attribute(XElement element, string name)
    {
        XAttribute[] matches = element.Attributes()
            .Where(attribute => !attribute.IsNamespaceDeclaration &&
                                attribute.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();
        if (matches.Length > 1)
            throw new InvalidDataException("JPRES XML contains duplicate attribute " + name + ".");
        return matches.FirstOrDefault()?.Value;
    }

    /// <summary>
    /// Strips a prefix, turning "a:TextSlideObjectDTO" into "TextSlideObjectDTO", after checking
    /// that the prefix is declared in scope on the element. An unprefixed value is returned
    /// unchanged; a missing type attribute yields null.
    /// </summary>
    private static string? TypeName(XElement element)
    {
        string? value = Attribute(element, "type");
        if (value is null) return null;
        int separator = value.IndexOf(':');
        if (separator >= 0)
        {
            string prefix = value[..separator];
            if (element.GetNamespaceOfPrefix(prefix) is null)
                throw new InvalidDataException("JPRES XML uses an unbound type prefix.");
            value = value[(separator + 1)..];
        }
        return value;
    }

    /// <summary>
    /// Holds the per-call Id index and the counters shared by all conversion steps, so the limits
    /// apply to the whole document rather than to each subtree.
    /// </summary>
    private sealed class ConversionState
    {
        /// <summary>
        /// Total Ref hops across all Resolve calls, capped at one million.
        /// </summary>
        private int _referenceSteps;
        /// <summary>
        /// Incremented by every Spend call and capped at 200,000. This bounds the work even when
        /// references make the same element convert many times.
        /// </summary>
        private int _convertedNodes;
        /// <summary>
        /// Running total of characters returned by Leaf and Scalar, compared with
        /// MaximumCharacters.
        /// </summary>
        private long _emittedCharacters;
        private readonly Dictionary<string, XElement> _references = new(StringComparer.Ordinal);
        /// <summary>
        /// Elements currently on the ConvertNode recursion path; meeting one of them again while it
        /// is still active is a cycle.
        /// </summary>
        private readonly HashSet<XElement> _active = [];

        internal ConversionState(XElement root)
        {
            // Empty, overlong (over 128 characters) or repeated Id values throw, so every later
            // Ref lookup is unambiguous.
            foreach (XElement element in root.DescendantsAndSelf())
            {
                string? id = Attribute(element, "Id");
                if (id is not null && (id.Length > 128 || id.Length == 0 || !_references.TryAdd(id, element)))
                    throw new InvalidDataException("JPRES XML contains an invalid or duplicate reference Id.");
            }
            // Resolving every element here checks all Ref chains once, even those that the
            // converters never visit.
            foreach (XElement element in root.DescendantsAndSelf())
                Resolve(element);
        }

        /// <summary>
        /// Converts the DTO tree generically, then rewrites it into v3 conventions. The root type
        /// and version are forced, group structures become dictionaries, and non-play animation
        /// actions are moved from their object Uid to the Uid of the group that holds that object.
        /// </summary>
        internal JsonObject ConvertDataContract(XElement root)
        {
            JsonObject result = ConvertNode(root, 0) as JsonObject ??
                throw new InvalidDataException("JPRES XML DTO must be an object.");
            result["$type"] = DtoTypePrefix + "Presentation3DTO, Jalinga.Educulus.Core";
            result["Version"] = "3";
            // A slide or group list that is missing or not an array is treated as empty, and
            // non-object entries are skipped.
            JsonArray slides = result["Slides"] as JsonArray ?? [];
            foreach (JsonObject slide in slides.OfType<JsonObject>())
            {
                // Per-slide map from object Uid to group Uid. It is filled from all groups before
                // the animations are read, because the animation pass depends on it.
                Dictionary<string, string> objects = new(StringComparer.Ordinal);
                int groupNumber = 0;
                JsonArray groups = slide["Groups"] as JsonArray ?? [];
                foreach (JsonObject group in groups.OfType<JsonObject>())
                {
                    groupNumber++;
                    // A group without a string Uid is numbered by its 1-based position, so the
                    // third group becomes "xml-group-3". The Uid is written back so that the
                    // structure keys and the map use the same value.
                    string groupId = String(group["Uid"]) ?? $"xml-group-{groupNumber}";
                    group["Uid"] = groupId;
                    if (group["Structure"] is JsonArray structure)
                        group["Structure"] = NormalizeStructure(structure, groupId);
                    JsonArray values = group["Objects"] as JsonArray ?? [];
                    foreach (JsonObject value in values.OfType<JsonObject>())
                    {
                        string? objectId = String(value["Uid"]);
                        // Objects without a Uid are not registered. A Uid seen twice on one slide
                        // throws, even when the two copies sit in different groups.
                        if (objectId is not null && !objects.TryAdd(objectId, groupId))
                            throw new InvalidDataException("JPRES XML contains duplicate object Uid references.");
                    }
                }

                JsonArray animations = slide["Animations"] as JsonArray ?? [];
                foreach (JsonObject animation in animations.OfType<JsonObject>())
                {
                    JsonArray actions = animation["Actions"] as JsonArray ?? [];
                    foreach (JsonObject action in actions.OfType<JsonObject>())
                    {
                        string type = String(action["$type"]) ?? string.Empty;
                        // Any type name containing "PlayAnimation" keeps its object target; every
                        // other action becomes a plain action, including one with no type.
                        if (type.Contains("PlayAnimation", StringComparison.Ordinal))
                        {
                            action["$type"] = DtoTypePrefix + "PlayAnimationAction3DTO, Jalinga.Educulus.Core";
                        }
                        else
                        {
                            action["$type"] = DtoTypePrefix + "AnimationAction3DTO, Jalinga.Educulus.Core";
                            string? objectId = String(action["SlideObjectUid"]);
                            if (objectId is not null)
                            {
                                // Only the current slide's map is searched, so a reference to an
                                // object on another slide also throws.
                                if (!objects.TryGetValue(objectId, out string? group))
                                    throw new InvalidDataException("JPRES XML animation references a missing object.");
                                action["SlideGroupUid"] = group;
                                action.Remove("SlideObjectUid");
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the v3 manifest from scratch instead of converting the whole root generically.
        /// Each v1 object is converted on its own and wrapped in a new single-object group, and
        /// animation targets are mapped through those groups.
        /// </summary>
        internal JsonObject ConvertVersionOne(XElement root)
        {
            JsonObject result = NewDto("Presentation3DTO");
            result["Version"] = "3";
            // The output aspect ratio is fixed at 16:9; nothing is read from the v1 root for it.
            result["AspectRatio"] = 16d / 9d;
            result["TeleprompterText"] = Leaf(Child(root, "TeleprompterText"));
            JsonArray slidesOut = [];
            int slideNumber = 0;
            foreach (XElement rawSlide in Child(root, "Slides")?.Elements() ?? [])
            {
                Spend();
                XElement slide = Resolve(rawSlide);
                JsonObject outSlide = NewDto("Slide3DTO");
                // Generated Uids are 1-based and count slides in document order, so the second
                // slide gets "xml-v1-slide-2".
                string slideId = $"xml-v1-slide-{++slideNumber}";
                outSlide["Uid"] = slideId;
                outSlide["Name"] = Leaf(Child(slide, "Name"));
                outSlide["Transition"] = Leaf(Child(slide, "Transition")) ?? "None";
                outSlide["LectorPosition"] = Leaf(Child(slide, "LectorPosition")) ?? "Left";
                JsonArray groupsOut = [];
                // Keyed by the resolved element, so an animation that reaches the object through a
                // Ref lands on the same entry.
                Dictionary<XElement, (string ObjectId, string GroupId)> objects = [];
                int objectNumber = 0;
                foreach (XElement rawVisual in Child(slide, "Objects")?.Elements() ?? [])
                {
                    Spend();
                    XElement visual = Resolve(rawVisual);
                    string? legacyType = TypeName(visual);
                    // A missing type attribute also throws; the message then ends with an empty
                    // name.
                    if (legacyType is null || !LegacyObjectTypes.TryGetValue(legacyType, out string? currentType))
                        throw new InvalidDataException("JPRES XML v1 has an unsupported object type " + legacyType + ".");
                    // legacy: true lets the v1 type attribute pass the known-type check inside
                    // ConvertNode.
                    JsonObject visualMapped = ConvertNode(visual, 0, legacy: true) as JsonObject ??
                        throw new InvalidDataException("JPRES XML v1 object is nil.");
                    string groupId = $"xml-v1-group-{slideNumber}-{++objectNumber}";
                    // Prefers the Guid field, then the Id attribute, then a name built from slide
                    // and object position.
                    string objectId = Leaf(Child(visual, "Guid")) ?? Attribute(visual, "Id") ?? $"xml-v1-object-{slideNumber}-{objectNumber}";
                    visualMapped["$type"] = DtoTypePrefix + currentType + ", Jalinga.Educulus.Core";
                    visualMapped["Uid"] = objectId;
                    // Values are copied, not moved, so the old and new names both stay. This must
                    // run before the height calculation, which reads Width.
                    foreach ((string oldName, string newName) in new[] { ("WidthNorm", "Width"), ("XNorm", "X"), ("YNorm", "Y"), ("FileExtension", "Extension") })
                    {
                        JsonNode? value = visualMapped[oldName];
                        if (value is not null) visualMapped[newName] = value.DeepClone();
                    }
                    // Height = AspectRatio × Width × 16 / 9, with a missing value counting as 0.
                    // For AspectRatio 0.5625 and Width 0.5: 0.5625 × 0.5 = 0.28125, × 16 = 4.5, /
                    // 9 = 0.5.
                    double height = Number(visualMapped["AspectRatio"], "AspectRatio", 0) * Number(visualMapped["Width"], "Width", 0) * 16 / 9;
                    if (!double.IsFinite(height)) throw new InvalidDataException("JPRES XML v1 height exceeds the finite geometry limit.");
                    visualMapped["Height"] = height;
                    // Image and GIF objects take the Uid without its extension as file name.
                    // Video, sound and map objects take the whole Uid, and other types get no
                    // override.
                    if (legacyType == "ImageSlideObjectModel" || legacyType == "GifSlideObjectModel")
                        visualMapped["FileNameOverride"] = Path.GetFileNameWithoutExtension(objectId);
                    else if (legacyType == "VideoSlideObjectModel" || legacyType == "SoundSlideObjectModel" || legacyType == "MapWidgetSlideObjectModel")
                        visualMapped["FileNameOverride"] = objectId;
                    if (legacyType == "GifSlideObjectModel")
                        visualMapped["Repeat"] = Leaf(Child(visual, "RepeatBehavior"))?.Equals("Forever", StringComparison.OrdinalIgnoreCase) == true;
                    JsonObject group = NewDto("ObjectsGroup3DTO");
                    group["Uid"] = groupId;
                    // The group copies the visibility flags of its only object, defaulting to
                    // visible and not toggleable.
                    group["IsVisible"] = visualMapped["IsVisible"]?.DeepClone() ?? true;
                    group["AllowChangeVisibility"] = visualMapped["AllowChangeVisibility"]?.DeepClone() ?? false;
                    group["Objects"] = new JsonArray(visualMapped);
                    groupsOut.Add(group);
                    // This fails only when the same resolved element appears twice in the object
                    // list, for instance through two Refs to one object.
                    if (!objects.TryAdd(visual, (objectId, groupId)))
                        throw new InvalidDataException("JPRES XML v1 contains duplicate object references.");
                }
                outSlide["Groups"] = groupsOut;
                JsonArray actionsOut = [];
                int stepNumber = 0;
                foreach (XElement rawStep in Child(slide, "Animations")?.Elements() ?? [])
                {
                    Spend();
                    XElement step = Resolve(rawStep);
                    JsonObject outStep = NewDto("AnimationsGroup3DTO");
                    outStep["Uid"] = $"xml-v1-step-{slideNumber}-{++stepNumber}";
                    JsonArray actions = [];
                    foreach (XElement rawAction in Child(step, "AnimationActions")?.Elements() ?? [])
                    {
                        Spend();
                        XElement action = Resolve(rawAction);
                        // The type comes from the type attribute or, when there is none, from the
                        // element name.
                        string type = TypeName(action) ?? action.Name.LocalName;
                        if (type != "AnimationAction" && type != "PlayAnimationAction")
                            throw new InvalidDataException("JPRES XML v1 has an unsupported action type " + type + ".");
                        XElement? rawTarget = Child(action, "SlideObject")
                            ?? throw new InvalidDataException("JPRES XML v1 animation has a missing target.");
                        XElement target = Resolve(rawTarget);
                        if (!objects.TryGetValue(target, out var mapping))
                            throw new InvalidDataException("JPRES XML v1 animation references a missing object.");
                        // Play actions target the object Uid; all other actions target the Uid of
                        // the wrapping group.
                        JsonObject outAction = NewDto(type == "PlayAnimationAction" ? "PlayAnimationAction3DTO" : "AnimationAction3DTO");
                        outAction[type == "PlayAnimationAction" ? "SlideObjectUid" : "SlideGroupUid"] =
                            type == "PlayAnimationAction" ? mapping.ObjectId : mapping.GroupId;
                        // Without an Id, the action number is its 1-based position in the current
                        // step, so the third action of step 2 on slide 1 becomes
                        // "xml-v1-action-1-2-3".
                        outAction["Uid"] = Attribute(action, "Id") ?? $"xml-v1-action-{slideNumber}-{stepNumber}-{actions.Count + 1}";
                        // Missing or nil fields default to Mode "Show", Animation "None" and
                        // EasingFunction "CircleEase".
                        outAction["Mode"] = Leaf(Child(action, "Mode")) ?? "Show";
                        outAction["Animation"] = Leaf(Child(action, "Type")) ?? "None";
                        outAction["EasingFunction"] = Leaf(Child(action, "EasingFunction")) ?? "CircleEase";
                        actions.Add(outAction);
                    }
                    outStep["Actions"] = actions;
                    actionsOut.Add(outStep);
                }
                outSlide["Animations"] = actionsOut;
                slidesOut.Add(outSlide);
            }
            result["Slides"] = slidesOut;
            return result;
        }

        /// <summary>
        /// Recursively maps one element: nil gives null, collections give arrays, and a Structure
        /// field gives an array or a dictionary. Childless scalars go through Scalar, and
        /// everything else becomes an object keyed by child local names. Shape decisions use the
        /// raw element's name, the field name, while content and type come from the element reached
        /// after Ref resolution.
        /// </summary>
        private JsonNode? ConvertNode(XElement raw, int depth, bool legacy = false)
        {
            Spend(depth);
            XElement element = Resolve(raw);
            if (IsNil(element)) return null;
            // A Ref back to an element that is still being converted throws here. The finally
            // block removes the element, so sibling fields may still share it.
            if (!_active.Add(element)) throw new InvalidDataException("JPRES XML contains a reference cycle in its object graph.");
            try
            {
                string? type = TypeName(element);
                if (type is not null && !KnownTypes.Contains(type) && !(legacy && LegacyObjectTypes.ContainsKey(type)))
                    throw new InvalidDataException("JPRES XML has an unsupported type " + type + ".");
                XElement[] children = element.Elements().ToArray();
                // Apart from the listed field names, an element is an array only when it has
                // children, they all share one name, and that name ends in "DTO" and is not Key or
                // Value.
                if (CollectionFields.Contains(raw.Name.LocalName) || (children.Length > 0 && children.All(
                        child => child.Name.LocalName == children[0].Name.LocalName) &&
                        children[0].Name.LocalName != "Key" && children[0].Name.LocalName != "Value" &&
                        children[0].Name.LocalName.EndsWith("DTO", StringComparison.Ordinal)))
                {
                    JsonArray array = [];
                    foreach (XElement child in children) array.Add(ConvertNode(child, depth + 1, legacy));
                    return array;
                }
                if (raw.Name.LocalName == "Structure")
                {
                    // An empty Structure becomes an empty object, and a list of structure items
                    // stays an array for NormalizeStructure. Any other content is read as
                    // Key/Value entries, each value being a list of leaf strings.
                    if (children.Length == 0) return new JsonObject();
                    if (children[0].Name.LocalName == "ObjectsGroupsStructureItemDTO")
                    {
                        JsonArray values = [];
                        foreach (XElement child in children) values.Add(ConvertNode(child, depth + 1, legacy));
                        return values;
                    }
                    JsonObject dictionary = [];
                    foreach (XElement entry in children)
                    {
                        string key = Leaf(Child(entry, "Key")) ?? throw new InvalidDataException("JPRES XML dictionary has no key.");
                        if (dictionary.ContainsKey(key))
                            throw new InvalidDataException("JPRES XML dictionary contains a duplicate key.");
                        JsonArray values = [];
                        foreach (XElement value in Child(entry, "Value")?.Elements() ?? []) values.Add(Leaf(value));
                        dictionary[key] = values;
                    }
                    return dictionary;
                }
                // A childless element is a scalar when it declares a primitive type, or has no
                // type and a name that is primitive or not a known type. It is parsed with its
                // element name as field name and with the declared type, falling back to the
                // element name.
                if (children.Length == 0 && (type is "string" or "double" or "anyURI" or "int" or "float" or "boolean" or "bool" ||
                    type is null && (!KnownTypes.Contains(element.Name.LocalName) ||
                        element.Name.LocalName is "string" or "double" or "anyURI" or "int" or "float" or "boolean" or "bool")))
                    return Scalar(element.Name.LocalName, element.Value, type ?? element.Name.LocalName);
                JsonObject result = [];
                // The output type comes from the type attribute, or else from the element name
                // when that name is a known type; otherwise no "$type" is written.
                string? outputType = type ?? (KnownTypes.Contains(element.Name.LocalName) ? element.Name.LocalName : null);
                if (outputType is not null)
                    result["$type"] = DtoTypePrefix + outputType + ", Jalinga.Educulus.Core";
                foreach (XElement child in children)
                {
                    // A repeated child name throws instead of letting the later value overwrite
                    // the earlier one.
                    if (result.ContainsKey(child.Name.LocalName))
                        throw new InvalidDataException("JPRES XML contains duplicate field " + child.Name.LocalName + ".");
                    result[child.Name.LocalName] = ConvertNode(child, depth + 1, legacy);
                }
                NormalizeSpatialFields(result);
                return result;
            }
            finally
            {
                _active.Remove(element);
            }
        }

        /// <summary>
        /// The field name takes precedence over the declared type, so a name in BooleanFields is
        /// parsed as a boolean even when its type says string. Values that match no rule stay
        /// strings.
        /// </summary>
        private JsonNode? Scalar(string field, string value, string? declaredType)
        {
            _emittedCharacters += value.Length;
            if (_emittedCharacters > MaximumCharacters)
                throw new InvalidDataException("JPRES XML expanded graph exceeds the character limit.");
            if (BooleanFields.Contains(field) || declaredType is "boolean" or "bool")
            {
                // Accepts "true" or "false" in any case, or "1" or "0"; anything else, including
                // an empty string, throws.
                if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1") return true;
                if (value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0") return false;
                throw new InvalidDataException("JPRES XML has an invalid boolean in " + field + ".");
            }
            if (IntegerFields.Contains(field) || declaredType == "int")
            {
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                    throw new InvalidDataException("JPRES XML has an invalid integer in " + field + ".");
                return number;
            }
            return NumberFields.Contains(field) || declaredType is "double" or "float"
                ? ReadNumber(value, field)
                : value;
        }

        /// <summary>
        /// Follows Ref attributes until it reaches an element without one. Each hop counts toward
        /// the shared step limit, and a per-call visited set catches a cycle such as A → B → A.
        /// </summary>
        private XElement Resolve(XElement element)
        {
            if (Attribute(element, "Ref") is null) return element;
            HashSet<string> visited = [];
            while (Attribute(element, "Ref") is { } id)
            {
                if (++_referenceSteps > 1_000_000 || id.Length > 128)
                    throw new InvalidDataException("JPRES XML reference graph exceeds the work limit.");
                if (!visited.Add(id)) throw new InvalidDataException("JPRES XML contains a reference cycle.");
                if (!_references.TryGetValue(id, out XElement? target))
                    throw new InvalidDataException("JPRES XML reference is missing: " + id + ".");
                element = target;
            }
            return element;
        }

        /// <summary>
        /// Returns the text of an optional field after Ref resolution. A missing or nil field gives
        /// null, and the text length counts toward the emitted-character limit.
        /// </summary>
        private string? Leaf(XElement? element)
        {
            if (element is null) return null;
            element = Resolve(element);
            if (IsNil(element)) return null;
            string value = element.Value;
            _emittedCharacters += value.Length;
            if (_emittedCharacters > MaximumCharacters)
                throw new InvalidDataException("JPRES XML expanded graph exceeds the character limit.");
            return value;
        }

        /// <summary>
        /// Depth defaults to 0 for loop-level calls, which then count only toward the node total.
        /// </summary>
        private void Spend(int depth = 0)
        {
            if (depth > MaximumDepth || ++_convertedNodes > 200_000)
                throw new InvalidDataException("JPRES XML expanded graph exceeds its depth or node limit.");
        }

        /// <summary>
        /// Turns structure items into a dictionary from object Uid to the chain of nested group
        /// Uids given by ItemNums. For group "g" and ItemNums [2, 0, 1] the chain is "g:xml:2",
        /// "g:xml:2/0", "g:xml:2/0/1". Items without an object Uid are skipped, and an empty
        /// ItemNums gives an empty chain.
        /// </summary>
        private static JsonObject NormalizeStructure(JsonArray source, string groupId)
        {
            JsonObject destination = [];
            foreach (JsonObject item in source.OfType<JsonObject>())
            {
                string? objectId = String(item["SlideObjectUid"]);
                if (objectId is null) continue;
                JsonArray indexes = item["ItemNums"] as JsonArray ?? [];
                // A nil entry throws, so every index in the chain is a real integer.
                int[] nested = indexes.Select(node => node?.GetValue<int>() ?? throw new InvalidDataException("JPRES XML group structure contains a nil index.")).ToArray();
                JsonArray uids = [];
                for (int i = 1; i <= nested.Length; i++)
                    uids.Add(groupId + ":xml:" + string.Join('/', nested.Take(i)));
                if (destination.ContainsKey(objectId))
                    throw new InvalidDataException("JPRES XML group structure contains a duplicate object.");
                destination[objectId] = uids;
            }
            return destination;
        }

        /// <summary>
        /// Renames the legacy 3D surface type to its v3 name, then normalizes the three camera
        /// vectors and the two colors held directly on this object.
        /// </summary>
        private static void NormalizeSpatialFields(JsonObject obj)
        {
            string? type = String(obj["$type"]);
            if (type?.Contains(".Surface3DSlideObjectDTO,", StringComparison.Ordinal) == true)
                obj["$type"] = DtoTypePrefix + "Surface3DSlideObject3DTO, Jalinga.Educulus.Core";
            foreach (string name in new[] { "LookDirection", "UpDirection", "CameraPosition" })
            {
                if (obj[name] is not JsonObject vector) continue;
                vector["$type"] = DtoTypePrefix + "Point3DDTO, Jalinga.Educulus.Core";
                // The backing name is looked up first, then the plain axis name, and the number is
                // always written under the backing name.
                foreach ((string backing, string legacy) in new[] { ("_x", "X"), ("_y", "Y"), ("_z", "Z") })
                {
                    var value = FindField(vector, backing, legacy);
                    if (value is not null) vector[backing] = Number(value, backing, 0);
                }
            }
            foreach (string name in new[] { "Color1", "Color2" })
            {
                if (obj[name] is not JsonObject color) continue;
                color["$type"] = DtoTypePrefix + "ColorDTO, Jalinga.Educulus.Core";
                foreach (string channel in new[] { "A", "R", "G", "B" })
                {
                    // The linear Sc value is found under either spelling and stored under the Sc
                    // name before the byte channel is checked, because the byte fallback reads it
                    // there.
                    var scalar = FindField(color, "Sc" + channel, "_sc" + channel);
                    if (scalar is not null) color["Sc" + channel] = Number(scalar, "Sc" + channel, 0);
                    var byteField = FindField(color, channel, "_" + channel);
                    if (byteField is not null)
                    {
                        double number = Number(byteField, channel, 0);
                        // A byte must be a whole number from 0 to 255: 255.0 passes, while 255.5
                        // and 256 throw.
                        if (number is < 0 or > 255 || Math.Truncate(number) != number)
                            throw new InvalidDataException("JPRES XML has an invalid color byte in " + channel + ".");
                        color[channel] = (int)number;
                    }
                    else if (color["Sc" + channel] is { } sc)
                    {
                        // When only a linear Sc value exists, the byte comes from the sRGB
                        // transfer curve, and alpha stays linear. ScR 0.5 gives 1.055 ×
                        // 0.5^(1/2.4) − 0.055 ≈ 0.7354, × 255 ≈ 187.52, which rounds to 188. ScA
                        // 0.5 gives 127.5, which Math.Round takes to the even value 128.
                        double value = Number(sc, "Sc" + channel, 0);
                        double srgb = channel == "A" ? value : value <= 0.0031308 ? value * 12.92 : 1.055 * Math.Pow(value, 1 / 2.4) - 0.055;
                        color[channel] = (int)Math.Round(Math.Clamp(srgb, 0, 1) * 255);
                    }
                }
            }
        }

        /// <summary>
        /// Tries each name in turn over all keys, ignoring case. An earlier name in the list
        /// therefore wins over a later one, even when the later key comes first in the object.
        /// </summary>
        private static JsonNode? FindField(JsonObject value, params string[] names)
        {
            foreach (string name in names)
                foreach (var pair in value)
                    if (pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) return pair.Value;
            return null;
        }

        /// <summary>
        /// Only a JSON string value yields text; numbers, booleans, objects and null give null.
        /// </summary>
        private static string? String(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;

        /// <summary>
        /// A missing node gives the fallback, and a stored double is used directly. A string is
        /// parsed with ReadNumber; any other value is parsed from its JSON text, so an integer
        /// value is read from its digits.
        /// </summary>
        private static double Number(JsonNode? node, string field, double fallback)
        {
            if (node is null) return fallback;
            if (node is JsonValue value && value.TryGetValue(out double number)) return number;
            return node is JsonValue text && text.TryGetValue(out string? raw) ? ReadNumber(raw, field) : ReadNumber(node.ToJsonString(), field);
        }
    }

    /// <summary>
    /// The attribute is matched in any namespace; "true" in any case or "1" means nil, and any
    /// other value does not.
    /// </summary>
    private static bool IsNil(XElement element)
    {
        string? value = Attribute(element, "nil");
        return value is not null && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1");
    }

    private static JsonObject NewDto(string type) =>
        new() { ["$type"] = DtoTypePrefix + type + ", Jalinga.Educulus.Core" };

    /// <summary>
    /// Tries invariant culture first, then Russian culture so that a comma decimal separator works.
    /// "0.5" parses invariantly, while "0,5" fails there and parses as 0.5 on the second try.
    /// Infinity and NaN throw.
    /// </summary>
    private static double ReadNumber(string value, string field)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) &&
            !double.TryParse(value, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out number) ||
            !double.IsFinite(number))
            throw new InvalidDataException("JPRES XML has an invalid finite number in " + field + ".");
        return number;
    }
}
