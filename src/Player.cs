using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

namespace VideoCapture
{
  /// <summary>
  /// Reads the preview's video on its own thread with its own VideoReader. Seeks, steps and play
  /// state are requests that the thread takes in turn; a newer seek replaces one not yet shown.
  /// </summary>
  internal sealed class Player
  {
    private readonly string path;
    private readonly PreviewForm form;
    private readonly object gate = new object();
    private Thread thread;
    private bool stop, play;
    private long? seekTo;
    private long stepTime;
    private int stepDir;

    public Player(string path, PreviewForm form)
    {
      this.path = path;
      this.form = form;
    }

    public bool Playing { get { lock (gate) return play; } }

    public void Start()
    {
      thread = new Thread(Run) { IsBackground = true, Name = "미리 보기" };
      thread.Start();
    }

    public void Stop()
    {
      Ask(() => stop = true);
      thread?.Join(2000);
    }

    // 시간 t 를 덮는 프레임을 보여 준다
    public void SeekTo(long t) { Ask(() => { seekTo = Math.Max(0, t); stepDir = 0; }); }

    // 보이는 프레임(time)의 다음(+1)이나 앞(-1) 프레임
    public void StepFrom(long time, int dir) { Ask(() => { seekTo = null; stepTime = time; stepDir = Math.Sign(dir); }); }

    public void SetPlaying(bool on) { Ask(() => play = on); }

    private void Ask(Action change)
    {
      lock (gate)
      {
        change();
        Monitor.PulseAll(gate);
      }
    }

    private bool Idle { get { return !stop && seekTo == null && stepDir == 0; } }

    private void Run()
    {
      VideoReader v;
      try { v = VideoReader.Open(path); }
      catch (Exception e) { form.Failed(VideoReader.ShortError(e)); return; }
      RawFrame next = null;   // 재생 중 읽었지만 아직 보이지 않은 프레임
      try
      {
        bool shownPlay = false;
        long shown = 0, clockBase = 0;
        var clock = new Stopwatch();
        while (true)
        {
          long? seek; long from; int dir; bool playing;
          lock (gate)
          {
            while (Idle && !play && !shownPlay) Monitor.Wait(gate);   // 멈춤은 알린 뒤에 잔다
            if (stop) return;
            seek = seekTo; from = stepTime; dir = stepDir; playing = play;
            seekTo = null; stepDir = 0;
          }
          if (playing != shownPlay) { shownPlay = playing; form.PlayStateChanged(playing); clock.Reset(); }
          try
          {
            if (seek.HasValue || dir != 0)
            {
              next?.Dispose(); next = null;
              long t = seek ?? Math.Max(0, from + dir * v.FrameDur);
              Bitmap bmp = v.GrabAt(t, out shown);
              form.Deliver(bmp, shown, playing);
              clock.Reset();
              continue;
            }
            if (!playing) continue;
            // 재생: 제 속도로 다음 프레임
            if (next == null) next = v.ReadNext();
            if (next == null)
            {
              lock (gate) play = false;
              shownPlay = false;
              form.PlayStateChanged(false);
              continue;
            }
            if (!clock.IsRunning) { clock.Restart(); clockBase = shown; }
            bool go;
            lock (gate)
            {
              while (Idle && play && next.Time - clockBase > clock.Elapsed.Ticks)
                Monitor.Wait(gate, TimeSpan.FromTicks(Math.Max(10000, next.Time - clockBase - clock.Elapsed.Ticks)));
              go = Idle && play;
            }
            if (!go) continue;   // 그 사이 다른 요청 — 이 프레임은 나중에
            shown = next.Time;
            Bitmap frame = v.ToBitmap(next);
            next.Dispose(); next = null;
            form.Deliver(frame, shown, true);
          }
          catch (Exception e)
          {
            lock (gate) play = false;
            shownPlay = false;
            form.PlayStateChanged(false);
            form.Failed(VideoReader.ShortError(e));
          }
        }
      }
      finally
      {
        next?.Dispose();
        v.Dispose();
      }
    }
  }
}
