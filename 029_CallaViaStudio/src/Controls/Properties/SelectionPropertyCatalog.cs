/*
 * Builds the list of property editors shown for a selected canvas element, chosen by its element
 * type. For sends each type to one builder, which assembles SelectionPropertyField entries through
 * the generic factories in this class. Each field carries three delegates: an applicability test
 * on the element, a reader returning the value plus a "mixed" flag, and a writer that changes the
 * element's properties object. Each factory also attaches animation metadata found under
 * "Properties." plus the field id. Most text fields go through RunField, which reads and formats
 * every run of the text as well as the base properties. Every call to For builds new field
 * objects.
 */
using Avalonia.Media;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Helpers;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Holds no state, so each builder call creates its field objects and delegates afresh.
/// </summary>
internal static class SelectionPropertyCatalog
{
    /// <summary>
    /// Lists the same ten types that For handles explicitly, so the two must be kept in step; any
    /// other type gets an empty list from For's default arm.
    /// </summary>
    internal static bool Supports(ElementType type) => type is ElementType.Shape or ElementType.Image or ElementType.Video or ElementType.Text or ElementType.Gif or ElementType.Drawing or ElementType.Geometric or ElementType.Line or ElementType.Arrow or ElementType.Polyline;

    internal static IReadOnlyList<SelectionPropertyField> For(ElementType type)
    {
        // Shape shares MediaFields with Video but gets no Stretch choice there. Drawing only gets
        // stroke settings.
        return type switch
        {
            ElementType.Text => TextFields(type),
            ElementType.Geometric or ElementType.Line or ElementType.Arrow or ElementType.Polyline => GeometricFields(type),
            ElementType.Drawing => StrokeFields(type),
            ElementType.Image or ElementType.Gif => ImageFields(type),
            ElementType.Video or ElementType.Shape => MediaFields(type),
            _ => []
        };
    }

    /// <summary>
    /// The general factory the others build on. A field applies only when the element's type equals
    /// the builder's type exactly and its Properties is a TProperties. With geometry set, locked
    /// elements are excluded. The optional applicable predicate is then checked. The reader and
    /// writer cast Properties without checking, so they rely on the applicability test having
    /// passed. Mixed defaults to false when no predicate is given.
    /// </summary>
    private static SelectionPropertyField<T> Field<TProperties, T>(
        ElementType type, string id, string label, SelectionPropertyEditorKind kind,
        Func<TProperties, T> read, Action<TProperties, T> write,
        Func<TProperties, bool>? applicable = null, Func<TProperties, bool>? mixed = null,
        bool geometry = false, string? animationMember = null)
        where TProperties : IElementProperties =>
        new(id, label, kind, element =>
            element.Type == type && element.Properties is TProperties properties
            && (!geometry || !element.IsLocked) && (applicable?.Invoke(properties) ?? true),
            element => (read((TProperties)element.Properties), mixed?.Invoke((TProperties)element.Properties) ?? false),
            (element, value) => write((TProperties)element.Properties, value))
        {
            // animationMember replaces the id only for this lookup; for example, id "Color" is
            // looked up as "Properties.Color".
            Animation = AnimatableProperties.Find(type, "Properties." + (animationMember ?? id))
        };

    /// <summary>
    /// Repeats Field's applicability and reader logic but fixes the editor kind to Number and adds
    /// range hints. These default to 0 through 10000 in steps of 1.
    /// </summary>
    private static SelectionPropertyField<double> Number<TProperties>(
        ElementType type, string id, string label, Func<TProperties, double> read, Action<TProperties, double> write,
        double minimum = 0, double maximum = 10000, double increment = 1,
        Func<TProperties, bool>? applicable = null, Func<TProperties, bool>? mixed = null, bool geometry = false)
        where TProperties : IElementProperties =>
        new(id, label, SelectionPropertyEditorKind.Number,
            element => element.Type == type && element.Properties is TProperties p
                && (!geometry || !element.IsLocked) && (applicable?.Invoke(p) ?? true),
            element => (read((TProperties)element.Properties), mixed?.Invoke((TProperties)element.Properties) ?? false),
            (element, value) => write((TProperties)element.Properties, value))
        {
            Animation = AnimatableProperties.Find(type, "Properties." + id),
            Minimum = minimum,
            Maximum = maximum,
            Increment = increment
        };

