/*
 * Tests contact sheet building and the choice of sheet times. Sheet.Make draws the sample clip
 * into a fixed folder. It reports progress and picks a file name that doesn't clash with existing
 * files. Cancelling through the token leaves no file. Sheet.Times places cells either at the
 * middles of equal parts of the trimmed length or at multiples of an interval within it.
 */
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace VideoCapture.Tests
{
  public class SheetTests
  {
    [Fact]
    public void MakeWritesOneSheetPerRunWithAFreeName()
    {
      string dir = Clips.NewDir("sheet");
      var s = new Settings { Cols = 3, Rows = 2, SheetWidth = 600, ShowTime = true, ShowInfo = true, SheetSave = SaveMode.Fixed, SheetDir = dir };
      var seen = new System.Collections.Generic.List<int>();
      // The progress callback receives 0 to 6 for a 3 × 2 sheet: seven calls for six cells.
      string a = Sheet.Make(Clips.H264, s, (i, n) => seen.Add(i), CancellationToken.None);
      Assert.Equal(Path.Combine(dir, "h264_sheet.jpg"), a);
      Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6 }, seen);
      using (var img = Image.FromFile(a))
      {
        Assert.Equal(600, img.Width);
        // 칸 폭 (600 - 3×4 여백) / 3 = 196, 높이 147 두 줄 + 정보 줄
        Assert.True(img.Height > 2 * 147 && img.Height < 2 * 147 + 60, "height " + img.Height);
      }
      s.SheetFormat = ImgFormat.Png;
      s.ShowInfo = false;
      // The .png name is free, so no suffix is added.
      Assert.Equal(Path.Combine(dir, "h264_sheet.png"), Sheet.Make(Clips.H264, s, null, CancellationToken.None));
      s.SheetFormat = ImgFormat.Jpg;
      // h264_sheet.jpg already exists from the first run, so " (2)" is added.
      Assert.Equal(Path.Combine(dir, "h264_sheet (2).jpg"), Sheet.Make(Clips.H264, s, null, CancellationToken.None));
    }

    [Fact]
    public void StoppedRunMakesNothing()
    {
      string dir = Clips.NewDir("sheet");
      var s = new Settings { SheetSave = SaveMode.Fixed, SheetDir = dir };
      var cts = new CancellationTokenSource();
      // Cancelling at progress 2 makes Make throw an OperationCanceledException, and no partial
      // sheet is left in the folder.
      Assert.ThrowsAny<System.OperationCanceledException>(() => Sheet.Make(Clips.H264, s, (i, n) => { if (i == 2) cts.Cancel(); }, cts.Token));
      Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void CountModeTakesTheMiddleOfEqualPartsOfTheTrimmedLength()
    {
      var s = new Settings { Cols = 2, Rows = 2, TrimStart = 10, TrimEnd = 10 };
      // The trimmed span 10 to 90 is split into four 20-second parts, and their middles are 20,
      // 40, 60 and 80.
      Assert.Equal(new[] { 20.0, 40.0, 60.0, 80.0 }, Sheet.Times(100, s));
      // 길이보다 긴 앞뒤 빼기는 무시한다
      Assert.Equal(new[] { 1.25, 3.75, 6.25, 8.75 }, Sheet.Times(10, s));
      Assert.Equal(4, Sheet.CellCount(10, s));
    }

    [Fact]
    public void IntervalModeTakesEachMultipleWithinTheTrimmedLength()
    {
      var s = new Settings { SheetBy = SheetBy.Interval, IntervalValue = 1, IntervalUnit = TimeUnit.Min };
      // Multiples of 60 below 200 are 60, 120 and 180.
      Assert.Equal(new[] { 60.0, 120.0, 180.0 }, Sheet.Times(200, s));
      // 180 is the end itself, so it is left out.
      Assert.Equal(new[] { 60.0, 120.0 }, Sheet.Times(180, s));
      s.TrimStart = 70; s.TrimEnd = 10;
      // The trimmed span 70 to 190 holds only the multiples 120 and 180.
      Assert.Equal(new[] { 120.0, 180.0 }, Sheet.Times(200, s));
      s.IntervalValue = 30; s.IntervalUnit = TimeUnit.Sec;
      Assert.Equal(4, Sheet.CellCount(200, s));   // 90, 120, 150, 180
      // 간격보다 짧으면 가운데 한 칸
      Assert.Equal(new[] { 20.0 }, Sheet.Times(40, new Settings { SheetBy = SheetBy.Interval }));
    }
  }
}
