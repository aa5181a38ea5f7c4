using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace VideoCapture
{
  // 한 동영상의 프레임 저장 결과
  internal class FramesResult
  {
    public long Saved;
    public string Dir;
  }

  // 프레임 저장: 범위 · 간격 · 이름 · 저장
  internal static class Frames
  {
    // 원본 옆 "영상이름_frames" 또는 지정 폴더 (create 면 만든다)
    public static string OutputDir(string video, Settings s, bool create)
    {
      string dir = s.FrameSave == SaveMode.Fixed ? s.FrameDir
        : Path.Combine(Path.GetDirectoryName(video), Path.GetFileNameWithoutExtension(video) + "_frames");
      if (create) Directory.CreateDirectory(dir);
      return dir;
    }

    // 영상이름_000123.jpg
    public static string FileName(string video, long frame, ImgFormat f)
    {
      return Path.GetFileNameWithoutExtension(video) + "_" + frame.ToString("000000") + Imaging.Ext(f);
    }

    // 구간 글자가 잘못되었으면 그 안내, 괜찮으면 null
    public static string CheckRangeText(Settings s)
    {
      if (s.Range == RangeMode.All) return null;
      double? from = TimeText.Parse(s.RangeFrom);
      if (!from.HasValue) return "구간의 시작 시간을 확인해 주세요. (예: 00:01:00 또는 1:00)";
      if (s.RangeTo.Trim().Length == 0) return null;
      double? to = TimeText.Parse(s.RangeTo);
      if (!to.HasValue) return "구간의 끝 시간을 확인해 주세요. (예: 00:02:30, 비우면 끝까지)";
      return to <= from ? "구간의 끝이 시작보다 뒤여야 합니다." : null;
    }

    /// <summary>
    /// The range in seconds for a video of this length; the reason when it does not fit, else
    /// null. An empty or too late end means the end of the video.
    /// </summary>
    public static string Range(Settings s, double seconds, out double from, out double to)
    {
      from = 0; to = seconds;
      if (s.Range == RangeMode.All) return null;
      string bad = CheckRangeText(s);
      if (bad != null) return bad;
      from = TimeText.Parse(s.RangeFrom).Value;
      double? end = s.RangeTo.Trim().Length > 0 ? TimeText.Parse(s.RangeTo) : null;
      if (end.HasValue && end.Value < seconds) to = end.Value;
      return from >= seconds ? "시작 시간이 동영상 길이(" + TimeText.Format(seconds, false) + ")보다 뒤입니다." : null;
    }

    /// <summary>
    /// Frame numbers [first, end) of the range, on the video's frame grid (frame k starts at
    /// k / fps); false when the range does not fit.
    /// </summary>
    static bool Span(Settings s, double seconds, double fps, out long first, out long end)
    {
      first = end = 0;
      double from, to;
      if (Range(s, seconds, out from, out to) != null) return false;
      long total = (long)Math.Round(seconds * fps);
      first = (long)Math.Ceiling(from * fps - 1e-6);
      end = Math.Min(total, (long)Math.Ceiling(to * fps - 1e-6));
      return end > first;
    }

    // 간격에 맞는 프레임인지 (i = 구간 안 순번)
    static bool Takes(Settings s, double fps, long i)
    {
      switch (s.Step)
      {
        case StepMode.EveryN: return i % Math.Max(1, s.EveryN) == 0;
        // 초당 N장: 1/N 초마다 그 칸의 첫 프레임
        case StepMode.PerSec: return i == 0 || Math.Floor(i * s.PerSec / fps) > Math.Floor((i - 1) * s.PerSec / fps);
        default: return true;
      }
    }

    // Save 가 쓸 장수
    public static long Estimate(VideoInfo info, Settings s)
    {
      long first, end;
      if (info == null || info.Fps <= 0 || !Span(s, info.Seconds, info.Fps, out first, out end)) return 0;
      long n = end - first;
      switch (s.Step)
      {
        case StepMode.EveryN: return (n + Math.Max(1, s.EveryN) - 1) / Math.Max(1, s.EveryN);
        case StepMode.PerSec: return Math.Min(n, (long)Math.Floor((n - 1) * s.PerSec / info.Fps) + 1);
        default: return n;
      }
    }

    // 구간의 프레임을 차례로 읽어 간격에 맞는 것만 저장한다. progress(저장한 장수, 예상 장수)
    public static FramesResult Save(string video, Settings s, long expected, Action<long, long> progress, CancellationToken ct)
    {
      var r = new FramesResult();
      using (VideoReader v = VideoReader.Open(video))
      {
        long first, end;
        string why = Range(s, v.Duration / 1e7, out double from, out double to);
        if (why != null) throw new InvalidOperationException(why);
        if (!Span(s, v.Duration / 1e7, v.Fps, out first, out end)) return r;
        r.Dir = OutputDir(video, s, true);
        v.Seek((long)(from * 1e7));
        for (RawFrame f; (f = v.ReadNext()) != null;)
          using (f)
          {
            ct.ThrowIfCancellationRequested();
            long k = v.FrameNumber(f.Time);
            if (k >= end) break;
            if (k < first || !Takes(s, v.Fps, k - first)) continue;
            using (Bitmap bmp = v.ToBitmap(f))
              Imaging.Save(bmp, Path.Combine(r.Dir, FileName(video, k, s.FrameFormat)), s.FrameFormat, s.FrameQuality);
            r.Saved++;
            progress?.Invoke(r.Saved, Math.Max(expected, r.Saved));
          }
      }
      return r;
    }

    // 미리 보기에서 고른 장면 하나
    public static string SaveOne(string video, Bitmap bmp, long frame, Settings s)
    {
      string path = Path.Combine(OutputDir(video, s, true), FileName(video, frame, s.FrameFormat));
      Imaging.Save(bmp, path, s.FrameFormat, s.FrameQuality);
      return path;
    }
  }
}
