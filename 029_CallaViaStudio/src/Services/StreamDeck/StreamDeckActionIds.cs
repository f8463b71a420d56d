/*
 * Defines the string ids that a Stream Deck key binding uses to name a studio action, plus a check
 * for whether an id is recognized. Because the ids are compile-time constants, switch expressions
 * in the adjustment acceleration and feedback classes can match on them directly. IsKnown looks
 * only in the private KnownActionIds set. A new constant must also be added to that set for
 * IsKnown to accept it.
 */
namespace CallaVia.Studio.Services.StreamDeck;

public static class StreamDeckActionIds
{
	/// <summary>
	/// None is itself in the known set, so IsKnown returns true for it rather than treating it as
	/// an absent id.
	/// </summary>
	public const string None = "callavia.none";
	public const string OpenPage = "callavia.page.open";
	public const string NavigateBack = "callavia.page.back";
	public const string PreviousSlide = "callavia.slide.previous";
	public const string NextSlide = "callavia.slide.next";
	public const string CreateSlide = "callavia.slide.create";
	public const string DeleteSlide = "callavia.slide.delete";
	public const string Undo = "callavia.edit.undo";
	public const string Redo = "callavia.edit.redo";
	public const string ToggleRecording = "callavia.output.record.toggle";
	public const string ToggleStreaming = "callavia.output.stream.toggle";
	public const string ToggleChromakey = "callavia.camera.chromakey.toggle";
	public const string ToggleTeleprompterProjection = "callavia.teleprompter.projection.toggle";
	public const string ToggleLight = "callavia.light.toggle";
	public const string ToggleStudio = "callavia.studio.toggle";
	public const string ExitStudio = "callavia.studio.exit";
	public const string SelectTool = "callavia.tool.select";
	public const string ClearAnnotations = "callavia.annotations.clear";
	public const string ApplyDrawingPreset = "callavia.drawing.preset.apply";
	public const string SetDrawingColor = "callavia.drawing.color.set";
	/// <summary>
	/// Unlike the numeric Change actions, its argument is parsed by
	/// StreamDeckColorTransparency.TryParse into a target and a signed change. The adjustment code
	/// groups, accelerates and formats it separately for each target.
	/// </summary>
	public const string ChangeColorTransparency = "callavia.color.transparency.change";
	public const string SetShapeOutlineColor = "callavia.drawing.shape.outline-color.set";
	public const string SetShapeFillColor = "callavia.drawing.shape.fill-color.set";
	public const string WakeOnLan = "callavia.wol.send";
	public const string AndroidTvPowerOn = "callavia.androidtv.power.on";
	public const string AndroidTvPowerOff = "callavia.androidtv.power.off";
	/// <summary>
	/// The Change ids for drawing thickness, teleprompter speed, font size, padding and background
	/// opacity take a signed number as their argument. Its sign is the adjustment direction, and
	/// zero, non-finite or unparsable values are not treated as adjustments.
	/// </summary>
	public const string ChangeDrawingThickness = "callavia.drawing.thickness.change";
	public const string SetDrawingThickness = "callavia.drawing.thickness.set";
	public const string ToggleShapeFill = "callavia.drawing.shape.fill.toggle";
	public const string MoveSelectionLayer = "callavia.selection.layer.move";
	public const string DuplicateSelection = "callavia.selection.duplicate";
	public const string RotateSelection = "callavia.selection.rotate.clockwise45";
	public const string DeleteSelection = "callavia.selection.delete";
	public const string PinSelection = "callavia.selection.pin";
	public const string BringSelectionToFront = "callavia.selection.front";
	public const string SendSelectionToBack = "callavia.selection.back";
	public const string GroupSelection = "callavia.selection.group";
	public const string UngroupSelection = "callavia.selection.ungroup";
	public const string ToggleTeleprompterWindow = "callavia.teleprompter.window.toggle";
	public const string ToggleTeleprompterPlayback = "callavia.teleprompter.playback.toggle";
	public const string ResetTeleprompter = "callavia.teleprompter.position.reset";
	/// <summary>
	/// When a key is accelerated, speed steps are 0.1, padding steps are 10 and background opacity
	/// steps are 0.01 per press count. Thickness and font size use a step of 1.
	/// </summary>
	public const string ChangeTeleprompterSpeed = "callavia.teleprompter.speed.change";
	public const string ScrollTeleprompter = "callavia.teleprompter.scroll";
	public const string ChangeTeleprompterFontSize = "callavia.teleprompter.font-size.change";
	public const string ToggleTeleprompterMirror = "callavia.teleprompter.mirror.toggle";
	public const string ToggleTeleprompterBold = "callavia.teleprompter.bold.toggle";
	public const string ToggleTeleprompterItalic = "callavia.teleprompter.italic.toggle";
	public const string ToggleTeleprompterUnderline = "callavia.teleprompter.underline.toggle";
	public const string SetTeleprompterTextColor = "callavia.teleprompter.text-color.set";
	public const string SetTeleprompterBackgroundColor = "callavia.teleprompter.background-color.set";
	public const string SetTeleprompterAlignment = "callavia.teleprompter.alignment.set";
	public const string ChangeTeleprompterPadding = "callavia.teleprompter.padding.change";
	public const string ChangeTeleprompterBackgroundOpacity = "callavia.teleprompter.background-opacity.change";

	/// <summary>
	/// Built once when the type initializes. Lookups use default string equality, so an id must
	/// match an entry exactly, including case.
	/// </summary>
	private static readonly HashSet<string> KnownActionIds =
	[
		None,
		OpenPage,
		NavigateBack,
		PreviousSlide,
		NextSlide,
		CreateSlide,
		DeleteSlide,
		Undo,
		Redo,
		ToggleRecording,
		ToggleStreaming,
		ToggleChromakey,
		ToggleTeleprompterProjection,
		ToggleLight,
		ToggleStudio,
		ExitStudio,
		SelectTool,
		ClearAnnotations,
		ApplyDrawingPreset,
		SetDrawingColor,
		SetShapeOutlineColor,
		SetShapeFillColor,
		ChangeColorTransparency,
		WakeOnLan,
		AndroidTvPowerOn,
		AndroidTvPowerOff,
		ChangeDrawingThickness,
		SetDrawingThickness,
		ToggleShapeFill,
		MoveSelectionLayer,
		DuplicateSelection,
		RotateSelection,
		DeleteSelection,
		PinSelection,
		BringSelectionToFront,
		SendSelectionToBack,
		GroupSelection,
		UngroupSelection,
		ToggleTeleprompterPlayback,
		ResetTeleprompter,
		ChangeTeleprompterSpeed,
		ScrollTeleprompter,
		ChangeTeleprompterFontSize,
		ToggleTeleprompterMirror,
		ToggleTeleprompterBold,
		ToggleTeleprompterItalic,
		ToggleTeleprompterUnderline,
		SetTeleprompterTextColor,
		SetTeleprompterBackgroundColor,
		SetTeleprompterAlignment,
		ChangeTeleprompterPadding,
		ChangeTeleprompterBackgroundOpacity
	];

	/// <summary>
	/// Null yields false. Any other string counts as known only if it exactly matches an entry in
	/// KnownActionIds.
	/// </summary>
	public static bool IsKnown(string? actionId) =>
		actionId is not null && KnownActionIds.Contains(actionId);
}
