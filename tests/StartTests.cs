using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace VideoCapture.Tests
{
  public class StartTests
  {
    // 설정 파일은 시험마다 새 폴더에 (사용자의 설정은 건드리지 않는다)
    public StartTests() { AppInfo.DataDir = Clips.NewDir("data"); }

    [Fact]
    public void OptionsChangedInTheWindowComeBackAtTheNextStart()
    {
      string dir = Clips.NewDir("out");
      var s = new Settings { Tab = 1, Cols = 7, SheetFormat = ImgFormat.Png, SheetSave = SaveMode.Fixed, SheetDir = dir,
                             Step = StepMode.PerSec, PerSec = 3, RangeFrom = "0:05" };
      using (var f = new MainForm(s, new[] { Clips.H264 }))
      {
        f.Show();
        Application.DoEvents();
        f.Close();
      }
      Settings back = Settings.Load();
      Assert.Equal(1, back.Tab);
      Assert.Equal(7, back.Cols);
      Assert.Equal(ImgFormat.Png, back.SheetFormat);
      Assert.Equal(SaveMode.Fixed, back.SheetSave);
      Assert.Equal(dir, back.SheetDir);
      Assert.Equal(StepMode.PerSec, back.Step);
      Assert.Equal(3, back.PerSec);
      Assert.Equal("0:05", back.RangeFrom);
      Assert.True(back.WinW > 0 && back.WinH > 0);
    }

    [Fact]
    public void BrokenSettingsFileGivesDefaults()
    {
      File.WriteAllText(Path.Combine(AppInfo.DataDir, "settings.xml"), "<Settings><Cols>x");
      Settings s = Settings.Load();
      Assert.Equal(4, s.Cols);
      Assert.Equal("", s.SheetDir);
    }
  }
}
