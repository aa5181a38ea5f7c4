using System.IO;
using System.Xml.Serialization;

namespace VideoCapture
{
  public enum SheetBy { Count, Interval }
  public enum TimeUnit { Sec, Min }
  public enum ImgFormat { Jpg, Png }
  public enum SaveMode { Same, Fixed }
  public enum RangeMode { All, Part }
  public enum StepMode { All, EveryN, PerSec }

  /// <summary>
  /// Every option of both tabs and the window bounds. Defaults match the controls' own defaults;
  /// the file is settings.xml in AppInfo.DataDir.
  /// </summary>
  public class Settings
  {
    // 시트 폭 고르기 (px)
    public static int[] Widths = { 1280, 1600, 1920, 2560 };

    public int Tab;
    public SheetBy SheetBy;
    public int Cols = 4, Rows = 5;
    public int IntervalValue = 1;
    public TimeUnit IntervalUnit = TimeUnit.Min;
    public int IntervalCols = 4;
    public bool ShowTime, ShowInfo;
    public int TrimStart, TrimEnd;
    public int SheetWidth = Widths[1];
    public ImgFormat SheetFormat;
    public int SheetQuality = 90;
    public SaveMode SheetSave;
    public string SheetDir = "";

    public RangeMode Range;
    public string RangeFrom = "", RangeTo = "";
    public StepMode Step;
    public int EveryN = 5, PerSec = 1;
    public ImgFormat FrameFormat;
    public int FrameQuality = 90;
    public SaveMode FrameSave;
    public string FrameDir = "";

    public bool OpenFolder;
    public int WinX, WinY, WinW, WinH;
    public bool WinMax;
    public int PrevX, PrevY, PrevW, PrevH;

    static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.xml"); } }

    public Settings Clone() { return (Settings)MemberwiseClone(); }

    // 없거나 깨진 파일이면 기본값
    public static Settings Load()
    {
      try
      {
        using (var f = File.OpenRead(FilePath))
          return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(f) ?? new Settings();
      }
      catch { return new Settings(); }
    }

    // 저장 못 해도 프로그램은 그대로 쓴다
    public void Save()
    {
      try
      {
        Directory.CreateDirectory(AppInfo.DataDir);
        using (var f = File.Create(FilePath))
          new XmlSerializer(typeof(Settings)).Serialize(f, this);
      }
      catch { }
    }
  }
}
