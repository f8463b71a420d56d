/*
 * Tracks which keys on the current Stream Deck page should briefly show a value after an
 * adjustment key is pressed. Record marks keys on the same page that share the pressed key's
 * adjustment group but have the opposite direction, and each mark lasts one second. GetValue then
 * formats a value from the StudioControlSnapshot for a marked key. Trim drops marks that have
 * expired or that belong to another page. Deadline reports the earliest pending expiry, or null
 * when no key is marked.
 */
using Avalonia.Media;
using System.Globalization;

namespace CallaVia.Studio.Services.StreamDeck;

internal sealed class StreamDeckAdjustmentFeedback
{
	internal static readonly TimeSpan Duration = TimeSpan.FromSeconds(1);
	/// <summary>
	/// One slot per key index, so keys at index 15 or above are never tracked.
	/// </summary>
	private readonly Entry?[] _entries = new Entry?[15];
	internal TimeSpan? Deadline
	{
		get
		{
			TimeSpan? result = null;
			foreach (var entry in _entries)
				if (entry is not null && (result is null || entry.Deadline < result.Value)) result = entry.Deadline;
			return result;
		}
	}

	internal void Record(
		StreamDeckPageProfile page, int sourceIndex, StreamDeckKeyBinding source,
		StudioControlSnapshot snapshot, TimeSpan now)
	{
		if (!TryGetAdjustmentGroup(source, out var group, out var direction))
			return;

		// Older marks for the same group are cleared first, so only the partner keys of the latest
		// press stay marked.
		for (var index = 0; index < _entries.Length; index++)
		{
			if (_entries[index]?.Group == group)
				_entries[index] = null;
		}

		// Each key is resolved through the dynamic layout with the snapshot, so its effective
		// binding is compared, not the stored one. Example: pressing a +1 thickness key marks the
		// -1 thickness key on the same page, but never the pressed key itself.
		for (var index = 0; index < Math.Min(page.Keys.Count, _entries.Length); index++)
		{
			var binding = StreamDeckDynamicPageLayout.Resolve(page, index, snapshot);
			if (index != sourceIndex &&
				TryGetAdjustmentGroup(binding, out var bindingGroup, out var bindingDirection) &&
				bindingGroup == group && bindingDirection == -direction)
			{
				_entries[index] = new(page.Id, binding.ActionId, binding.Argument, group, now + Duration);
			}
		}
	}

	internal void Trim(string pageId, TimeSpan now)
	{
		for (var index = 0; index < _entries.Length; index++)
		{
			var entry = _entries[index];
			if (entry is not null && (entry.Page != pageId || now >= entry.Deadline))
				_entries[index] = null;
		}
	}

	internal string? GetValue(
		int index, string pageId, StreamDeckKeyBinding binding, StudioControlSnapshot snapshot,
		TimeSpan now, CultureInfo culture)
	{
		// The mark must still match the binding's action and argument, so a key whose binding
		// changed after recording shows nothing. The uint cast also rejects negative indexes.
		if ((uint)index >= _entries.Length || _entries[index] is not { } entry ||
			entry.Page != pageId || entry.Action != binding.ActionId || entry.Argument != binding.Argument ||
			now >= entry.Deadline)
			return null;

		return binding.ActionId switch
		{
			StreamDeckActionIds.ChangeDrawingThickness =>
				snapshot.DrawingThickness.ToString("0.#", culture),
			StreamDeckActionIds.ChangeTeleprompterSpeed =>
				snapshot.TeleprompterSpeed.ToString("0.0", culture) + "x",
			StreamDeckActionIds.ChangeTeleprompterFontSize =>
				snapshot.TeleprompterFontSize.ToString("0", culture),
			StreamDeckActionIds.ChangeTeleprompterPadding =>
				snapshot.TeleprompterHorizontalPadding.ToString("0.#", culture) + "%",
			StreamDeckActionIds.ChangeTeleprompterBackgroundOpacity =>
				snapshot.TeleprompterBackgroundOpacity.ToString("P0", culture),
			StreamDeckActionIds.ChangeColorTransparency => GetTransparency(binding, snapshot, culture),
			_ => null
		};
	}

	private static string? GetTransparency(
		StreamDeckKeyBinding binding, StudioControlSnapshot snapshot, CultureInfo culture)
	{
		if (!StreamDeckColorTransparency.TryParse(binding.Argument, out var target, out _) ||
			!Color.TryParse(StreamDeckColorTransparency.GetColor(snapshot, target), out var color))
			return null;
		// Converts alpha into transparency percent. For example, A = 191 gives round(74.9) = 75,
		// which is displayed as 25%.
		return (100 - Math.Round(color.A * 100 / 255.0)).ToString("0", culture) + "%";
	}

	/// <summary>
	/// The group is the action id, with ":" and the target appended for transparency, so raising
	/// and lowering the same target share one group. The direction is the sign of the change.
	/// </summary>
	internal static bool TryGetAdjustmentGroup(
		StreamDeckKeyBinding binding, out string group, out int direction)
	{
		group = binding.ActionId;
		direction = 0;
		if (binding.ActionId == StreamDeckActionIds.ChangeColorTransparency)
		{
			if (!StreamDeckColorTransparency.TryParse(binding.Argument, out var target, out var change))
				return false;
			group += ":" + target;
			direction = Math.Sign(change);
			return true;
		}

		// Example: the argument "-0.5" on ChangeDrawingThickness gives direction -1. An argument
		// of "0", "NaN", or text that is not an invariant-culture number returns false.
		if ((binding.ActionId != StreamDeckActionIds.ChangeDrawingThickness &&
				binding.ActionId != StreamDeckActionIds.ChangeTeleprompterSpeed &&
				binding.ActionId != StreamDeckActionIds.ChangeTeleprompterFontSize &&
				binding.ActionId != StreamDeckActionIds.ChangeTeleprompterPadding &&
				binding.ActionId != StreamDeckActionIds.ChangeTeleprompterBackgroundOpacity ||
			!double.TryParse(
				binding.Argument, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) ||
			!double.IsFinite(amount) || amount == 0))
		{
			return false;
		}

		direction = Math.Sign(amount);
		return true;
	}

	/// <summary>
	/// Holds what a later lookup must match (page, exact action and argument, group) and when the
	/// mark expires.
	/// </summary>
	private sealed record Entry(
		string Page, string Action, string Argument, string Group, TimeSpan Deadline);
}
