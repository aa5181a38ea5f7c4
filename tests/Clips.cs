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

    // 10초, 29.97fps, 320×240 H.264 (300 프레임, 프레임 k 는 k × 1001/30000 초)
    public static string H264 { get { return Make("h264.mp4", "testsrc=size=320x240:rate=30000/1001:duration=10", "-c:v libx264 -pix_fmt yuv420p"); } }

    // 6초, 25fps, 256×144 VP9
    public static string Vp9 { get { return Make("vp9.webm", "testsrc=size=256x144:rate=25:duration=6", "-c:v libvpx-vp9 -b:v 200k"); } }

    // 프레임 k 의 시작 (100ns)
    public static long H264Time(int k) { return (long)Math.Round(k * 1001 / 30000.0 * 1e7); }
  }
}
