/*
 * Starts a local Python receiver script on a free port and points IZ_REPORT_URL at it. A
 * ReportForm then sends the user's text, the app and settings information, the given error lines
 * and two attached files. The single file the receiver stores must contain each of these. After
 * the receiver is killed, the same Send must report failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VideoCapture.Tests
{
  public class ReportTests
  {
    // stubs/report_receiver.py 를 이 시험이 띄운다
    static Process StartReceiver(string dir, out int port, [CallerFilePath] string here = "")
    {
      // Binding to port 0 lets the OS choose a free port, which is read and then released for the
      // script to use.
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      // CallerFilePath gives this source file's path, so the script is found relative to the
      // source tree, not the build output.
      string script = Path.Combine(Path.GetDirectoryName(here), "..", "stubs", "report_receiver.py");
      var p = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port + " \"" + dir + "\"")
      { UseShellExecute = false, RedirectStandardOutput = true });
      // Tries to connect for up to 100 × 50 ms, and returns the process once it accepts a
      // connection, or after the tries run out.
      for (int i = 0; i < 100; i++)
      {
        try { using (new TcpClient("127.0.0.1", port)) return p; }
        catch (SocketException) { Thread.Sleep(50); }
      }
      return p;
    }

    // 창의 스레드에서 보내고, 끝날 때까지 메시지를 돌린다
    static bool Sent(ReportForm f)
    {
      // Send is started on the test thread, which owns the form, and the loop pumps messages so
      // continuations posted to that thread can run.
      Task<bool> t = f.Send();
      for (int i = 0; i < 1500 && !t.IsCompleted; i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
      return t.Result;
    }

    [Fact]
    public void ReportArrivesWithTextInformationAndFiles()
    {
      string dir = Clips.NewDir("reports"), files = Clips.NewDir("attach");
      File.WriteAllText(Path.Combine(files, "log.txt"), "log line 42");
      File.WriteAllBytes(Path.Combine(files, "shot.bin"), new byte[] { 1, 2, 3, 0x49, 0x5A });
      int port;
      Process receiver = StartReceiver(dir, out port);
      Environment.SetEnvironmentVariable("IZ_REPORT_URL", "http://127.0.0.1:" + port + "/");
      try
      {
        using (var f = new ReportForm(new Settings { Cols = 7 }, new[] { "bad.mp4 (): 열 수 없음: 지원하지 않는 형식" }))
        {
          f.What.Text = "시트가 안 만들어져요";
          f.Attached.Add(Path.Combine(files, "log.txt"));
          f.Attached.Add(Path.Combine(files, "shot.bin"));
          Assert.True(Sent(f));
          // Single requires that the receiver stored exactly one file for this one send.
          string got = Encoding.UTF8.GetString(File.ReadAllBytes(Directory.GetFiles(dir).Single()));
          foreach (string part in new[] { "시트가 안 만들어져요", "Iz Video Capture " + AppInfo.VersionText, "HEVC 디코더",
                                          "bad.mp4 (): 열 수 없음", "Cols = 7", "filename=log.txt", "log line 42", "filename=shot.bin", "IZ" })
            Assert.Contains(part, got);

          // With the receiver gone, Send must return false rather than throw.
          receiver.Kill();
          receiver.WaitForExit();
          Assert.False(Sent(f));
        }
      }
      finally
      {
        Environment.SetEnvironmentVariable("IZ_REPORT_URL", null);
        // The receiver is killed if an assertion failed before the kill above.
        if (!receiver.HasExited) receiver.Kill();
      }
    }
  }
}
