// Stand-in for the UI thread that MAUI's Windows host runs: one thread with a queue of work, a
// dispatcher for MAUI (DispatcherProvider.SetCurrent) and a synchronization context, so that
// awaits come back to that thread as they do on Windows.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace ZentaVia.Host;

public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = [];
    private readonly Thread _thread;

    public UiThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        // On the UI thread itself, waiting for the queue would never end.
        if (IsDispatchRequired)
        {
            InvokeAsync(() => d(state)).Wait();
        }
        else
        {
            d(state);
        }
    }

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    /// <summary>
    /// Every thread gets this dispatcher in this stub; MAUI's Windows provider gives null on a
    /// thread that has no dispatcher queue.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;

    public Task InvokeAsync(Action action) => InvokeAsync(() =>
    {
        action();
        return Task.CompletedTask;
    });

    public Task<T> InvokeAsync<T>(Func<T> function) => InvokeAsync(() => Task.FromResult(function()));

    /// <summary>
    /// Runs the function on this thread and completes with its task.
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<Task<T>> function)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(async () =>
        {
            try
            {
                completion.TrySetResult(await function());
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        });
        return completion.Task;
    }

    public Task InvokeAsync(Func<Task> function) => InvokeAsync(async () =>
    {
        await function();
        return true;
    });

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                // Here an exception from queued work is only printed and the loop goes on; on
                // Windows an unhandled exception on the UI thread ends the app.
                Console.WriteLine($"[host] error en el hilo de la interfaz: {exception}");
            }
        }
    }

    private sealed class UiTimer(UiThread thread) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => thread.Dispatch(() =>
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
