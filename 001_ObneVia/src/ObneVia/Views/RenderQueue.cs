/*
 * Runs renders one at a time on a background task and passes each result to its callback on the
 * dispatcher at background priority. Requests are keyed, so a new request with the same key
 * replaces an unprocessed older one. The worker takes the lowest Priority first, then the lowest
 * Order.
 */
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObneVia.Infrastructure;

namespace ObneVia.Views;

public sealed record RenderRequest(string Key, int Priority, long Order, Func<BitmapSource> Render, Action<BitmapSource> Completed);

public sealed class RenderQueue : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly object _gate = new();
    private readonly Dictionary<string, RenderRequest> _pending = [];
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();

    public RenderQueue(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _ = Task.Run(WorkAsync);
    }

    public void Enqueue(RenderRequest request)
    {
        // The signal is released even when a key is replaced, so the worker can wake with nothing
        // pending; it then just loops.
        lock (_gate) _pending[request.Key] = request;
        _signal.Release();
    }

    public void Clear()
    {
        lock (_gate) _pending.Clear();
    }

    private async Task WorkAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            RenderRequest? next;
            try { await _signal.WaitAsync(_stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            BitmapSource? bitmap;
            lock (_gate)
            {
                next = _pending.Values.OrderBy(r => r.Priority).ThenBy(r => r.Order).FirstOrDefault();
                if (next is not null) _pending.Remove(next.Key);
            }
            if (next is null) continue;
            bitmap = null;
            // A failed render leaves bitmap null, and Completed is still invoked with null, so
            // callbacks must check for it.
            try { bitmap = next.Render(); }
            catch (ObjectDisposedException) { }
            catch (Exception exception) { Log.Error(exception); }
            if (_stop.IsCancellationRequested) break;
            _ = _dispatcher.BeginInvoke(DispatcherPriority.Background, () => next.Completed(bitmap!));
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        Clear();
    }
}
