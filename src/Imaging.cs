using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace VideoCapture
{
  // 그림 저장 · 용량 어림 · 오류 문구 (시트와 프레임이 같이 쓴다)
  internal static class Imaging
  {
    static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    public static string Ext(ImgFormat f) { return f == ImgFormat.Png ? ".png" : ".jpg"; }

    /// <summary>
    /// Rough bytes of one saved picture: JPG at quality 90 is about 0.22 bytes a pixel, PNG of a
    /// video frame about 1.5.
    /// </summary>
    public static long EstimateBytes(int w, int h, ImgFormat f, int quality)
    {
      long px = (long)Math.Max(0, w) * Math.Max(0, h);
      return f == ImgFormat.Png ? px * 3 / 2 : px * Math.Max(1, quality) / 400;
    }

    // 목록에 보이는 짧은 한국말: 동영상 쪽은 그 문구, 저장 쪽은 "저장할 수 없음"
    public static string ErrorText(Exception e)
    {
      if (e is AggregateException && e.InnerException != null) e = e.InnerException;
      if (e is IOException || e is UnauthorizedAccessException || (e is ExternalException && !(e is COMException)))
        return "저장할 수 없음: " + e.Message;
      return VideoReader.ShortError(e);
    }

    public static void Save(Bitmap bmp, string path, ImgFormat f, int quality)
    {
      if (f == ImgFormat.Png) { bmp.Save(path, ImageFormat.Png); return; }
      using (var p = new EncoderParameters(1))
      {
        p.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
        bmp.Save(path, Jpeg, p);
      }
    }
  }
}
