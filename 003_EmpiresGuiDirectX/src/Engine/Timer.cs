using System.Diagnostics;
using System.Diagnostics.Contracts;

namespace Empires.Gui.DirectX.Engine
{
  /// <summary>
  /// Measures the time between frames.
  /// </summary>
  public sealed class Timer
  {
    /// <summary>
    /// Whole milliseconds; a frame under one millisecond reads as 0.
    /// </summary>
    private long elapsed;
    /// <summary>
    /// Used to measure the time between frames.
    /// </summary>
    private readonly Stopwatch watch = new Stopwatch();

    /// <summary>
    /// Initialises a new instance of the <see cref="Timer"/> class.
    /// </summary>
    public Timer()
    {
      watch.Start();
    }

    /// <summary>
    /// Restarts the game timer, recording the elapsed time since
    /// the last call.
    /// </summary>
    public void Frame()
    {
      // Stopping before reading and then restarting makes each reading cover exactly one frame
      // interval.
      watch.Stop();
      // The first call reports the time since construction.
      elapsed = watch.ElapsedMilliseconds;
      watch.Restart();
    }

    /// <summary>
    /// Gets the gap between frames.
    /// </summary>
    [Pure]
    public long Elapsed
    {
      get
      {
        return elapsed;
      }
    }
  }
}
