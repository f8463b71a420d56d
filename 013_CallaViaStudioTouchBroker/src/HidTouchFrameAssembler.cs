/*
 * Groups HID multi-touch reports into complete frames and turns each frame into Down, Move, Up or
 * Cancelled events. A report with a nonzero contact count opens a frame that expects that many
 * contacts. Later reports with a zero count keep filling it. Once enough distinct ids are pending,
 * CompleteFrame compares them with the active set, and any active contact missing from the frame
 * is released. The first contact to go down while none are active becomes primary until it is
 * released or cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CallaVia.Studio.TouchBroker;

internal sealed class HidTouchFrameAssembler
{
    /// <summary>
    /// Contacts currently down, keyed by id, holding the last emitted position that movement is
    /// compared against.
    /// </summary>
    private readonly Dictionary<uint, HidTouchContact> _active = new();
    private readonly Dictionary<uint, HidTouchContact> _pending = new();
    /// <summary>
    /// Contact count announced by the frame's first report; zero means no frame is open.
    /// </summary>
    private int _expected;
    private uint? _primary;

    internal int ActiveCount => _active.Count;

    public void AddReport(
        ReadOnlySpan<HidTouchContact> contacts,
        int contactCount,
        List<HidTouchEvent> output)
    {
        ArgumentNullException.ThrowIfNull(output);

        if (contactCount > 0)
        {
            _pending.Clear();
            _expected = contactCount;
            foreach (var contact in contacts)
            {
                // A repeated id overwrites its entry without raising the count, and contacts past
                // the expected count are dropped.
                if (_pending.Count >= _expected)
                {
                    break;
                }

                _pending[contact.Id] = contact;
            }
        }
        else if (_expected > 0)
        {
            foreach (var contact in contacts)
            {
                if (_pending.Count >= _expected)
                {
                    break;
                }

                _pending[contact.Id] = contact;
            }
        }
        else
        {
            // A zero count with no open frame is ignored.
            return;
        }

        if (_pending.Count < _expected)
        {
            // Frame still incomplete: wait for further reports.
            return;
        }

        CompleteFrame(output);
    }

    public void Cancel(List<HidTouchEvent> output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // Emits Cancelled for every active contact, then resets all state, including any partly
        // filled frame.
        foreach (var contact in _active.Values)
        {
            output.Add(new HidTouchEvent(
                HidTouchPhase.Cancelled,
                contact.Id,
                contact.X,
                contact.Y,
                contact.Id == _primary));
        }

        _active.Clear();
        _pending.Clear();
        _expected = 0;
        _primary = null;
    }

    private void CompleteFrame(List<HidTouchEvent> output)
    {
        foreach (var contact in _pending.Values)
        {
            var isKnown = _active.TryGetValue(contact.Id, out var previous);

            if (contact.Tip)
            {
                if (!isKnown)
                {
                    if (_active.Count == 0)
                    {
                        _primary = contact.Id;
                    }

                    _active[contact.Id] = contact;
                    output.Add(new HidTouchEvent(
                        HidTouchPhase.Down,
                        contact.Id,
                        contact.X,
                        contact.Y,
                        contact.Id == _primary));
                }
                else if (previous.X != contact.X || previous.Y != contact.Y)
                {
                    _active[contact.Id] = contact;
                    output.Add(new HidTouchEvent(
                        HidTouchPhase.Move,
                        contact.Id,
                        contact.X,
                        contact.Y,
                        contact.Id == _primary));
                }
            }
            else if (isKnown)
            {
                Release(contact.Id, contact.X, contact.Y, output);
            }
        }

        // ToArray copies the set first, because Release removes entries from _active during the
        // loop.
        var absent = _active.Values
            .Where(value => !_pending.ContainsKey(value.Id))
            .ToArray();
        foreach (var contact in absent)
        {
            Release(contact.Id, contact.X, contact.Y, output);
        }

        _pending.Clear();
        _expected = 0;
    }

    private void Release(uint id, int x, int y, List<HidTouchEvent> output)
    {
        // The primary flag is computed before _primary is cleared, so the primary's Up event still
        // reports true.
        output.Add(new HidTouchEvent(
            HidTouchPhase.Up,
            id,
            x,
            y,
            id == _primary));
        _active.Remove(id);
        if (_primary == id)
        {
            _primary = null;
        }
    }

    [Conditional("DEBUG_VERBOSE")]
    private static void VerboseLog(string message)
    {
    }
}
