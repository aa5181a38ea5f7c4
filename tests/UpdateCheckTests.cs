using System;
using System.IO;
using Xunit;

namespace VideoCapture.Tests
{
  public class UpdateCheckTests
  {
    static string Check(string json)
    {
      string file = Path.Combine(Clips.NewDir("update"), "update.json");
      File.WriteAllText(file, json);
      Environment.SetEnvironmentVariable("TELLADOR", new Uri(file).AbsoluteUri);
      // The finally clears the variable even if the call throws, so later code does not read the
      // temporary file.
      try { return UpdateCheck.DailyAsync().Result; }
      finally { Environment.SetEnvironmentVariable("TELLADOR", null); }
    }

    [Fact]
    public void NewerVersionIsReported()
    {
      Assert.Equal("1.2.0.0", Check("{ \"version\": \"1.2.0.0\" }"));
    }

    [Fact]
    public void SameOrUnreadableVersionIsNot()
    {
      Assert.Null(Check("{ \"version\": \"1.0.0.0\" }"));
      Assert.Null(Check("{ \"name\": \"x\" }"));
    }
  }
}