    /// <summary>
    /// The parameter order differs from Number: applicable comes before geometry, and mixed comes
    /// last. Callers therefore pass geometry and mixed by name.
    /// </summary>
    private static SelectionPropertyField<T> Choice<TProperties, T>(
        ElementType type, string id, string label, Func<TProperties, T> read, Action<TProperties, T> write,
        SelectionPropertyChoice[] choices, Func<TProperties, bool>? applicable = null, bool geometry = false,
        Func<TProperties, bool>? mixed = null)
        where TProperties : IElementProperties =>
        new(id, label, SelectionPropertyEditorKind.Choice,
            element => element.Type == type && element.Properties is TProperties p
                && (!geometry || !element.IsLocked) && (applicable?.Invoke(p) ?? true),
            element => (read((TProperties)element.Properties), mixed?.Invoke((TProperties)element.Properties) ?? false),
            (element, value) => write((TProperties)element.Properties, value))
        {
            Animation = AnimatableProperties.Find(type, "Properties." + id),
            Choices = choices
        };

    /// <summary>
    /// Goes through Field with geometry left false, so toggles stay applicable on locked elements.
    /// </summary>
    private static SelectionPropertyField<bool> Toggle<TProperties>(
        ElementType type, string id, string label, Func<TProperties, bool> read,
        Action<TProperties, bool> write, Func<TProperties, bool>? applicable = null,
        Func<TProperties, bool>? mixed = null)
        where TProperties : IElementProperties =>
        Field(type, id, label, SelectionPropertyEditorKind.Boolean, read, write, applicable, mixed);

    /// <summary>
    /// Also leaves geometry false, so text entries stay editable on locked elements.
    /// </summary>
    private static SelectionPropertyField<string> Text<TProperties>(
        ElementType type, string id, string label, Func<TProperties, string> read, Action<TProperties, string> write,
        Func<TProperties, bool>? applicable = null, Func<TProperties, bool>? mixed = null)
        where TProperties : IElementProperties =>
        Field(type, id, label, SelectionPropertyEditorKind.Text, read, write, applicable, mixed);

    /// <summary>
    /// Rebuilt on every access by projecting each stretch option's Value and Display into a choice.
    /// </summary>
    private static SelectionPropertyChoice[] StretchChoices =>
        DomainConverters.StretchOptions.Select(option => new SelectionPropertyChoice(option.Value, option.Display)).ToArray();

    /// <summary>
    /// An unparseable or null-free malformed string reads as Transparent instead of failing. The
    /// writers store v.ToString(), the Avalonia text form of the color.
    /// </summary>
    private static Color ParseColor(string value)
    {
        return Color.TryParse(value, out Color color) ? color : Colors.Transparent;
    }

    /// <summary>
    /// Fields for freehand drawings. Thickness moves in half-unit steps and is the only one hidden
    /// on locked elements.
    /// </summary>
    private static IReadOnlyList<SelectionPropertyField> StrokeFields(ElementType type) => [
        Field<StrokeProperties,Color>(type,"Color","Color",SelectionPropertyEditorKind.Color,p=>ParseColor(p.ColorHex),(p,v)=>p.ColorHex=v.ToString()),
        Number<StrokeProperties>(type,"Thickness","DrawingLineThickness",p=>p.Thickness,(p,v)=>p.Thickness=(float)v,0,10000,.5,geometry:true),
        Toggle<StrokeProperties>(type,"EnableSmoothing","EnableSmoothDrawing",p=>p.EnableSmoothing,(p,v)=>p.EnableSmoothing=v)
    ];

