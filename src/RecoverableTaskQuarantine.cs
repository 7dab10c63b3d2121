namespace Galdeto.IntelliSense.Host;

// Gates fresh work while retaining a live operation handle. No wall-clock event is
// authoritative; completion reopens only after every retained operation is gone.
// The operation remains referenced without being awaited.
internal sealed class RecoverableTaskQuarantine
{
    private readonly object gate = new();
    private readonly HashSet<Task> stalled = new();
    internal bool IsOpen { get { lock (gate) return stalled.Count > 0; } }
    /// <summary>
    /// Returns false for a task already held. When it settles, settled gets the task and whether no
    /// held tasks remain; its exceptions are dropped.
    /// </summary>
    internal bool TryQuarantine(Task operation, Action<Task, bool> settled)
    {
        lock (gate) if (!stalled.Add(operation)) return false;
        operation.ContinueWith(completed =>
        {
            bool open;
            lock (gate) { stalled.Remove(completed); open = stalled.Count == 0; }
            try { settled(completed, open); } catch { }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return true;
    }
}
