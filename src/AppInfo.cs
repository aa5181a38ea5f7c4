using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace VideoCapture
{
  // 프로그램 정보 · 색 · 그림 · 저장 위치
  internal static class AppInfo
  {
    public const string VersionText = "V1.0";

    public static readonly Icon AppIcon = new Icon(Resource("app.ico"));
    public static readonly Image Logo = Image.FromStream(Resource("logo.png"));

    public static readonly Color Dim = Color.FromArgb(120, 120, 120);
    public static readonly Color Navy = Color.FromArgb(0, 51, 102);
    public static readonly Color AccentDark = Color.FromArgb(0, 84, 153);
    public static readonly Color Bad = Color.FromArgb(196, 43, 28);
    public static readonly Color Ok = Color.FromArgb(16, 124, 16);

    // 설정 · 확인 기록을 두는 곳
    public static string DataDir = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welvirel Works", "Iz Video Capture");

    // TELLADOR 가 있으면 그 주소에서 확인한다
    public static string UpdateUrl
    {
      get { return Environment.GetEnvironmentVariable("TELLADOR") ?? "https://talleto.pages.dev/apps/videocapture/update.json"; }
    }

    // 오류 신고를 받는 곳 — IZ_REPORT_URL 이 있으면 그 주소
    public static string ReportUrl
    {
      get { return Environment.GetEnvironmentVariable("IZ_REPORT_URL") ?? "https://talleto.pages.dev/apps/videocapture/report"; }
    }

    public static readonly HashSet<string> VideoExts = new HashSet<string>
    {
      ".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv", ".3gp", ".3g2", ".mts", ".m2ts", ".ts", ".webm", ".asf"
    };

    static Stream Resource(string name)
    {
      return typeof(AppInfo).Assembly.GetManifestResourceStream(name);
    }
  }
}
