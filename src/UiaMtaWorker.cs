/*
 * Runs UI Automation reads on one background thread in the COM multithreaded apartment and returns
 * their results as tasks. Each read method wraps its arguments and a TaskCompletionSource in a
 * request record and adds it to a shared FIFO queue. Run takes the requests one at a time, calls
 * the matching reader and completes the task. A read that throws, or that arrives after disposal,
 * yields null rather than a faulted task.
 */
using System.Collections.Concurrent;

namespace Galdeto.IntelliSense.Host;

internal sealed class UiaMtaWorker : IDisposable
{
    private readonly Thread thread;
    private readonly Func<IReadOnlySet<string>, UiaSnapshot> snapshotReader;
    private readonly Func<FocusedCaretGeometryRequest, FocusedCaretGeometry> caretGeometryReader;
    private readonly TimeSpan shutdownJoinTimeout;
    private bool disposed;
    private readonly BlockingCollection<Request> requests = new(new ConcurrentQueue<Request>());

    internal UiaMtaWorker(
        Func<IReadOnlySet<string>, UiaSnapshot>? snapshotReader = null,
        TimeSpan? shutdownJoinTimeout = null,
        Func<FocusedCaretGeometryRequest, FocusedCaretGeometry>? caretGeometryReader = null)
    {
        // Null arguments fall back to the static UiaSnapshotReader methods and a one-second join
        // timeout; corrected-word bounds have no such parameter and always use the static reader.
        this.snapshotReader = snapshotReader ?? UiaSnapshotReader.ReadFocused;
        this.caretGeometryReader = caretGeometryReader ?? UiaSnapshotReader.ReadFocusedCaretGeometry;
        this.shutdownJoinTimeout = shutdownJoinTimeout ?? TimeSpan.FromSeconds(1);
        thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "galdeto-intellisense-uia-mta",
        };
        // The apartment must be set before Start, and as a background thread the worker does not
        // keep the process alive on exit.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    internal Task<UiaSnapshot?> ReadFocused(IReadOnlySet<string>? blocked = null)
    {
        if (disposed) return Task.FromResult<UiaSnapshot?>(null);

        // RunContinuationsAsynchronously keeps awaiting code from running inline on the worker
        // thread, where it would hold up the next queued read.
        var request = new SnapshotRequest(blocked, new TaskCompletionSource<UiaSnapshot?>(TaskCreationOptions.RunContinuationsAsynchronously));
        // Add throws InvalidOperationException once CompleteAdding has run, which can happen
        // between the disposed check and this call; the request then completes with null.
        try
        {
            requests.Add(request);
        }
        catch (InvalidOperationException)
        {
            request.Completion.TrySetResult(null);
        }
        return request.Completion.Task;
    }

    internal Task<FocusedCaretGeometry?> ReadFocusedCaretGeometry(FocusedCaretGeometryRequest request)
    {
        if (disposed) return Task.FromResult<FocusedCaretGeometry?>(null);

        var pending = new TaskCompletionSource<FocusedCaretGeometry?>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            requests.Add(new CaretGeometryRequest(request, pending));
        }
        catch (InvalidOperationException)
        {
            pending.TrySetResult(null);
        }
        return pending.Task;
    }

    internal Task<PhysicalBounds?> ReadCorrectedWordBounds(long foregroundHwnd, long nativeFocusHwnd, string exactReplacement, string boundary)
    {
        if (disposed) return Task.FromResult<PhysicalBounds?>(null);

        var request = new CorrectedWordBoundsRequest(
            foregroundHwnd,
            nativeFocusHwnd,
            exactReplacement,
            boundary,
            new TaskCompletionSource<PhysicalBounds?>(TaskCreationOptions.RunContinuationsAsynchronously));
        try
        {
            requests.Add(request);
        }
        catch (InvalidOperationException)
        {
            request.Completion.TrySetResult(null);
        }
        return request.Completion.Task;
    }

    private void Run()
    {
        // Blocks while the queue is empty and ends only after CompleteAdding, once every queued
        // request has been taken, so reads run in arrival order and a slow read delays those
        // behind it.
        foreach (var request in requests.GetConsumingEnumerable())
        {
            switch (request)
            {
                case SnapshotRequest snapshot:
                    UiaSnapshot? result = null;
                    // A throwing reader leaves the result null; completing the task anyway keeps
                    // the caller from waiting forever and keeps the loop running.
                    try { result = snapshotReader(snapshot.Blocked); }
                    catch { }
                    snapshot.Completion.TrySetResult(result);
                    break;
                case CorrectedWordBoundsRequest bounds:
                    PhysicalBounds? corrected = null;
                    try
                    {
                        corrected = UiaSnapshotReader.ReadCorrectedWordBounds(
                            bounds.ForegroundHwnd,
                            bounds.NativeFocusHwnd,
                            bounds.ExactReplacement,
                            bounds.Boundary);
                    }
                    catch { }
                    bounds.Completion.TrySetResult(corrected);
                    break;
                case CaretGeometryRequest caret:
                    FocusedCaretGeometry? caretResult = null;
                    try { caretResult = caretGeometryReader(caret.Value); }
                    catch { }
                    caret.Completion.TrySetResult(caretResult);
                    break;
            }
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        requests.CompleteAdding();
        // When Dispose is called on the worker itself, for example from inside a reader, joining
        // would wait on its own thread, so it stops after closing the queue.
        if (ReferenceEquals(Thread.CurrentThread, thread)) return;
        // If the worker is still busy when the timeout ends, the queue is left undisposed because
        // the worker may still be taking from it.
        if (!thread.Join(shutdownJoinTimeout)) return;
        // Completes with null any request still in the queue after the worker has exited.
        while (requests.TryTake(out var request))
        {
            switch (request)
            {
                case SnapshotRequest snapshot:
                    snapshot.Completion.TrySetResult(null);
                    break;
                case CorrectedWordBoundsRequest bounds:
                    bounds.Completion.TrySetResult(null);
                    break;
                case CaretGeometryRequest caret:
                    caret.Completion.TrySetResult(null);
                    break;
            }
        }
        requests.Dispose();
    }

    /// <summary>
    /// Reports whether the worker thread is still running.
    /// </summary>
    internal bool WorkerAliveForTest => thread.IsAlive;

    private abstract record Request;
    private sealed record SnapshotRequest(
        IReadOnlySet<string>? Blocked,
        TaskCompletionSource<UiaSnapshot?> Completion) : Request;
    private sealed record CorrectedWordBoundsRequest(
        long ForegroundHwnd,
        long NativeFocusHwnd,
        string ExactReplacement,
        string Boundary,
        TaskCompletionSource<PhysicalBounds?> Completion) : Request;
    private sealed record CaretGeometryRequest(
        FocusedCaretGeometryRequest Value,
        TaskCompletionSource<FocusedCaretGeometry?> Completion) : Request;
}
