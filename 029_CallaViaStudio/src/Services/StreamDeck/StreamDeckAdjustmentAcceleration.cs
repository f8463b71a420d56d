/*
 * Turns repeated presses of one adjustment key into growing steps. Consecutive presses with the
 * same page, key, action and argument, arriving within the cooldown or as held repeats, raise a
 * counter that multiplies the step size. Apply returns a clone with a rewritten argument and
 * leaves the original binding untouched. A non-adjustment binding resets the streak and passes
 * through unchanged.
 */
namespace CallaVia.Studio.Services.StreamDeck;

internal sealed class StreamDeckAdjustmentAcceleration
{
	internal static readonly TimeSpan Cooldown = TimeSpan.FromMilliseconds(150);

	private string? _page;
	private int _key = -1;
	private string? _action;
	private string? _argument;
	private TimeSpan _last;
	private int _count;

	internal StreamDeckKeyBinding Apply(
		string page, int key, StreamDeckKeyBinding binding, TimeSpan now, bool heldRepeat = false)
	{
		if (!StreamDeckAdjustmentFeedback.TryGetAdjustmentGroup(binding, out _, out var direction))
		{
			Reset();
			return binding;
		}

		// Example: three speed-up presses 100 ms apart give counts 1, 2 and 3, so the steps are
		// 0.1 times the count. A gap of 150 ms or more, a clock reading earlier than the last
		// press, or a different key restarts at 1. The Min guard keeps the count from overflowing.
		_count = _page == page && _key == key && _action == binding.ActionId && _argument == binding.Argument &&
			now >= _last && (heldRepeat || now - _last < Cooldown)
			? Math.Min(_count, int.MaxValue - 1) + 1
			: 1;
		_page = page;
		_key = key;
		_action = binding.ActionId;
		_argument = binding.Argument;
		_last = now;

		var accelerated = binding.Clone();
		if (binding.ActionId == StreamDeckActionIds.ChangeColorTransparency &&
			StreamDeckColorTransparency.TryParse(binding.Argument, out var target, out _))
		{
			// Transparency keeps its target and caps the multiplier at 100. For example, a
			// lowering key on its fifth press yields "target:-5".
			accelerated.Argument = target + ":" +
				(direction * Math.Min(_count, 100)).ToString(
					System.Globalization.CultureInfo.InvariantCulture);
			return accelerated;
		}

		var unit = binding.ActionId switch
		{
			StreamDeckActionIds.ChangeTeleprompterSpeed => 0.1,
			StreamDeckActionIds.ChangeTeleprompterBackgroundOpacity => 0.01,
			StreamDeckActionIds.ChangeTeleprompterPadding => 10,
			_ => 1
		};
		accelerated.Argument = (direction * unit * _count).ToString(
			"R", System.Globalization.CultureInfo.InvariantCulture);
		return accelerated;
	}

	/// <summary>
	/// Only page and count are cleared. A null _page already makes the next press fail the match,
	/// so the count restarts at 1.
	/// </summary>
	internal void Reset()
	{
		_page = null;
		_count = 0;
	}
}
