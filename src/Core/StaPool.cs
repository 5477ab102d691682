using System.Threading;

namespace TimelapseStudio.Core;

/// <summary>
/// WPF drawing and JPEG codecs want a single-threaded apartment, but exports and preview
/// work all want more than one core. The work queues, any of the threads that are free takes the next
/// image, and each image runs to completion on one thread.
/// </summary>
public sealed class StaPool : IDisposable
{
    public static StaPool Preview { get; } = new(3, "Preview");
    /// <summary>
    /// Half the cores, clamped to 2..6; 16 cores gives 6 and 4 cores gives 2.
    /// </summary>
    public static StaPool Export { get; } = new(Math.Clamp(Environment.ProcessorCount / 2, 2, 6), "Export");

    private readonly System.Collections.Concurrent.BlockingCollection<Action> _queue = new();
    private readonly List<Thread> _threads = new();

    public StaPool(int threads, string name)
    {
        for (int i = 0; i < threads; i++)
        {
            // Background threads do not keep the process alive at exit.
            var t = new Thread(Work) { IsBackground = true, Name = $"{name} render {i + 1}" };
            // The apartment state must be set before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            _threads.Add(t);
        }
    }

    public int Size => _threads.Count;

    private void Work()
    {
        foreach (var job in _queue.GetConsumingEnumerable())
        {
            try { job(); } catch { /* per-item errors are captured by the job itself */ }
        }
    }

    public Task<T> Run<T>(Func<T> fn, CancellationToken ct = default)
    {
        // Continuations run off the pool thread, so awaiting code never holds a render thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            // Cancellation is checked only when an item is dequeued. Once fn starts, it runs to
            // completion.
            if (ct.IsCancellationRequested) { tcs.TrySetCanceled(ct); return; }
            try { tcs.TrySetResult(fn()); }
            catch (Exception e) { tcs.TrySetException(e); }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Threads finish the items already queued, then exit.
    /// </summary>
    public void Dispose() => _queue.CompleteAdding();
}