    /// <summary>
    /// Line and Arrow count as linear. Polyline takes the non-linear branch, so it gets fill
    /// settings but no shape-kind choice.
    /// </summary>
    private static IReadOnlyList<SelectionPropertyField> GeometricFields(ElementType type)
    {
        bool linear=type is ElementType.Line or ElementType.Arrow;
        // Both branches start with the outline color and thickness stored in ColorHex and
        // Thickness.
        List<SelectionPropertyField> fields=[
            Field<GeometricProperties,Color>(type,"Color","GeometricOutlineColor",SelectionPropertyEditorKind.Color,p=>ParseColor(p.ColorHex),(p,v)=>p.ColorHex=v.ToString()),
            Number<GeometricProperties>(type,"Thickness","GeometricOutlineThickness",p=>p.Thickness,(p,v)=>p.Thickness=(float)v,0,10000,.5,geometry:true)
        ];
        if(!linear){
            // Removes Polyline and Free from the shape kinds. Distinct drops repeated values that
            // Enum.GetValues returns for aliased names. Each label key is "GeometricShape" plus
            // the enum name, for example "GeometricShapeRectangle".
            if(type!=ElementType.Polyline)fields.Add(Choice<GeometricProperties,GeometricShapeKind>(type,"ShapeKind","GeometricShapeKind",p=>p.ShapeKind,(p,v)=>p.ShapeKind=v,
                Enum.GetValues<GeometricShapeKind>().Distinct().Where(value=>value is not (GeometricShapeKind.Polyline or GeometricShapeKind.Free)).Select(value=>new SelectionPropertyChoice(value,"GeometricShape"+value.ToString())).ToArray(),geometry:true));
            // Fill toggle and fill color pass no geometry flag, so they remain editable when the
            // element is locked.
            fields.Add(Toggle<GeometricProperties>(type,"IsNoFill","GeometricNoFill",p=>p.IsNoFill,(p,v)=>p.IsNoFill=v));
            fields.Add(Field<GeometricProperties,Color>(type,"Fill","GeometricFillColor",SelectionPropertyEditorKind.Color,p=>ParseColor(p.FillColorHex),(p,v)=>p.FillColorHex=v.ToString()));
            // Offered only for Geometric elements, with range hints of 0 to 0.5 in steps of 0.01.
            // It applies only while ShapeKind is Rectangle or RoundedRectangle, so for any other
            // shape kind the field is not applicable.
            if(type==ElementType.Geometric)fields.Add(Number<GeometricProperties>(type,"CornerRadius","GeometricCornerRadius",p=>p.CornerRadius,(p,v)=>p.CornerRadius=v,0,.5,.01,p=>p.ShapeKind is GeometricShapeKind.Rectangle or GeometricShapeKind.RoundedRectangle,geometry:true));
        }else{
            // A second outline stored in the LineOutline properties. It reuses the outline color
            // label but has its own id, which also sets its animation lookup key.
            fields.Add(Field<GeometricProperties,Color>(type,"LineOutlineColorHex","GeometricOutlineColor",SelectionPropertyEditorKind.Color,p=>ParseColor(p.LineOutlineColorHex),(p,v)=>p.LineOutlineColorHex=v.ToString()));
            fields.Add(Number<GeometricProperties>(type,"LineOutlineThickness","GeometricOutlineThickness",p=>p.LineOutlineThickness,(p,v)=>p.LineOutlineThickness=(float)v,0,10000,1,geometry:true));
            // Routing and style labels share the "GeometricLine" prefix plus the enum name.
            fields.Add(Choice<GeometricProperties,GeometricLineRouting>(type,"LineRouting","GeometricLineRouting",p=>p.LineRouting,(p,v)=>p.LineRouting=v,Enum.GetValues<GeometricLineRouting>().Distinct().Select(value=>new SelectionPropertyChoice(value,"GeometricLine"+value.ToString())).ToArray(),geometry:true));
            fields.Add(Choice<GeometricProperties,GeometricLineStyle>(type,"LineStyle","GeometricLineStyle",p=>p.LineStyle,(p,v)=>p.LineStyle=v,Enum.GetValues<GeometricLineStyle>().Distinct().Select(value=>new SelectionPropertyChoice(value,"GeometricLine"+value.ToString())).ToArray(),geometry:true));
            // Start and end both offer the four endings from EndingChoices.
            fields.Add(Choice<GeometricProperties,GeometricLineEnding>(type,"StartEnding","GeometricLineStartPart",p=>p.StartEnding,(p,v)=>p.StartEnding=v,EndingChoices,geometry:true));
            fields.Add(Choice<GeometricProperties,GeometricLineEnding>(type,"EndEnding","GeometricLineEndPart",p=>p.EndEnding,(p,v)=>p.EndEnding=v,EndingChoices,geometry:true));
            // Roughness has a much narrower range of 0 to 10, in steps of 0.1.
            fields.Add(Number<GeometricProperties>(type,"Roughness","GeometricLineRoughness",p=>p.Roughness,(p,v)=>p.Roughness=(float)v,0,10,.1,geometry:true));
            // Each callout text applies only while that end has a callout, checked through
            // HasStartCallout or HasEndCallout.
            fields.Add(Text<GeometricProperties>(type,"StartCalloutText","GeometricStartCalloutText",p=>p.StartCalloutText,(p,v)=>p.StartCalloutText=v,p=>p.HasStartCallout));
            fields.Add(Text<GeometricProperties>(type,"EndCalloutText","GeometricEndCalloutText",p=>p.EndCalloutText,(p,v)=>p.EndCalloutText=v,p=>p.HasEndCallout));
            // The callout font settings apply while HasCallout is true.
            fields.Add(Field<GeometricProperties,string>(type,"CalloutFontFamily","FontFamily",SelectionPropertyEditorKind.FontFamily,p=>p.CalloutFontFamily,(p,v)=>p.CalloutFontFamily=v,p=>p.HasCallout));
            fields.Add(Number<GeometricProperties>(type,"CalloutFontSize","FontSize",p=>p.CalloutFontSize,(p,v)=>p.CalloutFontSize=(float)v,1,10000,1,p=>p.HasCallout,geometry:true));
            // Weight moves in steps of 100 between 100 and 900 and is truncated to int on write.
            fields.Add(Number<GeometricProperties>(type,"CalloutFontWeight","FontWeight",p=>p.CalloutFontWeight,(p,v)=>p.CalloutFontWeight=(int)v,100,900,100,p=>p.HasCallout,geometry:true));
            fields.Add(Field<GeometricProperties,Color>(type,"CalloutColorHex","Color",SelectionPropertyEditorKind.Color,p=>ParseColor(p.CalloutColorHex),(p,v)=>p.CalloutColorHex=v.ToString(),p=>p.HasCallout));
        }
        // Shadow settings are added for every geometric type. The toggle writes through
        // GeometricPropertiesPanel.SetShadowEnabled rather than setting the property directly.
        fields.Add(Toggle<GeometricProperties>(type,"HasShadow","GeometricShadow",p=>p.HasShadow,GeometricPropertiesPanel.SetShadowEnabled));
        // Reads the four stored channels as one color. Writes them inside a batch so all four
        // changes are grouped. Alpha is raised to at least 1, so a picked alpha of 0 is stored as
        // 1.
        fields.Add(Field<GeometricProperties,Color>(type,"ShadowColor","GeometricShadowColor",SelectionPropertyEditorKind.Color,p=>Color.FromArgb(p.ShadowA,p.ShadowR,p.ShadowG,p.ShadowB),(p,v)=>{using var batch=p.BeginBatch();p.ShadowR=v.R;p.ShadowG=v.G;p.ShadowB=v.B;p.ShadowA=Math.Max((byte)1,v.A);},p=>p.HasShadow));
        fields.Add(Number<GeometricProperties>(type,"ShadowBlur","GeometricShadowBlur",p=>p.ShadowBlur,(p,v)=>p.ShadowBlur=(float)v,0,10000,1,p=>p.HasShadow,geometry:true));
        // The offsets accept negative values, from -10000 to 10000.
        fields.Add(Number<GeometricProperties>(type,"ShadowDx","GeometricShadowDx",p=>p.ShadowDx,(p,v)=>p.ShadowDx=(float)v,-10000,10000,1,p=>p.HasShadow,geometry:true));
        fields.Add(Number<GeometricProperties>(type,"ShadowDy","GeometricShadowDy",p=>p.ShadowDy,(p,v)=>p.ShadowDy=(float)v,-10000,10000,1,p=>p.HasShadow,geometry:true));
        return fields;
    }

