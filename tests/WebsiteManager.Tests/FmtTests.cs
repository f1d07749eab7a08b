/*
 * Checks how Fmt turns dates, credit amounts and scores into display text, including the dash it
 * shows for unusable input.
 */
using Xunit;

namespace WebsiteManager.Tests;

public sealed class FmtTests
{
    [Fact]
    public void DateOfAValueThatIsNoDateIsADash()
    {
        Assert.Equal("—", Fmt.Date(""));
        Assert.Equal("—", Fmt.Date("soon"));
    }

    [Fact]
    public void CreditsAreWholeCentsAndNoNumberIsADash()
    {
        // The amount is counted in hundredths: 19.9 gives 1,990. For 0.019 the result is 1.9, and
        // the test expects 1, so the fraction is dropped rather than rounded up.
        Assert.Equal("1,990 credits", Fmt.Credits("19.9000"));
        Assert.Equal("1 credits", Fmt.Credits("0.019"));
        Assert.Equal("—", Fmt.Credits(""));
    }

    /// <summary>
    /// The boundaries are 90 and above for Good, 70 to 89 for Needs work, below 70 for Poor, and
    /// null for No score.
    /// </summary>
    [Theory]
    [InlineData(null, "No score")]
    [InlineData(90, "Good")]
    [InlineData(89, "Needs work")]
    [InlineData(70, "Needs work")]
    [InlineData(69, "Poor")]
    public void ScoreLabelChangesAt90And70(int? score, string label) => Assert.Equal(label, Fmt.ScoreLabel(score));
}
