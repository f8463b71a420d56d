/*
 * Supplies shared static item templates for the streaming settings panel's lists, and each
 * template shows an item as a single TextBlock. The converter-based templates pass the whole item
 * through one of the RecordSettingsConverters converters to produce its text. The property-based
 * templates read one named property from the item instead. Each template is built once when the
 * type initializes and is reused by every list that references it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class StreamingSettingsPanel : UserControl
{

    public static IDataTemplate StreamingProtocolItemTemplate { get; } =
        CreateConvertedTextTemplate(RecordSettingsConverters.StreamingProtocolConverter);

    public static IDataTemplate StreamingPlatformItemTemplate { get; } =
        CreateConvertedTextTemplate(RecordSettingsConverters.StreamingPlatformConverter);

    public static IDataTemplate DisplayNameItemTemplate { get; } =
        CreatePropertyTextTemplate("DisplayName");

    public static IDataTemplate ScaleFilterItemTemplate { get; } =
        CreateConvertedTextTemplate(RecordSettingsConverters.ScaleFilterConverter);

    public static IDataTemplate NameItemTemplate { get; } =
        CreatePropertyTextTemplate("Name");

    public static IDataTemplate EncoderItemTemplate { get; } =
        CreateConvertedTextTemplate(RecordSettingsConverters.EncoderConverter);

    public static IDataTemplate CodecItemTemplate { get; } =
        CreateConvertedTextTemplate(RecordSettingsConverters.CodecConverter);

    /// <summary>
    /// A Binding with no path binds to the data context, which is the item itself, so the converter
    /// receives the whole item. Both factory arguments are ignored.
    /// </summary>
    private static IDataTemplate CreateConvertedTextTemplate(IValueConverter converter) =>
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = converter }
        });

    /// <summary>
    /// The property name is looked up on each item when the binding runs, not checked when the code
    /// compiles.
    /// </summary>
    private static IDataTemplate CreatePropertyTextTemplate(string propertyName) =>
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(propertyName)
        });
}
