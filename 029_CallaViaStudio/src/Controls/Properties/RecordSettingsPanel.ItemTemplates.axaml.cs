/*
 * Builds, in code, the data templates that a record-settings panel uses to show its list and combo
 * entries. Each template is a static FuncDataTemplate whose factory ignores its arguments and
 * returns a new control bound to the item in its DataContext. A template either passes the whole
 * item through a converter or reads one named property. The audio-track template builds an
 * editable row that writes edits back to the item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class RecordSettingsPanel : UserControl
{
	/// <summary>
	/// The binding has no path, so the converter receives the item itself and returns its display
	/// text.
	/// </summary>
	private static readonly FuncDataTemplate<object> QualityPresetTemplate =
		new((_, _) => CreateConvertedText(RecordSettingsConverters.QualityPresetConverter));

	private static readonly FuncDataTemplate<object> ContainerFormatTemplate =
		new((_, _) => CreateConvertedText(RecordSettingsConverters.ContainerFormatConverter));

	/// <summary>
	/// The item's Resolution property is looked up by name at runtime against the DataContext.
	/// </summary>
	private static readonly FuncDataTemplate<object> ResolutionTemplate =
		new((_, _) => CreatePropertyText("Resolution"));

	private static readonly FuncDataTemplate<object> ScaleFilterTemplate =
		new((_, _) => CreateConvertedText(RecordSettingsConverters.ScaleFilterConverter));

	private static readonly FuncDataTemplate<object> PixelFormatTemplate =
		new((_, _) => CreatePropertyText("PixelFormat"));

	private static readonly FuncDataTemplate<object> EncoderTemplate =
		new((_, _) => CreateConvertedText(RecordSettingsConverters.EncoderConverter));

	private static readonly FuncDataTemplate<object> FrameRateTemplate =
		new((_, _) => CreatePropertyText("FrameRate"));

	private static readonly FuncDataTemplate<object> AudioBitrateTemplate =
		new((_, _) => CreatePropertyText("AudioBitrateKbps"));

	private static readonly FuncDataTemplate<object> AudioTrackTemplate =
		new((_, _) => CreateAudioTrackRow());

	/// <summary>
	/// A new TextBlock is made on each call, so each realized item gets its own control.
	/// </summary>
	private static Control CreateConvertedText(IValueConverter converter)
	{
		var textBlock = new TextBlock();
		textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = converter });
		return textBlock;
	}

	private static Control CreatePropertyText(string propertyName)
	{
		var textBlock = new TextBlock();
		textBlock.Bind(TextBlock.TextProperty, new Binding(propertyName));
		return textBlock;
	}

	private static Control CreateAudioTrackRow()
	{
		// Columns: the number is sized to its content, the name fills the remaining width, and the
		// language column is fixed at 100.
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*,100"),
			ColumnSpacing = 8,
			Margin = new Thickness(0, 2, 0, 2)
		};

		var numberText = new TextBlock();
		grid.Children.Add(numberText);
		Grid.SetColumn(numberText, 0);
		// StringFormat turns a track number of 2 into "#2".
		numberText.Bind(TextBlock.TextProperty, new Binding("AudioTrackNumber") { StringFormat = "#{0}" });
		numberText.VerticalAlignment = VerticalAlignment.Center;
		numberText.MinWidth = 28;
		// A dynamic resource binding makes the foreground follow later changes to MutedColor.
		numberText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor"));

		var nameBox = new TextBox();
		grid.Children.Add(nameBox);
		Grid.SetColumn(nameBox, 1);
		// TwoWay writes typed edits back to the item's AudioTrackName.
		nameBox.Bind(TextBox.TextProperty, new Binding("AudioTrackName") { Mode = BindingMode.TwoWay });
		nameBox.Bind(TextBox.PlaceholderTextProperty, new DynamicResourceExtension("RecordSettings_AudioTrackName"));
		nameBox.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension("RecordSettings_AudioTrackName"));
		nameBox.MinHeight = 44;
		nameBox.FontSize = 12;

		var languageBox = new ComboBox();
		grid.Children.Add(languageBox);
		Grid.SetColumn(languageBox, 2);
		// TwoWay stores the picked language in SelectedLanguage, and the choices come from the
		// static LanguageOptions list.
		languageBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedLanguage") { Mode = BindingMode.TwoWay });
		languageBox.ItemsSource = AudioTrackMetadataItem.LanguageOptions;
		languageBox.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension("RecordSettings_AudioTrackLanguage"));
		languageBox.MinHeight = 44;
		languageBox.FontSize = 12;

		return grid;
	}
}
