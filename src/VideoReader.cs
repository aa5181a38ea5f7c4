/*
 * Opens a video file through the Media Foundation Source Reader, has it decode the first video
 * stream to RGB32, and turns chosen frames into GDI+ bitmaps. Open reads the native format's
 * codec, frame rate, rotation and pixel aspect ratio, fixes the output format and the crop area,
 * then reads one sample to learn the start offset t0 and seeks back to 0; every later time is
 * relative to t0. GrabAt seeks, or keeps reading forward, until a frame covers the wanted time.
 * ToBitmap copies that frame's cropped rows and applies aspect and rotation. Probe wraps Open and
 * returns a VideoInfo instead of throwing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace VideoCapture
{
  // 못 여는 까닭 (None = 열림)
  internal enum VideoErrorKind { None, Read, NoVideo, Unsupported, Codec, Hevc, Vp9, Av1 }

  // ── 까닭(Kind)이 붙은 동영상 오류: 정보 읽기와 재생이 같이 쓴다
  internal class VideoException : Exception
  {
    /// <summary>
    /// Callers branch on Kind rather than parsing the Korean message.
    /// </summary>
    public VideoErrorKind Kind;
    public VideoException(VideoErrorKind kind, string message, Exception inner = null)
      : base(message, inner) { Kind = kind; }
  }

  // ── 파일 하나를 읽은 결과
  internal class VideoInfo
  {
    public long Duration;  // 100ns, 모르면 0
    public int Width;
    public int Height;
    public double Fps;
    public string Codec = "";
    /// <summary>
    /// Probe stores -1 here when the file size cannot be read.
    /// </summary>
    public long Bytes;
    public string Error;   // 못 열었으면 한국말, 열렸으면 null
    public VideoErrorKind ErrorKind;

    /// <summary>
    /// Duration is in 100-nanosecond ticks, so dividing by 1e7 gives seconds: 900000000 is 90 s.
    /// </summary>
    public double Seconds { get { return Duration / 1e7; } }
  }

  // ── 한 프레임: 화면은 Dispose 할 때까지 쓴다
  internal sealed class RawFrame : IDisposable
  {
    public long Time;       // 100ns
    public long Dur;
    /// <summary>
    /// The sample belongs to this frame and is released in Dispose, so ToBitmap must run before the
    /// frame is disposed.
    /// </summary>
    internal IMFSample Sample;

    public void Dispose()
    {
      MF.Release(Sample);
      Sample = null;
    }
  }

  // ── Media Foundation Source Reader: 앞쪽으로만 읽기만 한다(거꾸로 재생 없음)
  internal sealed class VideoReader : IDisposable
  {
    private IMFSourceReader reader;
    /// <summary>
    /// bufW and bufH are the decoded buffer size and stride is its row pitch in bytes. A negative
    /// stride means the rows are stored bottom-up, which ToBitmap handles.
    /// </summary>
    private int bufW, bufH, stride;
    private int cropX, cropY, cropW, cropH; // 찌꺼기 테두리를 뺀 화면
    public int Rotation;                    // 회전 메타데이터
    public double Fps;
    public long Duration;
    /// <summary>
    /// Open replaces an unusable Fps with 30, so after Open this is 1e7 / Fps, e.g. 400000 ticks at
    /// 25 fps.
    /// </summary>
    public long FrameDur { get { return Fps > 0 ? (long)(1e7 / Fps) : 333667L; } }

    public int Width
    {
      get
      {
        // The cropped width is scaled by the pixel aspect ratio, and width and height swap at 90
        // or 270 degrees. A 720×480 crop with par 1.185 reports 853×480, or 480×853 when rotated.
        int w = (int)Math.Round(cropW * par);
        return Rotation % 180 != 0 ? cropH : w;
      }
    }

    public int Height
    {
      get
      {
        int w = (int)Math.Round(cropW * par);
        return Rotation % 180 != 0 ? w : cropH;
      }
    }

    // 허용 오차(100ns 단위)
    public const long Tol = 5000;

    private double par = 1;
    public string Codec = "";
    private long lastEnd = -1; // 읽기 끝(상대 시간). 다음 잡기가 이어받는지 정하는 데 쓴다
    // 컨테이너 시작 시각 — 화면 시간은 거기를 0으로 본다
    private long t0;

    private VideoReader() { }

    // 프로브: 파일 하나를 읽어 크기·길이·fps·코덱을, 못 열면 오류와 그 까닭을 돌려준다
    public static VideoInfo Probe(string path)
    {
      var r = new VideoInfo();
      // A failed size lookup is recorded as -1 but does not stop the probe.
      try { r.Bytes = new FileInfo(path).Length; }
      catch { r.Bytes = -1; }
      try
      {
        using (VideoReader v = Open(path))
        {
          r.Duration = v.Duration;
          r.Width = v.Width;
          r.Height = v.Height;
          r.Fps = v.Fps;
          r.Codec = v.Codec;
          // A file that opens but reports no duration still counts as an error, with its size and
          // codec already filled in.
          if (v.Duration <= 0)
          {
            r.Error = "열 수 없음: 길이를 알 수 없음";
            r.ErrorKind = VideoErrorKind.Read;
          }
        }
      }
      catch (VideoException ex)
      {
        r.Error = ex.Message;
        r.ErrorKind = ex.Kind;
      }
      catch (Exception ex)
      {
        r.Error = "열 수 없음: " + ShortError(ex);
        r.ErrorKind = VideoErrorKind.Read;
      }
      return r;
    }

    // 영상 스트림을 열고 RGB32 로 읽도록 맞춘다
    public static VideoReader Open(string path)
    {
      if (!File.Exists(path))
        throw new VideoException(VideoErrorKind.Read, "열 수 없음: 파일이 없음");
      MF.EnsureStarted();

      var v = new VideoReader();
      IMFAttributes attrs = null;
      IMFMediaType outType = null, mt = null, cur = null;
      try
      {
        // 출력 형식 변환(RGB32)을 켠다
        MF.Check(MF.MFCreateAttributes(out attrs, 1));
        Guid processing = MF.SOURCE_READER_ENABLE_VIDEO_PROCESSING;
        // Turning on video processing lets the reader convert decoded frames to RGB32, which the
        // output type set below requests.
        MF.Check(attrs.SetUINT32(ref processing, 1));
        int hr = MF.MFCreateSourceReaderFromURL(path, attrs, out v.reader);
        if (hr < 0) throw OpenError(hr);

        // All streams are deselected first so the reader delivers only the first video stream and
        // no audio is decoded; a failure to select video means the file has none.
        v.reader.SetStreamSelection(MF.MF_SOURCE_READER_ALL_STREAMS, false);
        hr = v.reader.SetStreamSelection(MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM, true);
        if (hr < 0)
          throw new VideoException(VideoErrorKind.NoVideo, "열 수 없음: 영상이 없는 파일(소리만 있음)");

        // 본래 형식
        hr = v.reader.GetNativeMediaType(MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM, 0, out mt);
        if (hr < 0) throw new VideoException(VideoErrorKind.NoVideo, "열 수 없음: 영상이 없는 파일(소리만 있음)");
        Guid sub;
        {
          Guid g = MF.MT_SUBTYPE;
          mt.GetGUID(ref g, out sub);
        }
        v.Codec = CodecName(sub);

        {
          Guid g;
          long lv;
          g = MF.MT_FRAME_RATE;
          if (mt.GetUINT64(ref g, out lv) >= 0)
          {
            // The frame rate is packed with the numerator in the high 32 bits and the denominator
            // in the low 32, so 30000 over 1001 gives about 29.97.
            long num = (lv >> 32) & 0xFFFFFFFFL, den = lv & 0xFFFFFFFFL;
            if (num > 0 && den > 0) v.Fps = (double)num / den;
          }

          int iv;
          g = MF.MT_VIDEO_ROTATION;
          if (mt.GetUINT32(ref g, out iv) >= 0)
            v.Rotation = ((iv % 360) + 360) % 360 / 90 * 90;

          long px;
          g = MF.MT_PIXEL_ASPECT_RATIO;
          if (mt.GetUINT64(ref g, out px) >= 0)
          {
            long num = (px >> 32) & 0xFFFFFFFFL, den = px & 0xFFFFFFFFL;
            if (num > 0 && den > 0)
            {
              v.par = (double)num / den;
              // Ratios within 1% of square, or outside 0.25 to 4, are treated as 1, so ToBitmap
              // resamples only for a real, plausible aspect.
              if (Math.Abs(v.par - 1.0) < 0.01 || v.par < 0.25 || v.par > 4.0) v.par = 1.0;
            }
          }
        }

        // The native aperture is read before the output type changes and is used only when the
        // RGB32 type carries none.
        MFVideoArea? nativeArea = Aperture(mt); // 본래 형식 화면

        // 출력 형식: RGB32 — 코덱이 없으면 이 단계에서 실패한다
        MF.Check(MF.MFCreateMediaType(out outType));
        {
          Guid g = MF.MT_MAJOR_TYPE, gv = MF.MediaType_Video;
          MF.Check(outType.SetGUID(ref g, ref gv));
          g = MF.MT_SUBTYPE; gv = MF.VideoFormat_RGB32;
          MF.Check(outType.SetGUID(ref g, ref gv));
        }
        hr = v.reader.SetCurrentMediaType(MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM, IntPtr.Zero, outType);
        // CodecError turns this failure into a kind that names the missing decoder when the native
        // subtype is one it recognises.
        if (hr < 0) throw CodecError(sub, hr);

        MF.Check(v.reader.GetCurrentMediaType(MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM, out cur));
        {
          Guid g;
          long lv;
          g = MF.MT_FRAME_SIZE;
          MF.Check(cur.GetUINT64(ref g, out lv));
          // The frame size is packed with the width in the high 32 bits and the height in the low
          // 32.
          v.bufW = (int)((lv >> 32) & 0xFFFFFFFFL);
          v.bufH = (int)(lv & 0xFFFFFFFFL);
          if (v.bufW <= 0 || v.bufH <= 0)
            throw new VideoException(VideoErrorKind.Read, "열 수 없음: 화면 크기를 알 수 없음");
          g = MF.MT_DEFAULT_STRIDE;
          int st;
          // A missing or zero default stride falls back to the width times four bytes per pixel.
          v.stride = cur.GetUINT32(ref g, out st) >= 0 && st != 0 ? st : v.bufW * 4;
        }
        // 화면 = 출력 형식의 최소 표시 영역, 없으면 본래 형식의 것 — 틀 가장자리의 찌꺼기를 뺀다
        MFVideoArea? curArea = Aperture(cur); // 출력 형식 화면
        {
          MFVideoArea? ap = curArea.HasValue ? curArea : nativeArea;
          // The aperture is used only when it lies entirely inside the buffer; otherwise the whole
          // buffer becomes the picture.
          if (ap.HasValue && ap.Value.Width > 0 && ap.Value.Height > 0 &&
              ap.Value.OffsetX >= 0 && ap.Value.OffsetY >= 0 &&
              ap.Value.OffsetX + ap.Value.Width <= v.bufW &&
              ap.Value.OffsetY + ap.Value.Height <= v.bufH)
          {
            v.cropX = ap.Value.OffsetX; v.cropY = ap.Value.OffsetY;
            v.cropW = ap.Value.Width; v.cropH = ap.Value.Height;
          }
          else { v.cropX = 0; v.cropY = 0; v.cropW = v.bufW; v.cropH = v.bufH; }
        }
        {
          Guid g = MF.PD_DURATION;
          PropVariant pv;
          // Duration stays 0 when the source does not report it, which Probe turns into an error.
          if (v.reader.GetPresentationAttribute(MF.MF_SOURCE_READER_MEDIASOURCE, ref g, out pv) >= 0)
            v.Duration = pv.hVal;
        }
        // A frame rate that is missing or above 1000 becomes 30, so FrameDur and FrameNumber stay
        // usable.
        if (v.Fps <= 0 || v.Fps > 1000) v.Fps = 30.0;

        // 컨테이너 시작: 첫 표본 표시 시간(동영상은 보통 0)
        try
        {
          // Reading one frame before any seek gives the container's first timestamp. A start more
          // than 60 seconds from zero leaves t0 at 0, and a failure of this read alone is ignored.
          using (RawFrame first = v.ReadNext())
            if (first != null && Math.Abs(first.Time) < 600000000) // 첫 표본이 60초 안쪽일 때만 — 그 밖이면 0으로
              v.t0 = first.Time;
        }
        catch { }
        // Seeking back to 0 rewinds past the frame just read and resets lastEnd, so the first
        // GrabAt starts from the beginning.
        v.Seek(0);
        return v;
      }
      catch
      {
        // On any failure the half-built reader is released before the exception is rethrown; the
        // finally block releases the temporary COM objects in both cases.
        v.Dispose();
        throw;
      }
      finally
      {
        MF.Release(attrs);
        MF.Release(mt);
        MF.Release(outType);
        MF.Release(cur);
      }
    }

    // 최소 표시 영역
    // (MF_MT_MINIMUM_DISPLAY_APERTURE 는 구조체)
    private static MFVideoArea? Aperture(IMFMediaType t)
    {
      Guid g = MF.MT_MINIMUM_DISPLAY_APERTURE;
      int sz = Marshal.SizeOf(typeof(MFVideoArea));
      IntPtr p = Marshal.AllocCoTaskMem(sz);
      int got;
      try
      {
        // A failed read, or a blob shorter than the structure, yields null so that callers fall
        // back to the full buffer or the native aperture.
        if (t.GetBlob(ref g, p, sz, out got) < 0 || got < sz) return null;
        return (MFVideoArea)Marshal.PtrToStructure(p, typeof(MFVideoArea));
      }
      finally { Marshal.FreeCoTaskMem(p); }
    }

    // FourCC 네 글자, 알려진 형식만 예쁜 이름으로 — 나머지는 원본 그대로
    private static string CodecName(Guid sub)
    {
      // FourCC 는 바이트가 보관 순서(리틀엔디안)로 있다 — H264 는 48 32 36 34
      byte[] b = sub.ToByteArray();
      // Only subtypes ending in this fixed suffix are read as a FourCC in their first four bytes;
      // any other subtype gets an empty name.
      bool tail = sub.ToString().EndsWith("-0000-0010-8000-00aa00389b71");
      if (tail)
      {
        uint fc = BitConverter.ToUInt32(b, 0);
        if (fc > 0x20202020)
        {
          // Bytes are taken from low to high, so the little-endian value reads back in stored
          // order. Spaces are trimmed, and unknown codes are returned as they are.
          string cc = new string(new[] { (char)(fc & 0xFF), (char)((fc >> 8) & 0xFF), (char)((fc >> 16) & 0xFF), (char)((fc >> 24) & 0xFF) }).Trim();
          switch (cc.ToUpperInvariant())
          {
            case "H264": case "AVC1": return "H.264";
            case "HVC1": case "HEVC": case "HEVS": case "H265": return "HEVC";
            case "VP90": return "VP9";
            case "VP80": return "VP8";
            case "AV01": return "AV1";
            case "MP4V": case "M4S2": return "MPEG-4";
            case "MJPG": return "MJPEG";
            case "WVC1": return "VC-1";
            case "WMV1": case "WMV2": case "WMV3": return "WMV";
            default: return cc;
          }
        }
        if (fc == 0x10) return "MPEG-1";
      }
      return "";
    }

    // Source Reader 를 만들지 못한 까닭을 한국말로
    private static VideoException OpenError(int hr)
    {
      // The listed result codes map to a Read or Unsupported reason; any other code is reported as
      // Unsupported with its value in hex.
      switch ((uint)hr)
      {
        case 0x80070002:
        case 0x80070003:
          return new VideoException(VideoErrorKind.Read, "열 수 없음: 파일이 없음");
        case 0x80070005:
          return new VideoException(VideoErrorKind.Read, "열 수 없음: 읽기 권한 없음");
        case 0x80070020:
          return new VideoException(VideoErrorKind.Read, "열 수 없음: 다른 프로그램이 쓰는 중");
        case 0xC00D36B0:
        case 0xC00D36C3:
        case 0xC00D36C4:
        case 0xC00D36E5:
          return new VideoException(VideoErrorKind.Unsupported, "열 수 없음: 지원하지 않는 형식");
        default:
          return new VideoException(VideoErrorKind.Unsupported,
            string.Format("열 수 없음: 지원하지 않는 형식 (0x{0:X8})", hr));
      }
    }

    // 이 기계의 Source Reader 가 붙이지 않는 코덱인지 — HEVC 는 확장
    private static VideoException CodecError(Guid sub, int hr)
    {
      // HEVC, VP9 and AV1 subtypes get their own kinds so callers can point to the missing
      // extension; everything else is Codec, with its name when known and the result code.
      if (sub == MF.VideoFormat_HEVC || sub == MF.VideoFormat_HEVC_ES || sub == MF.VideoFormat_H265)
        return new VideoException(VideoErrorKind.Hevc, "열 수 없음: HEVC 확장 필요");
      if (sub == MF.VideoFormat_VP90)
        return new VideoException(VideoErrorKind.Vp9, "열 수 없음: VP9 확장 필요");
      if (sub == MF.VideoFormat_AV1)
        return new VideoException(VideoErrorKind.Av1, "열 수 없음: AV1 확장 필요");
      string nm = CodecName(sub);
      return new VideoException(VideoErrorKind.Codec,
        "열 수 없음: 이 PC에 맞는 코덱 없음" + (nm.Length > 0 ? " (" + nm + ")" : "") + string.Format(" (0x{0:X8})", hr));
    }

    // 오류를 짧은 한국말로
    public static string ShortError(Exception ex)
    {
      // Messages from the video, IO and access exceptions are passed through unchanged, COM errors
      // become a short text with the hex code, and anything else keeps its own message.
      var ve = ex as VideoException;
      if (ve != null) return ve.Message;
      var io = ex as IOException;
      if (io != null) return io.Message;
      var ua = ex as UnauthorizedAccessException;
      if (ua != null) return ua.Message;
      var co = ex as COMException;
      if (co != null)
        return string.Format("윈도우 동영상 기능 오류 (0x{0:X8})", co.ErrorCode);
      return ex.Message;
    }

    // 위치(100ns, 첫 프레임 기준)로 옮긴다
    public void Seek(long t)
    {
      if (t < 0) t = 0;
      Guid gPos = Guid.Empty;
      // Positions are given relative to the first frame, so t0 is added back. The target is capped
      // one tick before the end: with t0 at 0 and a 10 s duration, a seek to 12 s asks for
      // 99999999.
      long want = t + t0; // 컨테이너 기준 위치
      if (Duration > 0 && want > Duration - 1) want = Duration - 1;
      PropVariant v = PropVariant.FromLong(want);
      int hr = reader.SetCurrentPosition(ref gPos, ref v);
      // 실패하면 조금 앞에서 다시 한다
      if (hr < 0 && want > 0)
      {
        // A failed seek is retried 2 seconds earlier, clamped at 0, and the retry's result goes to
        // MF.Check.
        v = PropVariant.FromLong(Math.Max(0, want - 20000000)); // 2초
        hr = reader.SetCurrentPosition(ref gPos, ref v);
      }
      MF.Check(hr);
      // Clearing lastEnd stops the next GrabAt from treating the new position as a continuation of
      // an earlier read.
      lastEnd = -1;
    }

    // 다음 프레임, 끝이면 null
    public RawFrame ReadNext()
    {
      // The loop stops after 1000 reads that deliver no sample and then returns null, so repeated
      // empty reads cannot spin forever.
      for (int guard = 0; guard < 1000; guard++)
      {
        int hr, sf;
        long ts;
        hr = reader.ReadSample(MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM, 0, out _, out sf, out ts, out IMFSample s);
        if (hr < 0)
        {
          MF.Release(s);
          Marshal.ThrowExceptionForHR(hr);
        }
        if ((sf & MF.READERF_ERROR) != 0)
        {
          MF.Release(s);
          throw new VideoException(VideoErrorKind.Read, "읽기 실패: 동영상이 깨져 있음");
        }
        // A format change mid-stream refreshes the buffer size, stride and crop before this sample
        // is wrapped, so ToBitmap copies it with the new layout.
        if ((sf & MF.READERF_CURRENTMEDIATYPECHANGED) != 0)
          UpdateSize();

        if (s == null)
        {
          if ((sf & MF.READERF_ENDOFSTREAM) != 0) return null;
          continue;
        }
        long dur;
        // Samples without a usable duration get FrameDur. The frame's time is shifted by t0, and
        // lastEnd records where the frame ends for GrabAt's continuation test.
        long sampleDur = s.GetSampleDuration(out dur) >= 0 && dur > 0 ? dur : FrameDur;
        var f = new RawFrame { Time = ts - t0, Dur = sampleDur, Sample = s };
        lastEnd = f.Time + f.Dur;
        return f;
      }
      return null;
    }

    private void UpdateSize()
    {
      IMFMediaType mt = null;
      try
      {
        // Any failed query returns early and keeps the previous layout.
        if (reader.GetCurrentMediaType(MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM, out mt) < 0) return;
        Guid g;
        long lv;
        g = MF.MT_FRAME_SIZE;
        if (mt.GetUINT64(ref g, out lv) < 0) return;
        bufW = (int)((lv >> 32) & 0xFFFFFFFFL);
        bufH = (int)(lv & 0xFFFFFFFFL);
        g = MF.MT_DEFAULT_STRIDE;
        int st;
        stride = mt.GetUINT32(ref g, out st) >= 0 && st != 0 ? st : bufW * 4;
        MFVideoArea? ap = Aperture(mt);
        if (ap.HasValue && ap.Value.Width > 0 && ap.Value.OffsetX + ap.Value.Width <= bufW && ap.Value.OffsetY + ap.Value.Height <= bufH)
        { cropX = ap.Value.OffsetX; cropY = ap.Value.OffsetY; cropW = ap.Value.Width; cropH = ap.Value.Height; }
        else { cropX = 0; cropY = 0; cropW = bufW; cropH = bufH; }
      }
      finally { MF.Release(mt); }
    }

    // 시간 t 의 프레임 — 표시 시간(첫 프레임 기준)과 함께 돌려준다
    public Bitmap GrabAt(long t, out long frameTime) { return GrabAt(t, true, out frameTime); }
    public Bitmap GrabAt(long t, bool exact, out long frameTime)
    { return GrabAt(t, exact, CancellationToken.None, out frameTime); }
    public Bitmap GrabAt(long t, bool exact, CancellationToken ct, out long frameTime)
    {
      if (t < 0) t = 0;
      // 다음 잡기가 직전 읽기의 뒤(3초 안쪽)에서 이어지면 다시 찾지 않고 이어 읽는다.
      // 이어 읽어 못 잡으면 같은 시각을 찾아가 다시 읽는다
      bool cont = exact && lastEnd >= 0 && t + Tol >= lastEnd && t - lastEnd < 30000000;
      // After a frame that ends at 1.0 s, a request at 1.5 s keeps reading forward, while a
      // request at 0.5 s or at 5 s seeks. Tol lets a request up to 0.5 ms before lastEnd still
      // continue. A non-exact grab always seeks.
      Bitmap bmp = GrabFrom(t, !cont, exact, ct, out frameTime);
      if (bmp == null && cont)
        bmp = GrabFrom(t, true, true, ct, out frameTime);
      return bmp;
    }

    private Bitmap GrabFrom(long t, bool seek, bool exact, CancellationToken ct, out long frameTime)
    {
      frameTime = 0;
      if (seek) Seek(t);
      RawFrame last = null;
      try
      {
        for (;;)
        {
          ct.ThrowIfCancellationRequested();
          RawFrame f = ReadNext(); // 순서대로 읽는다
          if (f == null) break;
          // With exact off, the first frame read is taken. With exact on, frames that end at or
          // before t plus Tol are skipped, each disposed as the next replaces it, and if the
          // stream ends first the last frame read is returned.
          if (!exact || f.Time + f.Dur > t + Tol)
          {
            last?.Dispose();
            last = f;
            break; // t 를 덮는 프레임
          }
          last?.Dispose();
          last = f;
        }
        if (last == null) return null;
        frameTime = last.Time;
        return ToBitmap(last);
      }
      finally
      {
        // The chosen frame is disposed here as well, after ToBitmap has copied it, so no sample
        // outlives the call, even when cancellation or an error interrupts it.
        last?.Dispose();
      }
    }

    // 시각 → 틀 번호
    public long FrameNumber(long time) { return (long)Math.Round(time / 1e7 * Fps); }

    // 프레임을 32비트 비트맵으로 — 찌꺼기 테두리를 빼고, 화면 비율과 회전을 맞춘다
    public unsafe Bitmap ToBitmap(RawFrame f)
    {
      IMFMediaBuffer mb = null;
      MF.Check(f.Sample.ConvertToContiguousBuffer(out mb));
      try
      {
        Bitmap bmp;
        MF.Check(mb.Lock(out IntPtr ptr, out _, out int len));
        try
        {
          int strd = Math.Abs(stride);
          // If the stride is smaller than one cropped row, or the rows would run past the locked
          // length, the pitch is recomputed as length divided by height; if that is still too
          // small, the read fails.
          if (strd < cropW * 4 || (long)strd * bufH > len)
          {
            strd = bufH > 0 ? len / bufH : 0;
            if (strd < cropW * 4) throw new VideoException(VideoErrorKind.Read, "읽기 실패: 프레임 크기가 맞지 않음");
          }
          byte* src = (byte*)ptr;
          long srcStride = strd;
          // For bottom-up data the copy starts at the last stored row and steps backwards, so the
          // bitmap comes out top-down.
          if (stride < 0)
          {
            src = (byte*)ptr + (long)strd * (bufH - 1);
            srcStride = -strd;
          }
          // 32비트로 복사한다(X 바이트는 읽지 않는다 — 알파가 없는 형식을 대비한 불투명)
          bmp = new Bitmap(cropW, cropH, PixelFormat.Format32bppRgb);
          BitmapData bd = bmp.LockBits(new Rectangle(0, 0, cropW, cropH),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
          try
          {
            for (int y = 0; y < cropH; y++)
            {
              // Each row starts at the crop offset, four bytes per pixel in, and exactly cropW
              // pixels are copied.
              byte* row = src + (long)(cropY + y) * srcStride + (long)cropX * 4;
              byte* dst = (byte*)bd.Scan0 + (long)y * bd.Stride;
              Buffer.MemoryCopy(row, dst, bd.Stride, cropW * 4);
            }
          }
          finally { bmp.UnlockBits(bd); }
        }
        finally { mb.Unlock(); }

        // 화면 비율(par)로 가로를 맞춘다
        if (par != 1.0)
        {
          // The width is resampled by par, e.g. 720 at par 1.185 becomes 853, which matches the
          // Width property.
          int dw = (int)Math.Round(cropW * par);
          var wide = new Bitmap(dw, cropH, PixelFormat.Format32bppRgb);
          using (Graphics g = Graphics.FromImage(wide))
          {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(bmp, new Rectangle(0, 0, dw, cropH));
          }
          bmp.Dispose();
          bmp = wide;
        }
        // Rotation runs after the aspect correction, so the final size agrees with the swapped
        // Width and Height properties.
        switch (Rotation)
        {
          case 90: bmp.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
          case 180: bmp.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
          case 270: bmp.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
        }
        return bmp;
      }
      finally
      {
        MF.Release(mb);
      }
    }

    public void Dispose()
    {
      // Releasing the reader ends reading; frames already handed out keep their own samples until
      // they are disposed.
      MF.Release(reader);
      reader = null;
    }
  }
}
