// Stand-in for MAUI's platform layer (not available here): the app's UI thread and its dispatcher.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MauiHost;

/// <summary>
/// One thread plays the UI thread: everything dispatched runs there, in order.
/// </summary>
public sealed class HostDispatcher : IDispatcher, IDispatcherProvider
{
  private readonly BlockingCollection<Action> _queue = new();
  private readonly Thread _thread;

  public HostDispatcher()
  {
    _thread = new Thread(() =>
    {
      foreach (var action in _queue.GetConsumingEnumerable())
      {
        try
        {
          action();
        }
        catch (Exception ex)
        {
          Host.Log($"[error] {ex}");
        }
      }
    }) { IsBackground = true, Name = "UI" };
    _thread.Start();
  }

  public bool IsDispatchRequired => Thread.CurrentThread != _thread;

  public bool Dispatch(Action action)
  {
    _queue.Add(action);
    return true;
  }

  public bool DispatchDelayed(TimeSpan delay, Action action)
  {
    _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
    return true;
  }

  public IDispatcherTimer CreateTimer() => new Timer(this);

  /// <summary>
  /// On every thread this returns this same dispatcher, where MAUI gives null on a thread that has
  /// no dispatcher of its own.
  /// </summary>
  public IDispatcher GetForCurrentThread() => this;

  private sealed class Timer : IDispatcherTimer
  {
    private readonly HostDispatcher _dispatcher;
    private System.Threading.Timer _timer;

    public Timer(HostDispatcher dispatcher) => _dispatcher = dispatcher;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer != null;
    public event EventHandler Tick;

    public void Start()
    {
      Stop();
      _timer = new System.Threading.Timer(_ => _dispatcher.Dispatch(() =>
      {
        if (!IsRepeating)
        {
          Stop();
        }
        Tick?.Invoke(this, EventArgs.Empty);
      }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
      _timer?.Dispose();
      _timer = null;
    }
  }
}
