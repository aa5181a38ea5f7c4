/*
 * Tests for saving frames from the sample clip and counting them ahead of time. The count from
 * Frames.Estimate must match the files Frames.Save writes. Each file name carries the zero-padded
 * index of the source frame. Bad start and end texts must be refused with a message that names the
 * faulty field, and a start past the clip's end must save nothing.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VideoCapture.Tests
{
  public class FramesTests
  {
    /// <summary>
    /// Saves the sample clip, passing its probed estimate as the expected count, and returns the
    /// file names sorted so tests can check them by position.
    /// </summary>
    static string[] Saved(Settings s, out FramesResult r)
    {
      r = Frames.Save(Clips.H264, s, Frames.Estimate(VideoReader.Probe(Clips.H264), s), null, CancellationToken.None);
      return Directory.GetFiles(r.Dir).Select(Path.GetFileName).OrderBy(x => x).ToArray();
    }

    [Fact]
    public void SaveWritesTheEstimatedFramesBesideTheVideo()
    {
      // The clip is copied into a fresh folder so that the default output folder, which sits
      // beside the video, is also fresh.
      string dir = Clips.NewDir("video");
      string video = Path.Combine(dir, "clip.mp4");
      File.Copy(Clips.H264, video);
      var s = new Settings { Step = StepMode.EveryN, EveryN = 5, FrameFormat = ImgFormat.Png };
      // 60 is passed as the expected count; it is checked against Estimate at the end.
      FramesResult r = Frames.Save(video, s, 60, null, CancellationToken.None);
      Assert.Equal(Path.Combine(dir, "clip_frames"), r.Dir);
      string[] files = Directory.GetFiles(r.Dir).Select(Path.GetFileName).OrderBy(x => x).ToArray();
      Assert.Equal(60, r.Saved);
      Assert.Equal(60, files.Length);
      Assert.Equal("clip_000000.png", files[0]);
      // The last index 295 is 59 × 5, so every fifth frame of a 300-frame clip is saved.
      Assert.Equal("clip_000295.png", files[59]);
      Assert.Equal(60, Frames.Estimate(VideoReader.Probe(video), s));
    }

    [Fact]
    public void PerSecondOverAPartMatchesTheEstimate()
    {
      // An empty RangeTo means the range runs to the end of the clip; FrameSave.Fixed sends the
      // files to FrameDir.
      var s = new Settings { Range = RangeMode.Part, RangeFrom = "0:02", RangeTo = "", Step = StepMode.PerSec, PerSec = 2,
                             FrameSave = SaveMode.Fixed, FrameDir = Clips.NewDir("frames") };
      FramesResult r;
      string[] files = Saved(s, out r);
      Assert.Equal(16, Frames.Estimate(VideoReader.Probe(Clips.H264), s));
      Assert.Equal(16, r.Saved);
      // Two shots a second on a 30 fps clip gives a step of 15 frames, and starting at 0:02 gives
      // the first index 60 (2 × 30).
      Assert.Equal(new[] { "h264_000060.jpg", "h264_000075.jpg", "h264_000090.jpg" }, files.Take(3));
      // From index 60 to 285 in steps of 15 is 16 files, which matches the estimate.
      Assert.Equal("h264_000285.jpg", files.Last());
    }

    [Fact]
    public void EstimateCountsTheRangeAndStep()
    {
      // Duration is in 100 ns units: 100,000,000 × 100 ns = 10 s.
      var info = new VideoInfo { Duration = 100000000, Fps = 30 };   // 10초, 300 프레임
      Assert.Equal(300, Frames.Estimate(info, new Settings()));
      // The range from 2 s to 5 s is 3 s × 30 fps = 90 frames.
      Assert.Equal(90, Frames.Estimate(info, new Settings { Range = RangeMode.Part, RangeFrom = "2", RangeTo = "5" }));
      // Every fifth frame of those 90 gives 18.
      Assert.Equal(18, Frames.Estimate(info, new Settings { Range = RangeMode.Part, RangeFrom = "2", RangeTo = "5", Step = StepMode.EveryN, EveryN = 5 }));
      // Two a second over 10 s gives 20.
      Assert.Equal(20, Frames.Estimate(info, new Settings { Step = StepMode.PerSec, PerSec = 2 }));
      // 초당 장수가 fps 보다 많으면 모든 프레임
      Assert.Equal(300, Frames.Estimate(info, new Settings { Step = StepMode.PerSec, PerSec = 120 }));
      // 끝이 길이보다 뒤면 끝까지
      Assert.Equal(150, Frames.Estimate(info, new Settings { Range = RangeMode.Part, RangeFrom = "5", RangeTo = "1:00" }));
    }

    [Fact]
    public void BadRangesAreRefusedWithTheirReason()
    {
      // A start with an empty end is accepted, and null means no error.
      Assert.Null(Frames.CheckRangeText(new Settings { Range = RangeMode.Part, RangeFrom = "1:00", RangeTo = "" }));
      Assert.Contains("시작 시간", Frames.CheckRangeText(new Settings { Range = RangeMode.Part, RangeFrom = "abc" }));
      Assert.Contains("끝 시간", Frames.CheckRangeText(new Settings { Range = RangeMode.Part, RangeFrom = "0", RangeTo = "x" }));
      Assert.Contains("뒤여야", Frames.CheckRangeText(new Settings { Range = RangeMode.Part, RangeFrom = "0:05", RangeTo = "0:02" }));

      // The start 0:30 lies past the 10-second length passed to Range below.
      var late = new Settings { Range = RangeMode.Part, RangeFrom = "0:30", FrameSave = SaveMode.Fixed, FrameDir = Clips.NewDir("frames") };
      double from, to;
      Assert.Contains("보다 뒤입니다", Frames.Range(late, 10, out from, out to));
      // A range that starts past the end gives an estimate of 0.
      Assert.Equal(0, Frames.Estimate(VideoReader.Probe(Clips.H264), late));
      // Save throws InvalidOperationException before writing, so FrameDir stays empty.
      var e = Assert.Throws<System.InvalidOperationException>(() => Frames.Save(Clips.H264, late, 0, null, CancellationToken.None));
      Assert.Contains("보다 뒤입니다", Imaging.ErrorText(e));
      Assert.Empty(Directory.GetFiles(late.FrameDir));
    }

    [Fact]
    public void SavingErrorsReadAsCannotSave()
    {
      // IO failures get the cannot-save prefix ahead of their own message.
      Assert.StartsWith("저장할 수 없음: ", Imaging.ErrorText(new IOException("disk full")));
      // A VideoException's message is passed through unchanged.
      Assert.Equal("읽기 실패: 동영상이 깨져 있음", Imaging.ErrorText(new VideoException(VideoErrorKind.Read, "읽기 실패: 동영상이 깨져 있음")));
    }
  }
}
