using System;
using System.IO;
using System.Text;

namespace VideoCapture
{
  /// <summary>
  /// The Start menu shortcut "Welvirel Works\Iz Video Capture.lnk" to the running program. The
  /// .lnk file (the shell-link format) is written and read here, without COM.
  /// </summary>
  internal static class StartMenu
  {
    static readonly Guid LinkClsid = new Guid("00021401-0000-0000-c000-000000000046");
    const int HasIdList = 0x1, HasLinkInfo = 0x2, HasWorkingDir = 0x10, IsUnicode = 0x80;

    static string Folder
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Welvirel Works"); }
    }

    static string LinkPath { get { return Path.Combine(Folder, "Iz Video Capture.lnk"); } }

    static string ExePath { get { return typeof(StartMenu).Assembly.Location; } }

    public static bool IsRegistered { get { return File.Exists(LinkPath); } }

    public static void Register()
    {
      Directory.CreateDirectory(Folder);
      File.WriteAllBytes(LinkPath, Link(ExePath));
    }

    public static void Unregister()
    {
      if (File.Exists(LinkPath)) File.Delete(LinkPath);
      if (Directory.Exists(Folder) && Directory.GetFileSystemEntries(Folder).Length == 0) Directory.Delete(Folder);
    }

    // 바로 가기가 다른 곳을 가리키면 지금 실행 파일로 고친다
    public static void FixIfMoved()
    {
      try
      {
        if (IsRegistered && !string.Equals(Target(File.ReadAllBytes(LinkPath)), ExePath, StringComparison.OrdinalIgnoreCase))
          Register();
      }
      catch { }   // 고치지 못해도 시작은 그대로
    }

    // 머리(76바이트) · LinkInfo(로컬 경로, ANSI 와 유니코드) · 작업 폴더 · 끝 블록
    internal static byte[] Link(string target)
    {
      var ms = new MemoryStream();
      var w = new BinaryWriter(ms);
      w.Write(0x4C);
      w.Write(LinkClsid.ToByteArray());
      w.Write(HasLinkInfo | HasWorkingDir | IsUnicode);
      w.Write(0x20);               // 파일 속성: 보관
      w.Write(new byte[8 * 3 + 4 + 4]);
      w.Write(1);                  // 보통 창
      w.Write(new byte[2 + 2 + 4 + 4]);

      byte[] ansi = Encoding.ASCII.GetBytes(target + "\0"), wide = Encoding.Unicode.GetBytes(target + "\0");
      const int head = 0x24, volume = 17;
      int local = head + volume, suffix = local + ansi.Length, localW = suffix + 1, suffixW = localW + wide.Length;
      w.Write(suffixW + 2);        // LinkInfo 크기
      w.Write(head);
      w.Write(1);                  // VolumeIDAndLocalBasePath
      w.Write(head);
      w.Write(local);
      w.Write(0);
      w.Write(suffix);
      w.Write(localW);
      w.Write(suffixW);
      w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);   // VolumeID: 고정 디스크, 이름 없음
      w.Write(ansi); w.Write((byte)0);
      w.Write(wide); w.Write((short)0);

      string dir = Path.GetDirectoryName(target);
      w.Write((short)dir.Length);
      w.Write(Encoding.Unicode.GetBytes(dir));
      w.Write(0);                  // 끝 블록
      return ms.ToArray();
    }

    // 바로 가기의 대상 경로 (LinkInfo 의 로컬 경로), 없으면 null
    internal static string Target(byte[] b)
    {
      if (b.Length < 0x4C || BitConverter.ToInt32(b, 0) != 0x4C) return null;
      int flags = BitConverter.ToInt32(b, 20), at = 0x4C;
      if ((flags & HasIdList) != 0) at += 2 + BitConverter.ToUInt16(b, at);
      if ((flags & HasLinkInfo) == 0) return null;
      int head = BitConverter.ToInt32(b, at + 4);
      if (head >= 0x24 && BitConverter.ToInt32(b, at + 28) > 0)
      {
        int s = at + BitConverter.ToInt32(b, at + 28), e = s;
        while (e + 1 < b.Length && (b[e] != 0 || b[e + 1] != 0)) e += 2;
        return Encoding.Unicode.GetString(b, s, e - s);
      }
      int a = at + BitConverter.ToInt32(b, at + 16), z = Array.IndexOf(b, (byte)0, a);
      return Encoding.Default.GetString(b, a, z - a);
    }
  }
}
