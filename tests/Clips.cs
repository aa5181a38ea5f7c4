using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoCapture.Tests
{
  // 시험용 동영상을 ffmpeg 로 만든다 (한 번 만든 것은 다시 쓴다)
  internal static class Clips
  {
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "izvc-clips");

    static Clips()
    {
      // 설정 · 확인 기록은 시험 폴더에
      AppInfo.DataDir = NewDir("data");
    }

    public static string NewDir(string name)
    {
      string d = Path.Combine(Path.GetTempPath(), "izvc-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
      Directory.CreateDirectory(d);
      return d;
    }

    // lavfi 입력과 인코더 인자로 만든다
    public static string Make(string name, string input, string codec)
    {
      Directory.CreateDirectory(Dir);
      string path = Path.Combine(Dir, name);
      if (File.Exists(path)) return path;
      var p = Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error -f lavfi -i " + input + " " + codec + " \"" + path + "\"")
      { UseShellExecute = false });
      p.WaitForExit();
      Assert.Equal(0, p.ExitCode);
      return path;
    }

    // 10초, 29.97fps, 320×240 H.264
    public static string H264 { get { return Make("h264.mp4", "testsrc=size=320x240:rate=30000/1001:duration=10", "-c:v libx264 -pix_fmt yuv420p"); } }
  }
}
