using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace VideoCapture
{
  internal static class Sheet
  {
    public static string OutputDir(string v, Settings s) { return ""; }
    public static int CellCount(double sec, Settings s) { return 0; }
    public static Bitmap Render(string path, Settings s, int w, Action<int, int> prog, CancellationToken ct) { return null; }
    public static string Make(string path, Settings s, Action<int, int> prog, CancellationToken ct) { return null; }
  }
  internal static class Imaging
  {
    public static string Ext(ImgFormat f) { return ".jpg"; }
    public static long EstimateBytes(int w, int h, ImgFormat f, int q) { return 0; }
    public static string ErrorText(Exception e) { return e.Message; }
  }
  internal class FramesResult { public long Saved; public string Dir; }
  internal static class Frames
  {
    public static string OutputDir(string v, Settings s, bool create) { return ""; }
    public static string FileName(string v, long n, ImgFormat f) { return ""; }
    public static string Range(Settings s, double sec, out double from, out double to) { from = to = 0; return null; }
    public static long Estimate(VideoInfo i, Settings s) { return 0; }
    public static string CheckRangeText(Settings s) { return null; }
    public static FramesResult Save(string path, Settings s, long expected, Action<long, long> prog, CancellationToken ct) { return null; }
    public static string SaveOne(string video, Bitmap bmp, long frame, Settings s) { return null; }
  }
  internal class Player
  {
    public Player(string path, PreviewForm f) { }
    public bool Playing;
    public void Start() { }
    public void Stop() { }
    public void SeekTo(long t) { }
    public void SetPlaying(bool on) { }
    public void StepFrom(long t, int dir) { }
  }
  internal static class StartMenu
  {
    public static bool IsRegistered { get { return false; } }
    public static void Register() { }
    public static void Unregister() { }
    public static void FixIfMoved() { }
  }
  internal class ReportForm : Form
  {
    public ReportForm(Settings s, IEnumerable<string> failed) { }
  }
}
