/*
 * Probes and decodes generated clips through VideoReader. Probe must report length, size, frame
 * rate and codec, report rotated video upright, and sort files that cannot open by error kind and
 * message. GrabAt is checked for the frame that covers a requested time, for reading onward and
 * for seeking back. Its pixels are compared with the same frame decoded to raw RGB by an ffmpeg
 * process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace VideoCapture.Tests
{
  // Media Foundation 자리에 선 stubs/mf.c 를 프로그램처럼 거쳐 읽는다
  public class VideoTests
  {
    [Fact]
    public void ProbeGivesLengthSizeAndRate()
    {
      VideoInfo a = VideoReader.Probe(Clips.H264);
      Assert.Null(a.Error);
      // 10.01 seconds at 29.97 frames per second is about 300 frames, and both values are compared
      // to two decimal places.
      Assert.Equal(10.01, a.Seconds, 2);
      Assert.Equal(320, a.Width);
      Assert.Equal(240, a.Height);
      Assert.Equal(29.97, a.Fps, 2);
      Assert.Equal("H.264", a.Codec);

      VideoInfo b = VideoReader.Probe(Clips.Vp9);
      Assert.Equal(new object[] { 6.0, 256, 144, 25.0, "VP9" }, new object[] { Math.Round(b.Seconds, 2), b.Width, b.Height, b.Fps, b.Codec });
    }

    [Fact]
    public void RotatedVideoIsReportedUpright()
    {
      string flat = Clips.Make("flat.mp4", "testsrc=size=320x180:rate=30:duration=2", "-c:v libx264 -pix_fmt yuv420p");
      string path = Path.Combine(Clips.Dir, "portrait.mp4");
      // Copies the stream unchanged and only adds a 90-degree rotate tag, so the stored frames
      // stay 320x180 and the swapped size must come from VideoReader.
      Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error -i \"" + flat + "\" -c copy -metadata:s:v:0 rotate=90 \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
      VideoInfo i = VideoReader.Probe(path);
      Assert.Equal(180, i.Width);
      Assert.Equal(320, i.Height);
      using (VideoReader v = VideoReader.Open(path))
      using (Bitmap bmp = v.GrabAt(0, out _))
        Assert.Equal(new Size(180, 320), bmp.Size);
    }

    [Fact]
    public void FilesThatCannotOpenSayWhy()
    {
      string dir = Clips.NewDir("bad");
      string text = Path.Combine(dir, "text.mp4");
      File.WriteAllText(text, "not a video");
      VideoInfo t = VideoReader.Probe(text);
      Assert.Equal(VideoErrorKind.Unsupported, t.ErrorKind);
      Assert.StartsWith("열 수 없음: 지원하지 않는 형식", t.Error);

      VideoInfo s = VideoReader.Probe(Clips.Make("sound.m4a", "sine=f=440:duration=2", "-c:a aac"));
      Assert.Equal(VideoErrorKind.NoVideo, s.ErrorKind);

      VideoInfo m = VideoReader.Probe(Path.Combine(dir, "none.mp4"));
      Assert.Equal("열 수 없음: 파일이 없음", m.Error);
      Assert.Equal(-1, m.Bytes);
    }

    [Fact]
    public void MissingDecoderNamesItsExtension()
    {
      string hevc = Clips.Make("hevc.mp4", "testsrc=size=160x120:rate=25:duration=1", "-c:v libx265 -x265-params log-level=none -tag:v hvc1");
      // While this variable is set, Probe must treat the listed decoders as absent. The finally
      // clears it, and the last Probe shows that the same HEVC file then opens.
      Environment.SetEnvironmentVariable("MF_MISSING_DECODERS", "hevc,vp9");
      try
      {
        VideoInfo h = VideoReader.Probe(hevc);
        Assert.Equal(VideoErrorKind.Hevc, h.ErrorKind);
        Assert.Equal("열 수 없음: HEVC 확장 필요", h.Error);
        Assert.Equal(VideoErrorKind.Vp9, VideoReader.Probe(Clips.Vp9).ErrorKind);
      }
      finally { Environment.SetEnvironmentVariable("MF_MISSING_DECODERS", null); }
      Assert.Null(VideoReader.Probe(hevc).Error);
    }

    [Fact]
    public void GrabAtGivesTheFrameThatCoversATime()
    {
      using (VideoReader v = VideoReader.Open(Clips.H264))
      {
        long t;
        // 5.0초는 프레임 149 (4.9716 ~ 5.005초) 안
        using (Bitmap bmp = v.GrabAt(50000000, out t))
        {
          // Times are in 100-nanosecond units, so 50000000 is 5.0 s. The returned frame start may
          // differ from the expected one by up to two units.
          Assert.InRange(t - Clips.H264Time(149), -2, 2);
          AssertSameAsFfmpeg(bmp, 149);
        }
        // 이어 읽기: 5.1초는 프레임 152
        using (v.GrabAt(51000000, out t)) Assert.InRange(t - Clips.H264Time(152), -2, 2);
        // 뒤로 찾아가기
        using (v.GrabAt(10000000, out t)) Assert.InRange(t - Clips.H264Time(29), -2, 2);
      }
    }

    // ffmpeg 가 푼 같은 프레임과 색이 거의 같아야 한다
    static void AssertSameAsFfmpeg(Bitmap bmp, int frame)
    {
      string raw = Path.Combine(Clips.NewDir("raw"), "f.raw");
      Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error -i \"" + Clips.H264 + "\" -vf trim=start_frame=" + frame + " -frames:v 1 -f rawvideo -pix_fmt rgb24 \"" + raw + "\"")
      { UseShellExecute = false }).WaitForExit();
      byte[] want = File.ReadAllBytes(raw);
      double diff = 0;
      int n = 0;
      // Samples one pixel in every 16 along each axis, starting at 4, so a 320x240 frame gives 20
      // by 15 = 300 points.
      for (int y = 4; y < 240; y += 16)
        for (int x = 4; x < 320; x += 16, n++)
        {
          Color c = bmp.GetPixel(x, y);
          // The raw file holds packed RGB24 rows of 320 pixels, so pixel (x, y) starts at byte
          // (y*320 + x)*3; for example, (4, 4) starts at byte 3852.
          int o = (y * 320 + x) * 3;
          diff += Math.Abs(c.R - want[o]) + Math.Abs(c.G - want[o + 1]) + Math.Abs(c.B - want[o + 2]);
        }
      // The mean absolute difference per channel over all samples must stay below 12 on the 0-255
      // scale.
      Assert.True(diff / n / 3 < 12, "mean difference " + diff / n / 3);
    }
  }
}
