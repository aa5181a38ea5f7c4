/*
 * Each test works in a fresh current directory, so the shortcut path built from the Programs
 * folder lands in a throwaway place, and Dispose restores the earlier directory. Register,
 * FixIfMoved and Unregister are checked by reading the link bytes back through Target and
 * comparing the result with the test assembly's location.
 */
using System;
using System.IO;
using Xunit;

namespace VideoCapture.Tests
{
  // Mono 는 시작 메뉴 폴더를 ""로 주므로 바로 가기는 지금 폴더 아래에 생긴다
  public class StartMenuTests : IDisposable
  {
    /// <summary>
    /// Read when the object is built, before the constructor changes directory, so Dispose can put
    /// it back for later tests.
    /// </summary>
    readonly string before = Directory.GetCurrentDirectory();
    readonly string link;

    public StartMenuTests()
    {
      Directory.SetCurrentDirectory(Clips.NewDir("menu"));
      // Built after the directory change, so GetFullPath makes the path absolute against the new
      // directory.
      link = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Welvirel Works", "Iz Video Capture.lnk"));
    }

    public void Dispose() { Directory.SetCurrentDirectory(before); }

    static string Exe { get { return typeof(StartMenu).Assembly.Location; } }

    [Fact]
    public void RegisterPointsAtTheProgramAndUnregisterRemovesIt()
    {
      Assert.False(StartMenu.IsRegistered);
      StartMenu.Register();
      Assert.True(StartMenu.IsRegistered);
      Assert.Equal(Exe, StartMenu.Target(File.ReadAllBytes(link)));
      StartMenu.Unregister();
      Assert.False(StartMenu.IsRegistered);
      // Unregister must also delete the folder that held the link, not only the link file.
      Assert.False(Directory.Exists(Path.GetDirectoryName(link)));
    }

    [Fact]
    public void FixIfMovedPointsAnOldShortcutAtTheProgram()
    {
      Directory.CreateDirectory(Path.GetDirectoryName(link));
      File.WriteAllBytes(link, StartMenu.Link("/old/place/한글 폴더/VideoCapture.exe"));
      Assert.Equal("/old/place/한글 폴더/VideoCapture.exe", StartMenu.Target(File.ReadAllBytes(link)));
      StartMenu.FixIfMoved();
      Assert.Equal(Exe, StartMenu.Target(File.ReadAllBytes(link)));
      StartMenu.Unregister();
    }
  }
}
