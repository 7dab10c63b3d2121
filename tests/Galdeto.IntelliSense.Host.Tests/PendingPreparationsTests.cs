using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class PendingPreparationsTests
{
    [Fact]
    public void NewerTicketForTheSameSuggestionCancelsTheOlderAndSurvivesItsLateCompletion()
    {
        var pending = new PendingPreparations();
        var older = pending.Begin("s1");
        var other = pending.Begin("s2");
        var newer = pending.Begin("s1");

        Assert.False(older.IsCurrent);
        Assert.True(newer.IsCurrent);
        Assert.True(other.IsCurrent);

        // Completing the stale older ticket leaves the newer one registered, so Cancel("s1") still
        // reaches it.
        pending.Complete(older);
        pending.Cancel("s1");
        Assert.False(newer.IsCurrent);
    }

    [Fact]
    public void ReachingTheCapCancelsEveryPendingTicket()
    {
        var pending = new PendingPreparations();
        var tickets = Enumerable.Range(0, PendingPreparations.MaximumPending)
            .Select(index => pending.Begin("s" + index)).ToArray();

        // Beginning one past MaximumPending cancels every earlier ticket, and only the new one
        // stays current.
        var next = pending.Begin("next");

        Assert.All(tickets, ticket => Assert.False(ticket.IsCurrent));
        Assert.True(next.IsCurrent);
    }
}
