/*
 * Keeps at most one cancellable ticket per suggestion id, with every change made under one lock.
 * Begin cancels and replaces any earlier ticket for the same id. Cancel and CancelAll mark tickets
 * cancelled and drop them. Complete drops a ticket without cancelling it.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed class PendingPreparations
{
    internal const int MaximumPending = 128;
    private readonly object gate = new();
    private readonly Dictionary<string, Ticket> pending = new();

    internal Ticket Begin(string suggestionId)
    {
        lock (gate)
        {
            // At 128 entries the cap is kept by cancelling and clearing every pending ticket, not
            // just the oldest one.
            if (pending.Count >= MaximumPending) CancelAll();
            if (pending.Remove(suggestionId, out var replaced)) replaced.Cancel();
            var ticket = new Ticket(suggestionId);
            pending.Add(suggestionId, ticket);
            return ticket;
        }
    }

    internal void Cancel(string suggestionId)
    {
        lock (gate)
        {
            if (pending.Remove(suggestionId, out var ticket)) ticket.Cancel();
        }
    }

    internal void CancelAll()
    {
        lock (gate)
        {
            foreach (var ticket in pending.Values) ticket.Cancel();
            pending.Clear();
        }
    }

    internal void Complete(Ticket ticket)
    {
        lock (gate)
        {
            // The reference check means a stale ticket that finishes after Begin replaced it
            // cannot remove the newer ticket stored under the same id.
            if (pending.TryGetValue(ticket.SuggestionId, out var current) &&
                ReferenceEquals(current, ticket))
            {
                pending.Remove(ticket.SuggestionId);
            }
        }
    }

    internal sealed class Ticket
    {
        private int cancelled;

        public Ticket(string suggestionId) => SuggestionId = suggestionId;
        internal string SuggestionId { get; }
        /// <summary>
        /// Only Cancel clears this flag, so a ticket stays current after Complete.
        /// </summary>
        internal bool IsCurrent => Volatile.Read(ref cancelled) == 0;
        internal void Cancel() => Interlocked.Exchange(ref cancelled, 1);
    }
}
