/*
 * Drives PreviewForm on the sample clip through a subclass. The subclass reads the form's private
 * shown time and play button by reflection and sends keys through ProcessCmdKey. Every check runs
 * the message loop with DoEvents and polls with a bounded number of 20 ms sleeps, because the form
 * updates asynchronously. The tests cover stepping and seeking keys, playing to the end, pausing,
 * and a save mode switched on by an environment variable.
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
  public class PreviewTests
  {
    // 창의 키를 눌러 보고, 보이는 프레임의 시간을 읽는다
    class Window : PreviewForm
    {
      /// <summary>
      /// The form opens the sample clip using its probed information.
      /// </summary>
      public Window(Settings s) : base(s, Clips.H264, VideoReader.Probe(Clips.H264)) { }

      public long ShownTime
      {
        // Reads the private currentTime field by reflection; this breaks if the field is renamed.
        get { return (long)typeof(PreviewForm).GetField("currentTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); }
      }

      public string PlayText
      {
        get { return ((Control)typeof(PreviewForm).GetField("btnPlay", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this)).Text; }
      }

      /// <summary>
      /// An empty Message is enough, because only the key value is passed to the form's key
      /// handling.
      /// </summary>
      public void Press(Keys k) { var m = new Message(); ProcessCmdKey(ref m, k); }

      // 보이는 프레임이 frame 이 될 때까지 창을 돌린다
      public void WaitFor(int frame)
      {
        // Polls for up to 200 × 20 ms, about 4 s, and accepts a difference of up to 2 units from
        // the frame's start time.
        for (int i = 0; i < 200 && Math.Abs(ShownTime - Clips.H264Time(frame)) > 2; i++) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.InRange(ShownTime - Clips.H264Time(frame), -2, 2);
      }
    }

    internal static void Pump(Func<bool> until)
    {
      // Runs the message loop for up to 1500 × 20 ms, about 30 s, or until the condition holds.
      for (int i = 0; i < 1500 && !until(); i++) { Application.DoEvents(); Thread.Sleep(20); }
    }

    [Fact]
    public void TestSwitchSavesThreeScenesIntoTheFramesFolder()
    {
      var s = new Settings { FrameSave = SaveMode.Fixed, FrameDir = Clips.NewDir("scenes") };
      // The variable is set only for this test and cleared in the finally block, so other tests
      // see the normal preview.
      Environment.SetEnvironmentVariable("IZ_TEST_PREVIEW_SAVE", "1");
      try
      {
        using (var f = new Window(s))
        {
          f.Show();
          // Waits until exactly three images exist in the scenes folder.
          Pump(() => Directory.GetFiles(s.FrameDir).Length == 3);
          // 0.12, 0.22, 0.61 of 300 frames; 0.37 only moves
          f.WaitFor(111);
          f.Close();
        }
      }
      finally { Environment.SetEnvironmentVariable("IZ_TEST_PREVIEW_SAVE", null); }
      // The file indices 36, 66 and 183 are 0.12, 0.22 and 0.61 of 300.
      Assert.Equal(new[] { "h264_000036.jpg", "h264_000066.jpg", "h264_000183.jpg" },
                   Directory.GetFiles(s.FrameDir).Select(Path.GetFileName).OrderBy(x => x));
    }

    [Fact]
    public void KeysStepAndSeekToTheRightFrames()
    {
      using (var f = new Window(new Settings { Range = RangeMode.Part, RangeFrom = "0:02" }))
      {
        f.Show();
        f.WaitFor(59);                        // 구간의 시작 2초를 덮는 프레임 (1.969 ~ 2.002초)
        f.Press(Keys.Right); f.WaitFor(60);
        f.Press(Keys.Right); f.WaitFor(61);
        f.Press(Keys.Left); f.WaitFor(60);
        // With Shift, Right moves from frame 60 to 89 and Left moves from 89 back to 59.
        f.Press(Keys.Right | Keys.Shift); f.WaitFor(89);
        f.Press(Keys.Left | Keys.Shift); f.WaitFor(59);
        // End goes to the last frame (299), and Right there stays put; Home goes to frame 0, and
        // Left there stays put.
        f.Press(Keys.End); f.WaitFor(299);
        f.Press(Keys.Right); f.WaitFor(299);   // 끝에서는 그대로
        f.Press(Keys.Home); f.WaitFor(0);
        f.Press(Keys.Left); f.WaitFor(0);
        f.Close();
      }
    }

    [Fact]
    public void PlayRunsToTheEndAndStops()
    {
      using (var f = new Window(new Settings { Range = RangeMode.Part, RangeFrom = "0:09" }))
      {
        f.Show();
        // A start of 0:09 first shows frame 269, the frame covering that time.
        f.WaitFor(269);
        var started = DateTime.Now;
        f.Press(Keys.Space);
        // The 30 frames from 269 to 299 last about one second at 30 fps, which is why the time
        // bounds below are 0.7 to 3 s.
        f.WaitFor(299);
        // 1초 남짓을 제 속도로
        Assert.InRange((DateTime.Now - started).TotalSeconds, 0.7, 3);
        // The button goes back to ▶ once playback reaches the end.
        Pump(() => f.PlayText == "▶");
        Assert.Equal("▶", f.PlayText);
        f.Close();
      }
    }

    /// <summary>
    /// Pumps messages while waiting, so the form keeps playing or repainting during the wait.
    /// </summary>
    internal static void Wait(double seconds)
    {
      var end = DateTime.Now.AddSeconds(seconds);
      Pump(() => DateTime.Now > end);
    }

    [Fact]
    public void PauseShowsPlayAndPlayGoesOnFromWhereItStopped()
    {
      using (var f = new Window(new Settings()))
      {
        f.Show();
        f.WaitFor(0);
        f.Press(Keys.Space);
        // ⏸ on the button shows that playback has started.
        Pump(() => f.PlayText == "⏸");
        Wait(0.5);
        f.Press(Keys.Space);
        Pump(() => f.PlayText == "▶");
        Assert.Equal("▶", f.PlayText);
        Wait(2);
        // The time is read after two seconds in the paused state. It is the baseline for the next
        // short play spell.
        long paused = f.ShownTime;
        f.Press(Keys.Space);
        Wait(0.5);
        f.Press(Keys.Space);
        Wait(0.3);
        // 멈춘 2초는 재생 시간이 아니다
        Assert.InRange(f.ShownTime - paused, 0, 15000000);
        f.Close();
      }
    }
  }
}