    /// <summary>
    /// Rebuilt on each access. RightArrow reuses the arrow tool's label key.
    /// </summary>
    private static SelectionPropertyChoice[] EndingChoices=>[new(GeometricLineEnding.None,"GeometricNoArrowhead"),new(GeometricLineEnding.RightArrow,"ToolArrow"),new(GeometricLineEnding.OpenArrow,"GeometricOpenArrowhead"),new(GeometricLineEnding.Callout,"GeometricCallout")];

    /// <summary>
    /// Fields for Image and Gif, none of which is hidden on locked elements. Autoplay and Loop
    /// apply only while IsAnimatedSource is true. The zoom limits apply only while EnableImageMap
    /// is true, with range hints of 1 to 20 in steps of 0.1.
    /// </summary>
    private static IReadOnlyList<SelectionPropertyField> ImageFields(ElementType type) => [
        Choice<ImageProperties,int>(type,"Stretch","Stretch",p=>p.Stretch,(p,v)=>p.Stretch=v,StretchChoices),
        Choice<ImageProperties,bool>(type,"UseNearestNeighbor","Image_ScalingFilter",p=>p.UseNearestNeighbor,(p,v)=>p.UseNearestNeighbor=v,[new(false,"Image_ScalingSmooth"),new(true,"Image_ScalingNearest")]),
        Toggle<ImageProperties>(type,"Autoplay","VideoAutoplay",p=>p.Autoplay,(p,v)=>p.Autoplay=v,p=>p.IsAnimatedSource),
        Toggle<ImageProperties>(type,"Loop","MediaLoop",p=>p.Loop,(p,v)=>p.Loop=v,p=>p.IsAnimatedSource),
        Toggle<ImageProperties>(type,"EnableImageMap","EnableImageInteractiveZoom",p=>p.EnableImageMap,(p,v)=>p.EnableImageMap=v),
        Number<ImageProperties>(type,"MinZoom","ImageMinZoom",p=>p.MinZoom,(p,v)=>p.MinZoom=v,1,20,.1,p=>p.EnableImageMap),
        Number<ImageProperties>(type,"MaxZoom","ImageMaxZoom",p=>p.MaxZoom,(p,v)=>p.MaxZoom=v,1,20,.1,p=>p.EnableImageMap)
    ];

