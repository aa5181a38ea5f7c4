using System.Windows.Forms;

namespace VideoCapture
{
  internal enum JobState { Wait, Running, Done, Failed, Stopped }

  // 목록의 동영상 한 줄
  internal class Job
  {
    public string Path;
    public ListViewItem Item;
    public VideoInfo Info;     // 정보를 읽기 전에는 null
    public JobState State;
    public string Note;

    public bool Openable { get { return Info != null && Info.Error == null; } }
  }
}
