/*
 * Runs MainForm and Settings end to end, with a fresh data folder set before every test. Options
 * given to the window must come back from Settings.Load after the window closes, and a truncated
 * settings file must give defaults. Pressing Go twice while a file is being read must make exactly
 * one sheet. The last test reaches private fields by reflection and pumps messages until the run
 * ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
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
      // The test never sets the window size, so positive values show that closing the form stored
      // a size of its own.
      Assert.True(back.WinW > 0 && back.WinH > 0);
    }

    [Fact]
    public void BrokenSettingsFileGivesDefaults()
    {
      // The XML is cut off mid-element so it cannot parse, and Load must fall back to defaults
      // instead of throwing.
      File.WriteAllText(Path.Combine(AppInfo.DataDir, "settings.xml"), "<Settings><Cols>x");
      Settings s = Settings.Load();
      Assert.Equal(4, s.Cols);
      Assert.Equal("", s.SheetDir);
    }

    [Fact]
    public void GoPressedTwiceWhileReadingMakesOneRun()
    {
      string dir = Clips.NewDir("out");
      var s = new Settings { SheetSave = SaveMode.Fixed, SheetDir = dir, OpenFolder = false };
      // 프로그램처럼 await 뒤가 창의 스레드로 돌아오게 한다
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      using (var f = new MainForm(s, new[] { Clips.H264 }))
      {
        Func<string, object> field = name => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        var jobs = (System.Collections.IList)field("jobs");
        var go = (Button)field("btnGo");
        // 목록에 들어온 바로 그때 (정보를 읽기 전에) 두 번 누른다. 파일은 창을 만들 때 벌써 들어왔을 수도 있다
        bool pressed = false;
        // Runs on every status text change but presses only once, the first time the job list
        // holds exactly one entry. The direct call after Show covers a file that was already
        // listed before the handler was attached.
        EventHandler press = (o, e) => { if (jobs.Count == 1 && !pressed) { pressed = true; go.PerformClick(); go.PerformClick(); } };
        ((ToolStripStatusLabel)field("status")).TextChanged += press;
        f.Show();
        press(null, null);
        PreviewTests.Pump(() => !(bool)field("running") && Directory.GetFiles(dir).Length > 0);
        PreviewTests.Wait(2);
        f.Close();
      }
      // A single sheet file shows that the second click did not start another run.
      Assert.Equal(new[] { "h264_sheet.jpg" }, Directory.GetFiles(dir).Select(Path.GetFileName));
    }
  }
}