    /// <summary>
    /// Autoplay and Loop for both Video and Shape elements.
    /// </summary>
    private static IReadOnlyList<SelectionPropertyField> MediaFields(ElementType type)
    {
        List<SelectionPropertyField> fields = [
            Toggle<MediaProperties>(type,"Autoplay","VideoAutoplay",p=>p.Autoplay,(p,v)=>p.Autoplay=v),
            Toggle<MediaProperties>(type,"Loop","MediaLoop",p=>p.Loop,(p,v)=>p.Loop=v)
        ];
        // Stretch is stored as an int and is offered only for Video.
        if (type == ElementType.Video) fields.Add(Choice<MediaProperties, int>(type, "Stretch", "Stretch", p => p.Stretch, (p, v) => p.Stretch = v, StretchChoices));
        return fields;
    }

    /// <summary>
    /// Run-based fields read the value across all runs and write both the base value and every run.
    /// Setting FontSize also replaces the size of each paragraph whose FontSize is above 0. A
    /// weight of 700 or more sets Bold on the runs, so 600 leaves it false. Setting italic clears
    /// the run's FontSlant, and setting a slant clears Italic and ItalicOverride. Run colors are
    /// written as #RRGGBBAA. HAlign reads as mixed when any paragraph with an alignment of 0 or
    /// more differs from HAlign. ClearFormatting always reads false and clears the formatting of
    /// the whole text.
    /// </summary>
    private static IReadOnlyList<SelectionPropertyField> TextFields(ElementType type) =>
    [
        RunField<string>(type,"FontFamily","FontFamily",SelectionPropertyEditorKind.FontFamily,p=>p.FontFamily,(p,r)=>string.IsNullOrWhiteSpace(r.FontFamily)?p.FontFamily:r.FontFamily,(p,v)=>p.FontFamily=v,(r,v)=>r with{FontFamily=v}),
        RunField<double>(type,"FontSize","FontSize",SelectionPropertyEditorKind.Number,p=>p.FontSize,(p,r)=>r.FontSize??p.FontSize,(p,v)=>{p.FontSize=(float)v;if(p.Paragraphs is not null)p.SetParagraphs(p.Paragraphs.Select(paragraph=>paragraph.FontSize>0f?paragraph with{FontSize=(float)v}:paragraph).ToArray());},(r,v)=>r with{FontSize=(float)v},1),
        RunField<double>(type,"FontWeight","FontWeight",SelectionPropertyEditorKind.Number,p=>p.FontWeight,(p,r)=>r.ResolveWeight(p.FontWeight),(p,v)=>p.FontWeight=(int)v,(r,v)=>r with{FontWeight=(int)v,Bold=v>=700},100,900,100),
        RunField<bool>(type,"IsItalic","Italic",SelectionPropertyEditorKind.Boolean,p=>p.IsItalic,(p,r)=>r.ResolveItalic(p.IsItalic),(p,v)=>p.IsItalic=v,(r,v)=>r with{Italic=v,ItalicOverride=v,FontSlant=null}),
        RunField<TextFontSlant>(type,"FontSlant","RichTextFontSlant",SelectionPropertyEditorKind.Choice,p=>p.FontSlant,(p,r)=>r.ResolveSlant(p.FontSlant),(p,v)=>p.FontSlant=v,(r,v)=>r with{FontSlant=v,Italic=false,ItalicOverride=null},
            choices:[new(TextFontSlant.Normal,"RichTextSlantNormal"),new(TextFontSlant.Italic,"Italic"),new(TextFontSlant.Oblique,"RichTextSlantOblique")]),
        RunField<bool>(type,"IsUnderline","Underline",SelectionPropertyEditorKind.Boolean,p=>p.IsUnderline,(p,r)=>r.ResolveUnderline(p.IsUnderline),(p,v)=>p.IsUnderline=v,(r,v)=>r with{Underline=v,UnderlineOverride=v}),
        RunField<bool>(type,"IsStrikethrough","Strikethrough",SelectionPropertyEditorKind.Boolean,p=>p.IsStrikethrough,(p,r)=>r.ResolveStrikethrough(p.IsStrikethrough),(p,v)=>p.IsStrikethrough=v,(r,v)=>r with{Strikethrough=v}),
        RunField<Color>(type,"Color","Color",SelectionPropertyEditorKind.Color,p=>Color.FromArgb(p.ColorA,p.ColorR,p.ColorG,p.ColorB),(p,r)=>RunColor(r,Color.FromArgb(p.ColorA,p.ColorR,p.ColorG,p.ColorB)),(p,c)=>p.SetColor(c.R,c.G,c.B,c.A),(r,c)=>r with{ColorHex=$"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}"}),
        Field<TextProperties,Color>(type,"BackgroundColor","TextBackgroundColor",SelectionPropertyEditorKind.Color,p=>Color.FromArgb(p.BackgroundColorA,p.BackgroundColorR,p.BackgroundColorG,p.BackgroundColorB),(p,c)=>p.SetBackgroundColor(c.R,c.G,c.B,c.A),p=>EditableText(p)),
        Choice<TextProperties,int>(type,"HAlign","TextHAlign",p=>p.HAlign,(p,v)=>p.HAlign=v,[new(0,"TextAlignLeft"),new(1,"TextAlignCenter"),new(2,"TextAlignRight")],
            p=>EditableText(p),mixed:p=>p.Paragraphs?.Any(paragraph=>paragraph.Alignment>=0&&paragraph.Alignment!=p.HAlign)==true),
        Choice<TextProperties,int>(type,"VAlign","TextVAlign",p=>p.VAlign,(p,v)=>p.VAlign=v,[new(0,"TextVAlignTop"),new(1,"TextVAlignMiddle"),new(2,"TextVAlignBottom")],p=>EditableText(p)),
        Choice<TextProperties,int>(type,"ListType","ListType",p=>p.ListType,(p,v)=>p.ListType=v,[new(0,"ListType_None"),new(1,"ListType_Bulleted"),new(2,"ListType_Numbered")],
            p=>EditableText(p),mixed:p=>p.ParagraphListTypes?.Any(value=>value!=p.ListType)==true),
        Number<TextProperties>(type,"LineSpacing","TextLineSpacing",p=>p.LineSpacing,(p,v)=>p.LineSpacing=(float)v,-10000,10000,1,p=>EditableText(p),geometry:false),
        RunField<double>(type,"LetterSpacing","TextLetterSpacing",SelectionPropertyEditorKind.Number,p=>p.LetterSpacing,(p,r)=>r.LetterSpacing??p.LetterSpacing,(p,v)=>p.LetterSpacing=(float)v,(r,v)=>r with{LetterSpacing=(float)v},-100,500,.1),
        Toggle<TextProperties>(type,"UseCustomLineHeight","TextCustomLineHeight",p=>p.UseCustomLineHeight,(p,v)=>p.UseCustomLineHeight=v,p=>EditableText(p)),
        Number<TextProperties>(type,"CustomLineHeightFactor","TextLineHeightFactor",p=>p.CustomLineHeightFactor,(p,v)=>p.CustomLineHeightFactor=(float)v,.5,3,.1,p=>EditableText(p)),
        Toggle<TextProperties>(type,"WrapEnabled","TextWrapping",p=>p.WrapEnabled,(p,v)=>p.WrapEnabled=v,p=>EditableText(p)),
        Choice<TextProperties,TextAutoFit>(type,"AutoFit","TextOverflow",p=>p.AutoFit,(p,v)=>p.AutoFit=v,[new(TextAutoFit.None,"TextOverflow"),new(TextAutoFit.ShrinkToFit,"TextShrinkToFit")],p=>EditableText(p)),
        Choice<TextProperties,int>(type,"ScrollbarMode","ElementScrollbars",p=>p.ScrollbarMode,(p,v)=>p.ScrollbarMode=v,[new(0,"ElementScrollbarsAuto"),new(1,"ElementScrollbarsShow"),new(2,"ElementScrollbarsHide")],p=>EditableText(p)),
        Field<TextProperties,bool>(type,"ClearFormatting","RichTextClearFormatting",SelectionPropertyEditorKind.Action,p=>false,(p,a)=>p.ClearRangeFormatting(0,p.Text.Length),p=>EditableText(p))
    ];

