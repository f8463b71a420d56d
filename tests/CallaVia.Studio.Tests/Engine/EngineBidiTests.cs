using CallaVia.Text.Unicode;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class EngineBidiTests
{
    [Fact]
    public void HebrewRunInLeftToRightTextIsReversedAndDigitsAfterItKeepTheirOrder()
    {
        // "ab " + three Hebrew letters + " 12"
        const string text = "ab \u05D0\u05D1\u05D2 12";
        var paragraph = new BidiResolver().Resolve(text, 0);

        // The space before the digits sits between two right-to-left sides, so it joins the run;
        // the digits rise one level above it and keep their own order inside the reversed run.
        Assert.Equal(new sbyte[] { 0, 0, 0, 1, 1, 1, 1, 2, 2 }, paragraph.Levels.ToArray());
        Assert.Equal(new[] { 0, 1, 2, 7, 8, 6, 5, 4, 3 }, paragraph.GetVisualOrder(0, text.Length, true));
        Assert.True(BidiResolver.IsParagraphSeparator('\u2029'));
    }

    [Fact]
    public void ArabicDigitsBetweenArabicLettersRiseAboveTheRightToLeftRun()
    {
        // Arabic letter, space, two European digits, space, Arabic letter: after an Arabic letter
        // the digits are Arabic numbers (W2) and sit one level above the letters.
        const string text = "\u0628 12 \u0628";
        var paragraph = new BidiResolver().Resolve(text, 0);

        Assert.Equal(new sbyte[] { 1, 1, 2, 2, 1, 1 }, paragraph.Levels.ToArray());
        Assert.Equal(new[] { 5, 4, 2, 3, 1, 0 }, paragraph.GetVisualOrder(0, text.Length, true));
    }
}
