/*
 * Builds the AI generation wizard window in code: its size, the theme-picker styles, and four step
 * panels whose visibility follows bindings to the data context. Named controls are stored in
 * fields and registered in a name scope that is completed after the tree is built.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.ViewModels.AiGeneration;
using Avalonia.Input;

namespace CallaVia.Studio.Controls.Dialogs
{
	public partial class AiGenerationWizardWindow : Window
	{
		private ScrollViewer InputScrollViewer;
		private ComboBox ModePicker;
		private Border SpeakerZonePanel;
		private ComboBox SpeakerPositionPicker;
		private Slider SpeakerWidthSlider;
		private Border SpeakerZonePreview;
		private Button PrimaryButton;
		private TextBox ReferenceUrlsTextBox;

		/// <summary>
		/// Each call creates a new extension, so every property bound through it follows later
		/// changes to the resource under that key.
		/// </summary>
		private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

		private void InitializeComponent()
		{
			var nameScope = new NameScope();

			Name = "WizardRoot";
			nameScope.Register("WizardRoot", this);
			this[!TitleProperty] = Resource("AiGen_Title");
			Width = 920;
			Height = 760;
			MinWidth = 720;
			MinHeight = 620;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			ShowInTaskbar = false;

			Styles.Add(new Style(x => x.OfType<ListBox>().Class("theme-picker"))
			{
				Setters =
				{
					new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
					new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
					new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
				}
			});
			Styles.Add(new Style(x => x.OfType<ListBox>().Class("theme-picker").Descendant().OfType<ListBoxItem>())
			{
				Setters =
				{
					new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
					new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12)),
					new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
				}
			});
			Styles.Add(new Style(x => x.OfType<Border>().Class("theme-card"))
			{
				Setters =
				{
					new Setter(Border.BorderBrushProperty, Resource("BorderColor")),
					new Setter(Border.BorderThicknessProperty, new Thickness(1)),
					new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
					new Setter(Border.BackgroundProperty, Resource("CardBackgroundColor")),
				}
			});
			Styles.Add(new Style(x => x.OfType<ListBox>().Class("theme-picker").Descendant().OfType<ListBoxItem>().Class(":pointerover").Descendant().OfType<Border>().Class("theme-card"))
			{
				Setters =
				{
					new Setter(Border.BorderBrushProperty, Resource("MutedColor")),
				}
			});
			Styles.Add(new Style(x => x.OfType<ListBox>().Class("theme-picker").Descendant().OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Border>().Class("theme-card"))
			{
				Setters =
				{
					new Setter(Border.BorderBrushProperty, Resource("PrimaryColor")),
					new Setter(Border.BorderThicknessProperty, new Thickness(2)),
				}
			});

			var addFilesButton = new Button
			{
				[!ContentControl.ContentProperty] = Resource("AiGen_AddFiles"),
				MinHeight = 40,
				[!InputElement.IsEnabledProperty] = new Binding("CanAcceptReferences"),
			};
			addFilesButton.Click += OnPickFiles;

			var referenceUrlBox = ReferenceUrlsTextBox = new TextBox
			{
				[Grid.ColumnProperty] = 1,
				[!TextBox.TextProperty] = new Binding("ReferenceUrl"),
				[!TextBox.PlaceholderTextProperty] = Resource("AiGen_Url_Placeholder"),
				[!AutomationProperties.NameProperty] = Resource("AiGen_Url_Input_Name"),
				[!InputElement.IsEnabledProperty] = new Binding("CanAcceptReferences"),
				MinHeight = 40,
			};
			referenceUrlBox.PastingFromClipboard += OnReferenceUrlPastingFromClipboard;

			var themePicker = new ListBox
			{
				[!ItemsControl.ItemsSourceProperty] = new Binding("Themes"),
				[!SelectingItemsControl.SelectedValueProperty] = new Binding("SelectedThemeId"),
				SelectedValueBinding = new Binding("Id"),
				ItemsPanel = new FuncTemplate<Panel>(BuildThemeItemsPanel),
				ItemTemplate = new FuncDataTemplate<ThemeOption>((_, _) => BuildThemeCard()),
			};
			themePicker.Classes.Add("theme-picker");
			themePicker.AddHandler(Control.RequestBringIntoViewEvent, new EventHandler<RoutedEventArgs>(OnThemeRequestBringIntoView));

			var closeButton = new Button
			{
				[Grid.ColumnProperty] = 2,
				[!ContentControl.ContentProperty] = Resource("AiGen_Close"),
				[!Visual.IsVisibleProperty] = new Binding("IsDoneStep"),
				MinHeight = 44,
			};
			closeButton.Click += OnClose;

			SpeakerWidthSlider = new Slider
			{
				Name = "SpeakerWidthSlider",
				Minimum = 0.4,
				Maximum = 0.7,
				SmallChange = 0.01,
				LargeChange = 0.05,
				TickFrequency = 0.01,
				IsSnapToTickEnabled = true,
				[!RangeBase.ValueProperty] = new Binding("SpeakerWidthPct"),
			};
			SliderReset.SetDefaultValue(SpeakerWidthSlider, 0.4);

			PrimaryButton = new Button
			{
				[Grid.ColumnProperty] = 3,
				Name = "PrimaryButton",
				MinHeight = 44,
				IsDefault = true,
			};
			PrimaryButton.Classes.Add("accent");

			Content = new Grid
			{
				Margin = new Thickness(24),
				RowDefinitions = new RowDefinitions("Auto,*,Auto"),
				RowSpacing = 18,
				Children =
				{
					new StackPanel
					{
						[Grid.RowProperty] = 0,
						Spacing = 4,
						Children =
						{
							new TextBlock
							{
								[!TextBlock.TextProperty] = Resource("AiGen_Title"),
								FontSize = 22,
								FontWeight = FontWeight.SemiBold,
								LetterSpacing = -0.3,
							},
							new TextBlock
							{
								[!TextBlock.TextProperty] = Resource("AiGen_Subtitle"),
								FontSize = 13,
								[!TextBlock.ForegroundProperty] = Resource("MutedColor"),
								MaxWidth = 700,
								HorizontalAlignment = HorizontalAlignment.Left,
								TextWrapping = TextWrapping.Wrap,
							},
						}
					},
					new Panel
					{
						[Grid.RowProperty] = 1,
						Children =
						{
							(InputScrollViewer = new ScrollViewer
							{
								Name = "InputScrollViewer",
								[!Visual.IsVisibleProperty] = new Binding("IsInputStep"),
								Content = new StackPanel
								{
									Spacing = 16,
									Children =
									{
										new StackPanel
										{
											Spacing = 6,
											Children =
											{
												new TextBlock
												{
													[!TextBlock.TextProperty] = Resource("AiGen_PresentationName"),
													FontSize = 14,
													FontWeight = FontWeight.Medium,
												},
												new TextBox
												{
													[!TextBox.TextProperty] = new Binding("PresentationName"),
													MaxLength = 200,
													[!TextBox.PlaceholderTextProperty] = Resource("AiGen_PresentationName_Placeholder"),
												},
											}
										},
										new StackPanel
										{
											Spacing = 6,
											Children =
											{
												new TextBlock
												{
													[!TextBlock.TextProperty] = Resource("AiGen_Topic_Label"),
													FontSize = 14,
													FontWeight = FontWeight.Medium,
												},
												new TextBox
												{
													[!TextBox.TextProperty] = new Binding("Topic"),
													AcceptsReturn = true,
													TextWrapping = TextWrapping.Wrap,
													MaxLength = 500,
													MinHeight = 96,
													VerticalContentAlignment = VerticalAlignment.Top,
													[!TextBox.PlaceholderTextProperty] = Resource("AiGen_Topic_Placeholder"),
												},
												new TextBlock
												{
													[!TextBlock.TextProperty] = Resource("AiGen_Topic_Hint"),
													FontSize = 12,
													[!TextBlock.ForegroundProperty] = Resource("MutedColor"),
													TextWrapping = TextWrapping.Wrap,
												},
											}
										},
										new StackPanel
										{
											Spacing = 8,
											Children =
											{
												new Grid
												{
													ColumnDefinitions = new ColumnDefinitions("*,Auto"),
													Children =
													{
														new TextBlock
														{
															[!TextBlock.TextProperty] = Resource("AiGen_References_Label"),
															FontSize = 14,
															FontWeight = FontWeight.Medium,
														},
														new TextBlock
														{
															[Grid.ColumnProperty] = 1,
															FontSize = 12,
															[!TextBlock.ForegroundProperty] = Resource("MutedColor"),
															Inlines = new InlineCollection
															{
																new Run { [!Run.TextProperty] = new Binding("ReferenceCount") },
																new Run { Text = " / " },
																new Run { [!Run.TextProperty] = new Binding("ReferenceLimit") },
															},
														},
													}
												},
												new ItemsControl
												{
													[!ItemsControl.ItemsSourceProperty] = new Binding("References"),
													ItemTemplate = new FuncDataTemplate<AiReferenceItemViewModel>((_, _) => BuildReferenceItem()),
												},
												new Grid
												{
													ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
													ColumnSpacing = 8,
													Children =
													{
														addFilesButton,
														referenceUrlBox,
														new Button
														{
															[Grid.ColumnProperty] = 2,
															[!ContentControl.ContentProperty] = Resource("AiGen_AddUrl"),
															[!Button.CommandProperty] = new Binding("AddUrlCommand"),
															MinHeight = 40,
														},
													}
												},
												new TextBlock
												{
													[!TextBlock.TextProperty] = Resource("AiGen_References_Hint"),
													FontSize = 12,
													[!TextBlock.ForegroundProperty] = Resource("MutedColor"),
													TextWrapping = TextWrapping.Wrap,
												},
											}
										},
										new Grid
										{
											ColumnDefinitions = new ColumnDefinitions("Auto,120,*"),
											ColumnSpacing = 12,
											Children =
											{
												new TextBlock
												{
													[!TextBlock.TextProperty] = Resource("AiGen_SlideCount"),
													FontSize = 13,
													VerticalAlignment = VerticalAlignment.Center,
												},
												new NumericUpDown
												{
													[Grid.ColumnProperty] = 1,
													[!NumericUpDown.ValueProperty] = new Binding("SlideCount"),
													Minimum = 1,
													Maximum = 50,
													Increment = 1,
													HorizontalAlignment = HorizontalAlignment.Stretch,
													MinHeight = 40,
												},
											}
										},
										new Grid
										{
											ColumnDefinitions = new ColumnDefinitions("Auto,180,*"),
											ColumnSpacing = 12,
											Children =
											{
												new TextBlock
												{
													[!TextBlock.TextProperty] = Resource("AiGen_Verbosity"),
													FontSize = 13,
													VerticalAlignment = VerticalAlignment.Center,
												},
												new ComboBox
												{
													[Grid.ColumnProperty] = 1,
													[!ItemsControl.ItemsSourceProperty] = new Binding("VerbosityOptions"),
													[!SelectingItemsControl.SelectedItemProperty] = new Binding("Verbosity"),
													MinHeight = 40,
												},
											}
										},
										new Grid
										{
											ColumnDefinitions = new ColumnDefinitions("*,*"),
											ColumnSpacing = 12,
											Children =
											{
												new StackPanel
												{
													Spacing = 6,
													Children =
													{
														new TextBlock
														{
															[!TextBlock.TextProperty] = Resource("AiGen_Language"),
															FontSize = 13,
														},
														new ComboBox
														{
															[!ItemsControl.ItemsSourceProperty] = new Binding("LanguageOptions"),
															[!SelectingItemsControl.SelectedValueProperty] = new Binding("Language"),
															SelectedValueBinding = new Binding("Value"),
															MinHeight = 40,
														},
													}
												},
												new StackPanel
												{
													[Grid.ColumnProperty] = 1,
													Spacing = 6,
													Children =
													{
														new TextBlock
														{
															[!TextBlock.TextProperty] = Resource("AiGen_Style"),
															FontSize = 13,
														},
														new ComboBox
														{
															[!ItemsControl.ItemsSourceProperty] = new Binding("StyleOptions"),
															[!SelectingItemsControl.SelectedValueProperty] = new Binding("Style"),
															SelectedValueBinding = new Binding("Value"),
															MinHeight = 40,
														},
													}
												},
											}
										},
										new StackPanel
										{
											Spacing = 8,
											Children =
											{
												new TextBlock
												{
													[!TextBlock.TextProperty] = Resource("AiGen_Mode"),
													FontSize = 13,
												},
												(ModePicker = new ComboBox
												{
													Name = "ModePicker",
													[!ItemsControl.ItemsSourceProperty] = new Binding("ModeOptions"),
													[!SelectingItemsControl.SelectedValueProperty] = new Binding("Mode"),
													SelectedValueBinding = new Binding("Value"),
													MinHeight = 40,
												}),
											}
										},
										(SpeakerZonePanel = new Border
										{
											Name = "SpeakerZonePanel",
											[!Visual.IsVisibleProperty] = new Binding("IsSpeakerMode"),
											BorderBrush = new ImmutableSolidColorBrush(0x334A5568u),
											BorderThickness = new Thickness(1),
											CornerRadius = new CornerRadius(8),
											Padding = new Thickness(12),
											Child = new StackPanel
											{
												Spacing = 10,
												Children =
												{
													new Grid
													{
														ColumnDefinitions = new ColumnDefinitions("*,*"),
														ColumnSpacing = 12,
														Children =
														{
															new StackPanel
															{
																Spacing = 6,
																Children =
																{
																	new TextBlock
																	{
																		[!TextBlock.TextProperty] = Resource("AiGen_SpeakerSide"),
																		FontSize = 13,
																	},
																	(SpeakerPositionPicker = new ComboBox
																	{
																		Name = "SpeakerPositionPicker",
																		[!ItemsControl.ItemsSourceProperty] = new Binding("SpeakerPositionOptions"),
																		[!SelectingItemsControl.SelectedValueProperty] = new Binding("SpeakerPosition"),
																		SelectedValueBinding = new Binding("Value"),
																		MinHeight = 40,
																	}),
																}
															},
															new StackPanel
															{
																[Grid.ColumnProperty] = 1,
																Spacing = 6,
																Children =
																{
																	new Grid
																	{
																		ColumnDefinitions = new ColumnDefinitions("*,Auto"),
																		Children =
																		{
																			new TextBlock
																			{
																				[!TextBlock.TextProperty] = Resource("AiGen_SpeakerWidth"),
																				FontSize = 13,
																			},
																			new TextBlock
																			{
																				[Grid.ColumnProperty] = 1,
																				[!TextBlock.TextProperty] = new Binding("SpeakerWidthPercentText"),
																				FontSize = 13,
																				FontWeight = FontWeight.SemiBold,
																			},
																		}
																	},
																	SpeakerWidthSlider,
																}
															},
														}
													},
													new CheckBox
													{
														[!ContentControl.ContentProperty] = Resource("AiGen_ShowSpeakerTextBackdrop"),
														[!ToggleButton.IsCheckedProperty] = new Binding("ShowSpeakerTextBackdrop"),
													},
													new TextBlock
													{
														[!TextBlock.TextProperty] = Resource("AiGen_SpeakerPreview"),
														FontSize = 12,
														[!TextBlock.ForegroundProperty] = Resource("MutedColor"),
													},
													(SpeakerZonePreview = new Border
													{
														Name = "SpeakerZonePreview",
														Width = 320,
														Height = 180,
														HorizontalAlignment = HorizontalAlignment.Left,
														BorderBrush = new ImmutableSolidColorBrush(0x334A5568u),
														BorderThickness = new Thickness(1),
														CornerRadius = new CornerRadius(4),
														ClipToBounds = true,
														Child = new Canvas
														{
															Width = 320,
															Height = 180,
															Background = new ImmutableSolidColorBrush(0xFFEEF1F5u),
															Children =
															{
																new TextBlock
																{
																	[Canvas.LeftProperty] = 12d,
																	[Canvas.TopProperty] = 12d,
																	[!TextBlock.TextProperty] = Resource("AiGen_SpeakerContentArea"),
																	Foreground = new ImmutableSolidColorBrush(0xFF657080u),
																	FontSize = 12,
																},
																new Border
																{
																	[!Canvas.LeftProperty] = new Binding("SpeakerZonePreviewLeft"),
																	[!Layoutable.WidthProperty] = new Binding("SpeakerZonePreviewWidth"),
																	Height = 180,
																	Background = new ImmutableSolidColorBrush(0x5963B3EDu),
																},
															}
														},
													}),
												}
											},
										}),
										new Grid
										{
											ColumnDefinitions = new ColumnDefinitions("*,*"),
											ColumnSpacing = 12,
											Children =
											{
												new CheckBox
												{
													[!ContentControl.ContentProperty] = Resource("AiGen_GenerateImages"),
													[!ToggleButton.IsCheckedProperty] = new Binding("GenerateImages"),
												},
												new CheckBox
												{
													[Grid.ColumnProperty] = 1,
													[!ContentControl.ContentProperty] = Resource("AiGen_GeneratePrompterText"),
													[!ToggleButton.IsCheckedProperty] = new Binding("GeneratePrompterText"),
												},
											}
										},
										new StackPanel
										{
											Spacing = 8,
											Children =
											{
												new TextBlock
												{
													[!TextBlock.TextProperty] = Resource("AiGen_Theme"),
													FontSize = 14,
													FontWeight = FontWeight.Medium,
												},
												new TextBlock
												{
													[!TextBlock.TextProperty] = Resource("AiGen_Theme_Hint"),
													FontSize = 12,
													[!TextBlock.ForegroundProperty] = Resource("MutedColor"),
													TextWrapping = TextWrapping.Wrap,
												},
												themePicker,
											}
										},
									}
								},
							}),
							new Grid
							{
								[!Visual.IsVisibleProperty] = new Binding("IsEditTextStep"),
								RowDefinitions = new RowDefinitions("Auto,*,Auto"),
								RowSpacing = 8,
								Children =
								{
									new TextBlock
									{
										[Grid.RowProperty] = 0,
										[!TextBlock.TextProperty] = Resource("AiGen_EditText_Label"),
										FontSize = 14,
										FontWeight = FontWeight.Medium,
									},
									new TextBox
									{
										[Grid.RowProperty] = 1,
										[!TextBox.TextProperty] = new Binding("SourceText"),
										AcceptsReturn = true,
										TextWrapping = TextWrapping.Wrap,
										VerticalContentAlignment = VerticalAlignment.Top,
										MinHeight = 240,
									},
									new TextBlock
									{
										[Grid.RowProperty] = 2,
										FontSize = 12,
										[!TextBlock.ForegroundProperty] = Resource("MutedColor"),
										Inlines = new InlineCollection
										{
											new Run { [!Run.TextProperty] = new Binding("SourceCharCount") },
											new Run { [!Run.TextProperty] = Resource("AiGen_CharsSuffix") },
										},
									},
								}
							},
							new StackPanel
							{
								[!Visual.IsVisibleProperty] = new Binding("IsGeneratingStep"),
								Spacing = 16,
								VerticalAlignment = VerticalAlignment.Center,
								Children =
								{
									new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("ProgressText"),
										FontSize = 15,
										HorizontalAlignment = HorizontalAlignment.Center,
									},
									new ProgressBar
									{
										Minimum = 0,
										[!RangeBase.MaximumProperty] = new Binding("ProgressTotal"),
										[!RangeBase.ValueProperty] = new Binding("ProgressCompleted"),
										Height = 8,
										[!ProgressBar.IsIndeterminateProperty] = new Binding("!ProgressTotal"),
									},
									new TextBlock
									{
										[!TextBlock.TextProperty] = Resource("AiGen_AccuracyDisclaimer"),
										FontSize = 12,
										[!TextBlock.ForegroundProperty] = Resource("MutedColor"),
										TextWrapping = TextWrapping.Wrap,
										MaxWidth = 480,
										HorizontalAlignment = HorizontalAlignment.Center,
										TextAlignment = TextAlignment.Center,
									},
									new Button
									{
										[!ContentControl.ContentProperty] = Resource("AiGen_Stop"),
										[!Button.CommandProperty] = new Binding("CancelCommand"),
										MinHeight = 44,
										HorizontalAlignment = HorizontalAlignment.Center,
									},
								}
							},
							new StackPanel
							{
								[!Visual.IsVisibleProperty] = new Binding("IsDoneStep"),
								Spacing = 12,
								VerticalAlignment = VerticalAlignment.Center,
								HorizontalAlignment = HorizontalAlignment.Center,
								Children =
								{
									new TextBlock
									{
										[!TextBlock.TextProperty] = Resource("AiGen_Done"),
										FontSize = 18,
										FontWeight = FontWeight.SemiBold,
										HorizontalAlignment = HorizontalAlignment.Center,
									},
									new TextBlock
									{
										FontSize = 14,
										[!TextBlock.ForegroundProperty] = Resource("MutedColor"),
										HorizontalAlignment = HorizontalAlignment.Center,
										Inlines = new InlineCollection
										{
											new Run { [!Run.TextProperty] = Resource("AiGen_SlidesAddedPrefix") },
											new Run { Text = " " },
											new Run { [!Run.TextProperty] = new Binding("SlidesAdded") },
										},
									},
								}
							},
						}
					},
					new StackPanel
					{
						[Grid.RowProperty] = 2,
						Spacing = 10,
						Children =
						{
							new Border
							{
								[!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull },
								[!Border.BackgroundProperty] = Resource("CardBackgroundColor"),
								[!Border.BorderBrushProperty] = Resource("BorderColor"),
								BorderThickness = new Thickness(1),
								CornerRadius = new CornerRadius(6),
								Padding = new Thickness(10),
								Child = new TextBlock
								{
									[!TextBlock.TextProperty] = new Binding("ErrorMessage"),
									TextWrapping = TextWrapping.Wrap,
									FontSize = 13,
								},
							},
							new Grid
							{
								ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
								ColumnSpacing = 10,
								Children =
								{
									new Button
									{
										[Grid.ColumnProperty] = 0,
										[!ContentControl.ContentProperty] = Resource("Back"),
										[!Button.CommandProperty] = new Binding("BackCommand"),
										[!Visual.IsVisibleProperty] = new Binding("CanGoBack"),
										MinHeight = 44,
									},
									new ProgressBar
									{
										[Grid.ColumnProperty] = 1,
										IsIndeterminate = true,
										[!Visual.IsVisibleProperty] = new Binding("IsBusy"),
										VerticalAlignment = VerticalAlignment.Center,
										Height = 3,
										Margin = new Thickness(8, 0, 8, 0),
									},
									closeButton,
									PrimaryButton,
								}
							},
						}
					},
				}
			};

			nameScope.Register("InputScrollViewer", InputScrollViewer);
			nameScope.Register("ModePicker", ModePicker);
			nameScope.Register("SpeakerZonePanel", SpeakerZonePanel);
			nameScope.Register("SpeakerPositionPicker", SpeakerPositionPicker);
			nameScope.Register("SpeakerWidthSlider", SpeakerWidthSlider);
			nameScope.Register("SpeakerZonePreview", SpeakerZonePreview);
			nameScope.Register("PrimaryButton", PrimaryButton);
			nameScope.Register("ReferenceUrlsTextBox", ReferenceUrlsTextBox);

			NameScope.SetNameScope(this, nameScope);
			nameScope.Complete();
		}
	}
}