    /// <summary>
    /// Every text field depends on this check: RunField tests RequiresReplacementFont directly, and
    /// the other text fields pass this as their applicable predicate.
    /// </summary>
    private static bool EditableText(TextProperties properties)
        => !properties.RequiresReplacementFont;

    /// <summary>
    /// Gated only by type, TextProperties and the replacement-font check. IsLocked is not
    /// consulted. The fallback supplies the value when the text has no characters.
    /// </summary>
    private static SelectionPropertyField<T> RunField<T>(
        ElementType type, string id, string label, SelectionPropertyEditorKind kind,
        Func<TextProperties,T> fallback, Func<TextProperties,TextRun,T> read, Action<TextProperties,T> writeBase,
        Func<TextRun,T,TextRun> format, double minimum = 0, double maximum = 10000, double increment = 1,
        SelectionPropertyChoice[]? choices = null)
        => new(id,label,kind,
            element=>element.Type==type&&element.Properties is TextProperties properties&&!properties.RequiresReplacementFont,
            element=>{var properties=(TextProperties)element.Properties;
                // Empty text has no runs to read, so the base value is returned as not mixed.
                // Otherwise GetRangeValue combines each run's resolved value over the whole text.
                return properties.Text.Length!=0
                    ?properties.GetRangeValue(0,properties.Text.Length,run=>read(properties,run))
                    :(fallback(properties),false);},
            (element,value)=>{var properties=(TextProperties)element.Properties;using var batch=properties.BeginBatch();
                // The base value is written first, then every run over the full text length is
                // reformatted with the new value.
                writeBase(properties,value);properties.FormatRange(0,properties.Text.Length,run=>format(run,value));})
        {Animation=AnimatableProperties.Find(type,"Properties."+id),Minimum=minimum,Maximum=maximum,Increment=increment,Choices=choices??[]};

    /// <summary>
    /// Resolves a run's color, using the element's base color when the run has none or its string
    /// cannot be parsed.
    /// </summary>
    private static Color RunColor(TextRun run,Color fallback)
    {
        string? value=run.ColorHex;
        // Runs store #RRGGBBAA, while Avalonia reads nine-character hex as #AARRGGBB, so alpha is
        // moved to the front; for example, "#11223344" becomes "#44112233".
        if(value is null)return fallback;if(value.Length==9&&value[0]=='#')value="#"+value.Substring(7,2)+value.Substring(1,6);
        return Color.TryParse(value,out Color color)?color:fallback;
    }
}
