/*
 * Checks that TimeText parses clock-style and bare-second strings, returns null for empty,
 * malformed, out-of-range, too-long or negative input, and formats seconds as hh:mm:ss with
 * optional hundredths.
 */
using Xunit;

namespace VideoCapture.Tests
{
  public class TimeTextTests
  {
    [Theory]
    [InlineData("1:00", 60.0)]
    [InlineData("00:01:00", 60.0)]
    [InlineData(" 75 ", 75.0)]
    [InlineData("1:02:03.5", 3723.5)]
    public void ParsesTimes(string text, double seconds)
    {
      Assert.Equal(seconds, TimeText.Parse(text));
    }

    [Theory]
    [InlineData("")]
    [InlineData("abc")]
    [InlineData("1:75")]
    [InlineData("1:2:3:4")]
    [InlineData("-5")]
    public void RejectsBadTimes(string text)
    {
      Assert.Null(TimeText.Parse(text));
    }

    [Fact]
    public void FormatsWholeAndSubsecondTimes()
    {
      Assert.Equal("00:12:00", TimeText.Format(720, false));
      // 3661.9 seconds shows as 01:01:01, so without hundredths the fraction is dropped, not
      // rounded up. Further down, -1 formats as all zeros.
      Assert.Equal("01:01:01", TimeText.Format(3661.9, false));
      Assert.Equal("00:00:02.50", TimeText.Format(2.5, true));
      Assert.Equal("00:00:00.00", TimeText.Format(-1, true));
    }
  }
}
