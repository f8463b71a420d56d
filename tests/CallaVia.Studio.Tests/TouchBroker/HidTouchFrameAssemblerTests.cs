/*
 * Checks that the touch assembler turns raw HID contact reports into Down, Move and Up events, and
 * emits them only once a frame is complete. The third argument of AddReport is the frame's contact
 * count, and 0 marks a report that continues the previous frame. The test replays four reports and
 * compares the whole event list, then checks that no contact stays active once every contact has
 * lifted.
 */
using CallaVia.Studio.TouchBroker;
using Xunit;

namespace CallaVia.Studio.Tests.TouchBroker;

public class HidTouchFrameAssemblerTests
{
    [Fact]
    public void TurnsReportsIntoDownMoveUp()
    {
        var assembler = new HidTouchFrameAssembler();
        var events = new List<HidTouchEvent>();

        // The second frame is split across two reports: count 2, then a continuation.
        assembler.AddReport([new HidTouchContact(7, true, 10, 20)], 1, events);
        // A count of 2 opens a frame that holds one contact so far, so no event is raised until
        // the continuation brings contact 8.
        assembler.AddReport([new HidTouchContact(7, true, 15, 25)], 2, events);
        assembler.AddReport([new HidTouchContact(8, true, 50, 60)], 0, events);
        // Both contacts report not touching in one two-contact frame, so Up events come in report
        // order and ActiveCount drops back to zero.
        assembler.AddReport([new HidTouchContact(7, false, 15, 25), new HidTouchContact(8, false, 50, 60)], 2, events);

        // The last event field follows the contact, not the phase: it is true for every event of
        // contact 7 and false for every event of contact 8.
        Assert.Equal(
            [
                new HidTouchEvent(HidTouchPhase.Down, 7, 10, 20, true),
                new HidTouchEvent(HidTouchPhase.Move, 7, 15, 25, true),
                new HidTouchEvent(HidTouchPhase.Down, 8, 50, 60, false),
                new HidTouchEvent(HidTouchPhase.Up, 7, 15, 25, true),
                new HidTouchEvent(HidTouchPhase.Up, 8, 50, 60, false),
            ],
            events);
        Assert.Equal(0, assembler.ActiveCount);
    }
}
